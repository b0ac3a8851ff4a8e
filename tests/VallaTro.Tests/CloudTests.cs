/*
 * Drives the app's sign-in, booth publishing, hotfolder client and print uploader against the
 * FakeCloud listener. Each test scripts the replies through FakeCloud.Reset, then checks both the
 * result and the logged requests. The shared collection runs these tests one after another,
 * because the listener's responder and request log are static. Most tests first sign in through
 * FakeCloud.SignInAsync, which leaves the app holding uid-1 and tok-1, the values the later
 * asserts expect in paths and Bearer headers.
 */
using System.Text.Json;
using VallaTro.Services;
using VallaTro.Services.Auth;
using VallaTro.Services.Cloud;

namespace VallaTro.Tests;

// Sign-in, publishing, the cloud client and the print uploader, against FakeCloud (one at a time: they share it).
[Collection("cloud")]
public class CloudTests
{
    [Fact]
    public async Task SignIn_KeepsUidAndToken_WrongPasswordGivesTheMessage()
    {
        // Only a body carrying the password "right" gets a user back; any other body gets
        // Firebase's INVALID_PASSWORD error.
        FakeCloud.Reset(r => r.Text.Contains("\"password\":\"right\"")
            ? (200, "{\"localId\":\"uid-7\",\"idToken\":\"tok-7\"}")
            : (400, "{\"error\":{\"message\":\"INVALID_PASSWORD\"}}"));

        var (success, _) = await FirebaseAuthService.SignInAsync("a@b.example", "right");
        Assert.True(success);
        Assert.Equal(("uid-7", "tok-7"), (FirebaseAuthService.CurrentUid, FirebaseAuthService.CurrentIdToken));
        // The key comes from the VALLATRO_FIREBASE_API_KEY variable that FakeCloud sets at start.
        Assert.Equal("?key=test-key", FakeCloud.Received("/v1/accounts:signInWithPassword").Single().Query);

        var (failed, message) = await FirebaseAuthService.SignInAsync("a@b.example", "wrong");
        // The flag is false on a wrong password, and the raw error code is turned into a message
        // meant for the user.
        Assert.False(failed);
        Assert.Equal("Wrong email or password.", message);
    }

    [Fact]
    public async Task Publish_Success_BuildsThePrefixAndLinks()
    {
        FakeCloud.Reset(r => r.Path switch
        {
            "/api/next-event-id" => (200, "{\"eventId\":\"evt123\"}"),
            "/api/dashboard/generate-booth" => (200, "{\"success\":true}"),
            _ => (404, "")
        });
        await FakeCloud.SignInAsync();

        var result = await BoothPublisher.PublishAsync(new BoothPublisher.StandaloneEventRequest { EventName = "Gala" });

        Assert.True(result.Success);
        Assert.Equal("evt123", result.EventId);
        // The prefix is users/{uid}/events/{eventId}/booth-1/prints, built from the signed-in uid
        // and the id returned by next-event-id.
        Assert.Equal("users/uid-1/events/evt123/booth-1/prints", result.R2KeyPrefix);
        // In the cloud link the same prefix is URL-encoded, with each slash becoming %2F.
        Assert.EndsWith("?prefix=users%2Fuid-1%2Fevents%2Fevt123%2Fbooth-1%2Fprints", result.CloudLink);
        Assert.EndsWith("?id=evt123&uid=uid-1&tab=1", result.MainGalleryLink);
        var posted = FakeCloud.Received("/api/dashboard/generate-booth").Single();
        Assert.Equal("Bearer tok-1", posted.Authorization);
        Assert.Equal("Gala", JsonDocument.Parse(posted.Text).RootElement.GetProperty("eventName").GetString());
    }

