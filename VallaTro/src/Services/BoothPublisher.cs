/*
 * Publishes a photo-booth event to the cloud API and returns the storage prefix and gallery links
 * for it. PublishAsync first makes sure the request has an event id. It gets one from the
 * next-event-id endpoint through MintEventIdAsync, or falls back to a random local id when that
 * call fails. It then posts the event settings and templates as JSON to the generate-booth
 * endpoint. Both calls share one HttpClient and send the FirebaseAuthService token as a bearer
 * header when one exists. Errors during the exchange come back as a PublishResult with Success
 * false rather than being thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using VallaTro.Services.Auth;

namespace VallaTro.Services
{
    public static class BoothPublisher
    {
        /// <summary>
        /// One client for both calls; a request that exceeds 30 seconds throws, which PublishAsync
        /// turns into an error result and MintEventIdAsync into a local fallback id.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };


        // ── Public request / response types ──────────────────────────────────

        public class StandaloneEventRequest
        {
            /// <summary>
            /// Empty counts the same as null, and PublishAsync writes the minted id back into this
            /// object, so the caller can read it afterwards.
            /// </summary>
            public string EventId        = null; // null → minted before publishing
            public string EventName;
            /// <summary>
            /// When null, EventName is sent as the folder name instead.
            /// </summary>
            public string FolderName;
            public int    BoothCount     = 1;
            public string FontColor      = "#ffffff";
            public string BgColor        = "#000000";
            public bool   EnableCommunity;
            public bool   CommunityOnly;
            public string AccessPinCode;
            // Templates sent along with the event payload
            public System.Collections.Generic.List<MainWindow.PrintTemplate> Templates
                = new System.Collections.Generic.List<MainWindow.PrintTemplate>();
        }

        public class PublishResult
        {
            public bool   Success;
            public string Error;
            public bool   IsLocalOnly;   // true = free account limit reached, event kept locally only
            public string EventId;
            public string R2KeyPrefix;   // users/{uid}/events/{eventId}/booth-1/prints
            public string CloudLink;     // Web QR gallery URL (prefix-based)
            public string MainGalleryLink; // Main Gallery Lightbox URL for sharing
        }

        // ── Main publish entry point ──────────────────────────────────────────

        /// <summary>
        /// Posts the event payload to the API and builds the gallery links
        /// for the published event.
        /// </summary>
        public static async Task<PublishResult> PublishAsync(StandaloneEventRequest req)
        {
            // Request an eventId if not supplied
            if (string.IsNullOrEmpty(req.EventId))
            {
                // MintEventIdAsync returns null only when the response holds an eventId of JSON
                // null; every other failure already yields a local id.
                req.EventId = await MintEventIdAsync();
                if (req.EventId == null)
                    return new PublishResult { Success = false, Error = "Could not generate event ID. Check network connection." };
            }

            // "logoOnMain" and "source" are fixed values; all other entries are copied from the
            // request, with AccessPinCode sent as "pinCode".
            var payload = new Dictionary<string, object>
            {
                ["eventId"]         = req.EventId,
                ["folderName"]      = req.FolderName ?? req.EventName,
                ["eventName"]       = req.EventName,
                ["boothCount"]      = req.BoothCount,
                ["fontColor"]       = req.FontColor,
                ["bgColor"]         = req.BgColor,
                ["logoOnMain"]      = false,
                ["enableCommunity"] = req.EnableCommunity,
                ["communityOnly"]   = req.CommunityOnly,
                ["pinCode"]         = req.AccessPinCode,
                ["templates"]       = req.Templates,
                ["source"]          = "vallatro",
            };

            try
            {
                using var httpRequest = new HttpRequestMessage(HttpMethod.Post, Cloud.CloudApiClient.BaseUrl + "/api/dashboard/generate-booth");
                // Default serializer options keep the dictionary keys as written and give the
                // nested template objects their C# property names, such as "CanvasWidth".
                httpRequest.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
                
                // Without a token the request is still sent, just with no Authorization header.
                if (!string.IsNullOrEmpty(FirebaseAuthService.CurrentIdToken))
                {
                    httpRequest.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", FirebaseAuthService.CurrentIdToken);
                }

                using var resp = await _http.SendAsync(httpRequest);
                var body = await resp.Content.ReadAsStringAsync();

                // Any non-2xx status becomes an error holding the code and the raw body, for
                // example "HTTP 401: ..." followed by the server's text.
                if (!resp.IsSuccessStatusCode)
                    return new PublishResult { Success = false, Error = $"HTTP {(int)resp.StatusCode}: {body}" };

                // Case-insensitive matching lets JSON keys such as "success" and "error" fill the
                // PascalCase properties.
                var parsed = JsonSerializer.Deserialize<WorkerResponse>(body,
                    new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

                // A body of "null", a missing success flag and success false are all treated as
                // failure.
                if (parsed?.Success != true)
                {
                    string err = parsed?.Error ?? "Unknown worker error";
                    // The local-only flag is inferred from the error text; "3 cloud events" must
                    // match exactly, while "free account" is accepted with either initial case.
                    bool isLocalOnly = err.Contains("3 cloud events") || err.Contains("free account") || err.Contains("Free account");
                    return new PublishResult { Success = false, Error = err, IsLocalOnly = isLocalOnly };
                }

                // The uid is read only after the worker has accepted the event; without it no
                // links can be built, so the result is a failure.
                var uid = FirebaseAuthService.CurrentUid;
                if (string.IsNullOrEmpty(uid))
                    return new PublishResult { Success = false, Error = "Not signed in. Please log in before publishing." };
                   
                // The booth segment is always booth-1 whatever BoothCount is; uid "abc" and event
                // "evt12345" give "users/abc/events/evt12345/booth-1/prints".
                var r2Prefix       = $"users/{uid}/events/{req.EventId}/booth-1/prints";
                
                var publicGallery  = "https://gallery.snapshare.example/main.html";
                var publicWebQr    = "https://webqr.snapshare.example/gallery";
                
                return new PublishResult
                {
                    Success         = true,
                    EventId         = req.EventId,
                    R2KeyPrefix     = r2Prefix,
                    CloudLink       = $"{publicWebQr}?prefix={Uri.EscapeDataString(r2Prefix)}",
                    MainGalleryLink = $"{publicGallery}?id={req.EventId}&uid={uid}&tab=1",
                };
            }
            catch (Exception ex)
            {
                // Timeouts, connection errors and malformed JSON all end up here as the
                // exception's message.
                return new PublishResult { Success = false, Error = ex.Message };
            }
        }

        /// <summary>
        /// Calls the API to get the next event ID without publishing.
        /// </summary>
        private static async Task<string> MintEventIdAsync()
        {
            try
            {
                // The endpoint receives an empty JSON object; the id comes back in the response's
                // "eventId" property.
                using var req = new HttpRequestMessage(HttpMethod.Post, Cloud.CloudApiClient.BaseUrl + "/api/next-event-id");
                if (!string.IsNullOrEmpty(FirebaseAuthService.CurrentIdToken))
                {
                    req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", FirebaseAuthService.CurrentIdToken);
                }
                req.Content = new StringContent("{}", Encoding.UTF8, "application/json");
                
                using var resp = await _http.SendAsync(req);
                // A refused request falls back to a local id instead of null, so publishing can
                // still go ahead.
                if (!resp.IsSuccessStatusCode) return LocalFallbackId();
                var body = await resp.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(body);
                // A body with no eventId property falls through to the local id; GetString throws
                // for a non-string value, and the catch below handles that.
                if (doc.RootElement.TryGetProperty("eventId", out var el))
                    return el.GetString();
            }
            catch { }
            // Reached after any exception (network, timeout, invalid JSON) or a missing eventId.
            return LocalFallbackId();
        }

        private static string LocalFallbackId()
        {
            var rng = new Random();
            // The upper bound is exclusive, so ids run from "evt10000" to "evt99998".
            return "evt" + rng.Next(10000, 99999);
        }

        // ── Image helper ──────────────────────────────────────────────────────

        public static byte[] LoadImageBytes(string path)
        {
            // Returns null for a null or empty path or a missing file; errors while reading still
            // propagate to the caller.
            if (!string.IsNullOrEmpty(path) && File.Exists(path))
                return File.ReadAllBytes(path);
            return null;
        }

        // ── Worker response shape ─────────────────────────────────────────────

        private class WorkerResponse
        {
            public bool    Success { get; set; }
            public string  Message { get; set; }
            public string  Error   { get; set; }
        }
    }
}
