/*
 * Wraps the booth's cloud HTTP API in static methods over one shared HttpClient with a 30-second
 * timeout. NewRequest builds each request by joining the path to BaseUrl and, when there is one,
 * adding the signed-in user's ID token as a bearer header. Most calls go through SendAsync and
 * return only whether the server answered with a success status. The hotfolder listing throws
 * instead, the PIN lookup returns null, and the PIN update returns the error text.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using VallaTro.Services.Auth;

namespace VallaTro.Services.Cloud
{
    /// <summary>
    /// The cloud API of the booths: event configs, templates, the account's hotfolder, the system PIN and print uploads.
    /// Every address is built on VALLATRO_API_URL (default https://api.snapshare.example).
    /// </summary>
    public static class CloudApiClient
    {
        /// <summary>
        /// Read once when the class is first used, so a later change to the variable has no effect
        /// until restart.
        /// </summary>
        public static readonly string BaseUrl =
            (Environment.GetEnvironmentVariable("VALLATRO_API_URL") is { Length: > 0 } url ? url : "https://api.snapshare.example").TrimEnd('/');

        private static readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };

        public class HotfolderItem
        {
            /// <summary>
            /// Lower-case property names are serialized as written, giving the JSON fields name and
            /// content.
            /// </summary>
            public string name { get; set; } = "";
            public string content { get; set; } = "";
        }

        private static HttpRequestMessage NewRequest(HttpMethod method, string path, HttpContent? content = null)
        {
            var request = new HttpRequestMessage(method, BaseUrl + path) { Content = content };
            // Before sign-in or in offline mode no token is set, and the request goes out
            // unauthenticated.
            if (!string.IsNullOrEmpty(FirebaseAuthService.CurrentIdToken))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", FirebaseAuthService.CurrentIdToken);
            return request;
        }

        private static StringContent Json(object body) =>
            new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        /// <summary>Sends the request; a network failure or an HTTP error gives the reason, success gives null.</summary>
        private static async Task<string?> SendAsync(HttpRequestMessage request)
        {
            try
            {
                // Disposes the request, and with it its content, whether or not sending succeeds.
                using (request)
                using (var resp = await _http.SendAsync(request))
                {
                    if (resp.IsSuccessStatusCode) return null;
                    // For example, a 403 with the body denied gives the text HTTP 403: denied.
                    return $"HTTP {(int)resp.StatusCode}: {await resp.Content.ReadAsStringAsync()}";
                }
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
            {
                // Only network errors and timeouts become a reason; any other exception reaches
                // the caller.
                return ex.Message;
            }
        }

        /// <summary>
        /// The config travels as a JSON string inside the body's config field, not as a nested
        /// object.
        /// </summary>
        public static async Task<bool> PushConfigToR2Async(string uid, string eventId, string boothId, string configJson) =>
            await SendAsync(NewRequest(HttpMethod.Post, "/api/booth-config", Json(new { uid, eventId, boothId, config = configJson }))) == null;

        public static async Task<bool> SyncTemplatesToEventConfigsAsync(string eventId, string templatesJson) =>
            await SendAsync(NewRequest(HttpMethod.Post, "/api/event-templates", Json(new { eventId, templates = templatesJson }))) == null;

        public static async Task<bool> PushToHotfolderAsync(string fileName, string json) =>
            await SendAsync(NewRequest(HttpMethod.Post, "/api/hotfolder", Json(new HotfolderItem { name = fileName, content = json }))) == null;

        public static async Task<bool> RenameEventAsync(string eventId, string eventName) =>
            await SendAsync(NewRequest(HttpMethod.Post, "/api/rename-event", Json(new { eventId, eventName }))) == null;

        public static async Task<bool> DeleteBoothEventAsync(string eventId) =>
            await SendAsync(NewRequest(HttpMethod.Post, "/api/delete-event", Json(new { eventId }))) == null;

        /// <summary>This account's hotfolder files; throws with the reason when the cloud can't be read.</summary>
        public static async Task<List<HotfolderItem>> GetHotfolderFilesAsync()
        {
            // Unlike SendAsync, network failures are not caught here and reach the caller
            // unchanged.
            using var request = NewRequest(HttpMethod.Get, "/api/hotfolder");
            using var resp = await _http.SendAsync(request);
            string body = await resp.Content.ReadAsStringAsync();
            if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode}: {body}");
            // A body of JSON null gives an empty list.
            return JsonSerializer.Deserialize<List<HotfolderItem>>(body) ?? new List<HotfolderItem>();
        }

        /// <summary>Uploads one print's bytes under its key.</summary>
        public static async Task<bool> UploadPrintAsync(string key, byte[] bytes)
        {
            var content = new ByteArrayContent(bytes);
            // Only a key ending in .png, in any letter case, is sent as PNG; every other key is
            // labelled JPEG.
            content.Headers.ContentType = new MediaTypeHeaderValue(key.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
            // The key is escaped so slashes and spaces survive as a single query value.
            return await SendAsync(NewRequest(HttpMethod.Put, "/api/upload?key=" + Uri.EscapeDataString(key), content)) == null;
        }

        /// <summary>The account's system PIN, or null when there is none or the cloud can't be read.</summary>
        public static async Task<string?> GetSystemPinAsync()
        {
            try
            {
                using var request = NewRequest(HttpMethod.Get, "/api/system-pin");
                using var resp = await _http.SendAsync(request);
                if (!resp.IsSuccessStatusCode) return null;
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                // A pin that is missing or not a JSON string, such as a number, gives null.
                return doc.RootElement.TryGetProperty("pin", out var pin) && pin.ValueKind == JsonValueKind.String ? pin.GetString() : null;
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException || ex is JsonException)
            {
                return null;
            }
        }

        public static async Task<(bool success, string error)> UpdateSystemPinAsync(string pin)
        {
            string? error = await SendAsync(NewRequest(HttpMethod.Post, "/api/system-pin", Json(new { pin })));
            // Success pairs with an empty error string, never null.
            return (error == null, error ?? "");
        }
    }
}
