/*
 * Starts a LocalGalleryServer on a free port over a temporary folder and checks it over HTTP: its
 * photo list, photo serving and refusals, the gallery page script under node, and the diagnostics
 * report. The folder holds two images plus a .uploaded marker and a text file, so the listing test
 * can show that only image files are returned. Each test builds and stops its own server, so ports
 * and folders are not shared between tests.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.Json;
using VallaTro.Services;

namespace VallaTro.Tests;

public class LocalGalleryTests : IDisposable
{
    private readonly string _gallery = Directory.CreateTempSubdirectory("gallery").FullName;
    private readonly int _port = FakeCloud.FreePort();
    private readonly LocalGalleryServer _server;
    private readonly HttpClient _http = new();

    public LocalGalleryTests()
    {
        File.WriteAllBytes(Path.Combine(_gallery, "print 1.jpg"), new byte[] { 0xFF, 0xD8, 1, 2 });
        File.WriteAllBytes(Path.Combine(_gallery, "print2.png"), new byte[] { 0x89, 0x50 });
        // .uploaded names print2.png, yet the listing still expects that file.
        File.WriteAllText(Path.Combine(_gallery, ".uploaded"), "print2.png");
        File.WriteAllText(Path.Combine(_gallery, "notes.txt"), "not a photo");
        _server = new LocalGalleryServer(_port);
        // The gallery name contains a space and an ampersand, to check how it is encoded in the
        // response header.
        _server.Start(_gallery, "Gala & Co");
    }

    public void Dispose()
    {
        _server.Stop();
        Directory.Delete(_gallery, true);
    }

    private string Url(string path) => $"http://localhost:{_port}/{path}";

    [Fact]
    public async Task PhotoList_HasOnlyTheImages_WithItsHeaders()
    {
        using var resp = await _http.GetAsync(Url("api/photos"));
        var names = JsonDocument.Parse(await resp.Content.ReadAsStringAsync()).RootElement
            .EnumerateArray().Select(p => p.GetProperty("name").GetString()).OrderBy(n => n);

        Assert.Equal(new[] { "print 1.jpg", "print2.png" }, names);
        // The space becomes %20 and the ampersand %26.
        Assert.Equal("Gala%20%26%20Co", resp.Headers.GetValues("X-Gallery-Name").Single());
        Assert.True(resp.Headers.Contains("X-Gallery-Version"));
        Assert.Contains("no-store", resp.Headers.CacheControl!.ToString());
    }

    [Fact]
    public async Task Photo_IsServed_OutsidePathsAndUnknownOnesAreRefused()
    {
        using var photo = await _http.GetAsync(Url("photos/print%201.jpg"));
        Assert.Equal("image/jpeg", photo.Content.Headers.ContentType!.MediaType);
        Assert.Equal(new byte[] { 0xFF, 0xD8, 1, 2 }, await photo.Content.ReadAsByteArrayAsync());

        // The encoded ../ tries to leave the gallery folder and gets 400, while a missing file and
        // an unknown route both get 404.
        Assert.Equal(HttpStatusCode.BadRequest, (await _http.GetAsync(Url("photos/..%2Fsecret.jpg"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync(Url("photos/missing.jpg"))).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync(Url("elsewhere"))).StatusCode);
    }

    [Fact]
    public void GalleryPage_CardOfAnOlderPrint_OpensThatPrint_AfterANewOneArrives()
    {
        string script = typeof(LocalGalleryTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "GalleryPageScript").Value!;
        var info = new ProcessStartInfo("node") { RedirectStandardOutput = true, RedirectStandardError = true };
        // The arguments are the script, the server's base URL, the gallery folder, the name of the
        // newly arriving print, and the older print whose card is opened.
        foreach (string arg in new[] { script, $"http://127.0.0.1:{_port}/", _gallery, "print 3.jpg", "print 1.jpg" }) info.ArgumentList.Add(arg);

        using var node = Process.Start(info)!;
        var error = node.StandardError.ReadToEndAsync();
        string opened = node.StandardOutput.ReadToEnd().Trim();
        Assert.True(node.WaitForExit(20000), "node did not exit");
        Assert.True(node.ExitCode == 0, error.Result);
        // The script prints the path it opened, and a query string follows the encoded file name.
        Assert.StartsWith("/photos/print%201.jpg?", opened);
    }

    [Fact]
    public void Diagnostics_ReportARunningGalleryAsReachable()
    {
        string report = LocalGallerySetup.RunDiagnostics(_port);
        Assert.Contains($"✅ Gallery server answers at http://localhost:{_port}/api/photos", report);
        // The port must also appear on the report's second line.
        Assert.Contains($":{_port}/", report.Split('\n')[1]);
    }
}
