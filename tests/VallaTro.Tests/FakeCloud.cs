/*
 * Runs an HttpListener on a free loopback port for the whole test run and points the app's API
 * URL, auth URL and API key at it through environment variables. Every request is logged and then
 * answered by the current Respond function. Tests swap that function with Reset and read the log
 * with Received.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;

namespace VallaTro.Tests;

// A small local HTTP listener that stands for the cloud API and for Firebase Auth; the settings point the app at it.
public static class FakeCloud
{
    public record Request(string Method, string Path, string Query, string? Authorization, byte[] Body)
    {
        public string Text => Encoding.UTF8.GetString(Body);
    }

    public static readonly List<Request> Requests = new();
    public static Func<Request, (int status, string body)> Respond = _ => (404, "");
    public static string Url { get; private set; } = "";

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. The probe is then stopped so the caller can
        // bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// A module initializer runs once, before any test code in the assembly, so the variables are
    /// in place before the app is first used.
    /// </summary>
    [ModuleInitializer]
    internal static void Start()
    {
        Url = $"http://127.0.0.1:{FreePort()}";
        var listener = new HttpListener();
        listener.Prefixes.Add(Url + "/");
        listener.Start();
        Environment.SetEnvironmentVariable("VALLATRO_API_URL", Url);
        Environment.SetEnvironmentVariable("VALLATRO_AUTH_URL", Url + "/v1");
        Environment.SetEnvironmentVariable("VALLATRO_FIREBASE_API_KEY", "test-key");

        Task.Run(async () =>
        {
            // Requests are handled one at a time. Each body is read fully, logged and answered
            // with a JSON content type, and the response is closed before the next request is
            // taken.
            while (true)
            {
                var context = await listener.GetContextAsync();
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                var request = new Request(context.Request.HttpMethod, context.Request.Url!.AbsolutePath,
                    context.Request.Url.Query, context.Request.Headers["Authorization"], body.ToArray());
                lock (Requests) Requests.Add(request);
                var (status, text) = Respond(request);
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    /// <summary>Clears the log and answers every request with the given function.</summary>
    public static void Reset(Func<Request, (int status, string body)> respond)
    {
        lock (Requests) Requests.Clear();
        Respond = respond;
    }

    public static List<Request> Received(string path)
    {
        // Matches the exact path and returns a copy, so callers can enumerate it while more
        // requests arrive.
        lock (Requests) return Requests.Where(r => r.Path == path).ToList();
    }

    /// <summary>Signs in through FirebaseAuthService as uid-1 with the token tok-1.</summary>
    public static async Task SignInAsync()
    {
        // Keeps the current responder so that only the sign-in path is overridden and every other
        // request is answered as before. The responder is restored once sign-in returns.
        var respond = Respond;
        Respond = r => r.Path.EndsWith("accounts:signInWithPassword") ? (200, "{\"localId\":\"uid-1\",\"idToken\":\"tok-1\"}") : respond(r);
        var (success, _) = await Services.Auth.FirebaseAuthService.SignInAsync("a@b.example", "secret");
        Respond = respond;
        Assert.True(success);
    }
}