    [Theory]
    [InlineData(200, "{\"success\":false,\"error\":\"Free account limit: 3 cloud events\"}", true, "Free account limit: 3 cloud events")]
    [InlineData(500, "boom", false, "HTTP 500: boom")]
    public async Task Publish_Failure_GivesTheErrorAndLocalOnlyForTheFreeLimit(int status, string body, bool localOnly, string error)
    {
        // Every call except the event-id lookup gets the case's status and body, so the
        // generate-booth step is the one that fails.
        FakeCloud.Reset(r => r.Path == "/api/next-event-id" ? (200, "{\"eventId\":\"evt9\"}") : (status, body));
        await FakeCloud.SignInAsync();

        var result = await BoothPublisher.PublishAsync(new BoothPublisher.StandaloneEventRequest { EventName = "Gala" });

        Assert.False(result.Success);
        // A 200 reply with success false keeps its error text and marks the event local only. A
        // 500 instead puts the status and body into the error, and the event is not local only.
        Assert.Equal(localOnly, result.IsLocalOnly);
        Assert.Equal(error, result.Error);
    }

    [Fact]
    public async Task CloudApiClient_SendsTokenAndBody_AndReadsTheHotfolder()
    {
        FakeCloud.Reset(r => r.Method == "GET" && r.Path == "/api/hotfolder"
            ? (200, "[{\"name\":\"evt1_Booth1.json\",\"content\":\"{}\"}]")
            : (200, "{}"));
        await FakeCloud.SignInAsync();

        Assert.True(await CloudApiClient.PushToHotfolderAsync("evt1_Booth1.json", "{\"Settings\":{}}"));
        var pushed = FakeCloud.Received("/api/hotfolder").Single();
        Assert.Equal("Bearer tok-1", pushed.Authorization);
        // The pushed body is the JSON of a HotfolderItem holding the file name and, as a string,
        // its content.
        var item = JsonSerializer.Deserialize<CloudApiClient.HotfolderItem>(pushed.Text)!;
        Assert.Equal(("evt1_Booth1.json", "{\"Settings\":{}}"), (item.name, item.content));

        var files = await CloudApiClient.GetHotfolderFilesAsync();
        Assert.Equal("evt1_Booth1.json", files.Single().name);
    }

    [Fact]
    public async Task R2Uploader_SendsEachPrintOnce_AndRetriesAFailure()
    {
        // A fixed folder that the test creates here and removes in its finally block.
        const string events = @"C:\Photobooth\Events";
        string prints = Path.Combine(events, "Gala-Booth1", "Prints");
        Directory.CreateDirectory(prints);
        Directory.CreateDirectory(Path.Combine(events, "Local", "Prints"));
        try
        {
            var package = new EventExportPackage();
            package.Settings.R2KeyPrefix = "users/uid-1/events/evt1/booth-1/prints";
            // A folder takes part in uploading through the package JSON named after it, and that
            // package's R2KeyPrefix gives the upload key.
            File.WriteAllText(Path.Combine(events, "Gala-Booth1", "Gala-Booth1.json"), JsonSerializer.Serialize(package));
            File.WriteAllText(Path.Combine(events, "Local", "Local.json"), JsonSerializer.Serialize(new EventExportPackage()));
            File.WriteAllBytes(Path.Combine(events, "Local", "Prints", "x.jpg"), new byte[] { 9 });
            File.WriteAllBytes(Path.Combine(prints, "a.jpg"), new byte[] { 1, 2, 3 });
            File.WriteAllBytes(Path.Combine(prints, "b.jpg"), new byte[] { 4, 5 });

            bool failB = true;
            // The lambda reads failB as each request arrives. Clearing failB between rounds
            // therefore lets b through on the second round.
            FakeCloud.Reset(r => failB && r.Query.Contains("b.jpg") ? (500, "") : (200, "{}"));
            await FakeCloud.SignInAsync();

            await R2Uploader.UploadPendingAsync();
            failB = false;
            await R2Uploader.UploadPendingAsync();
            await R2Uploader.UploadPendingAsync();

            // a, then b failing; b again on the next round; nothing on the third. "Local" has no cloud prefix.
            const string prefix = "?key=users%2Fuid-1%2Fevents%2Fevt1%2Fbooth-1%2Fprints%2F";
            var uploads = FakeCloud.Received("/api/upload");
            Assert.Equal(new[] { prefix + "a.jpg", prefix + "b.jpg", prefix + "b.jpg" }, uploads.Select(u => u.Query));
            Assert.Equal(new byte[] { 1, 2, 3 }, uploads[0].Body);
            Assert.Equal("Bearer tok-1", uploads[0].Authorization);
        }
        finally { Directory.Delete(events, true); }
    }
}
