/*
 * Signs users in with email and password against Firebase Auth's REST endpoint and keeps the
 * result in static state: the user id and ID token after a successful sign-in, or an offline flag.
 * CloudApiClient reads CurrentIdToken for its bearer header, so what these methods leave there is
 * what later cloud calls send. The base address and API key come from environment variables read
 * on each call.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace VallaTro.Services.Auth
{
    /// <summary>
    /// Email and password sign-in through Firebase Auth's REST API, and the offline mode of the app.
    /// VALLATRO_AUTH_URL: the REST base (default Google's); VALLATRO_FIREBASE_API_KEY: the web API key.
    /// </summary>
    public static class FirebaseAuthService
    {
        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Read on each access; a trailing slash is trimmed so the path joins with a single slash.
        /// </summary>
        private static string AuthUrl =>
            (Environment.GetEnvironmentVariable("VALLATRO_AUTH_URL") is { Length: > 0 } url ? url : "https://identitytoolkit.googleapis.com/v1").TrimEnd('/');

        public static string? CurrentUid { get; private set; }
        public static string? CurrentIdToken { get; private set; }
        public static bool IsOfflineMode { get; private set; }

        public static async Task<(bool success, string message)> SignInAsync(string email, string password)
        {
            string? apiKey = Environment.GetEnvironmentVariable("VALLATRO_FIREBASE_API_KEY");
            if (string.IsNullOrEmpty(apiKey))
                return (false, "Sign-in is not set up on this computer (no API key). Continue offline instead.");

            var body = JsonSerializer.Serialize(new { email, password, returnSecureToken = true });
            try
            {
                using var resp = await _http.PostAsync($"{AuthUrl}/accounts:signInWithPassword?key={Uri.EscapeDataString(apiKey)}",
                    new StringContent(body, Encoding.UTF8, "application/json"));
                // A non-JSON body raises JsonException, answered by the last catch; a timeout of
                // the 15-second client surfaces as TaskCanceledException.
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var root = doc.RootElement;

                // Success needs a 2xx status plus both localId and idToken; a failed attempt
                // leaves any earlier uid and token as they were.
                if (resp.IsSuccessStatusCode && root.TryGetProperty("localId", out var uid) && root.TryGetProperty("idToken", out var token))
                {
                    CurrentUid = uid.GetString();
                    CurrentIdToken = token.GetString();
                    IsOfflineMode = false;
                    return (true, "Signed in.");
                }

                // The error code is read from error.message; a missing field gives an empty code
                // and the plain failure message.
                string code = root.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";
                return (false, DescribeError(code));
            }
            catch (HttpRequestException) { return (false, "The sign-in service could not be reached. Check the internet connection."); }
            catch (TaskCanceledException) { return (false, "The sign-in service did not answer in time. Try again."); }
            catch (JsonException) { return (false, "The sign-in service gave an unreadable answer. Try again."); }
        }

        private static string DescribeError(string code)
        {
            // StartsWith lets a code with extra text after it still match its message.
            if (code.StartsWith("INVALID_PASSWORD") || code.StartsWith("EMAIL_NOT_FOUND") || code.StartsWith("INVALID_LOGIN_CREDENTIALS") || code.StartsWith("INVALID_EMAIL"))
                return "Wrong email or password.";
            if (code.StartsWith("USER_DISABLED")) return "This account has been disabled.";
            if (code.StartsWith("TOO_MANY_ATTEMPTS")) return "Too many attempts. Please wait a moment and try again.";
            return string.IsNullOrEmpty(code) ? "Sign-in failed." : "Sign-in failed: " + code;
        }

        public static void GoOffline()
        {
            CurrentUid = null;
            CurrentIdToken = null;
            // Unlike SignOut this marks offline mode; both drop the token, so cloud calls then go
            // out without authorization.
            IsOfflineMode = true;
        }

        public static void SignOut()
        {
            CurrentUid = null;
            CurrentIdToken = null;
            IsOfflineMode = false;
        }
    }
}
