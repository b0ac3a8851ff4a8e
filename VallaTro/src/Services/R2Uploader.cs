using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using VallaTro.Services.Auth;
using VallaTro.Services.Cloud;

namespace VallaTro.Services
{
    /// <summary>
    /// Sends every event's prints to the cloud under &lt;R2KeyPrefix&gt;/&lt;file name&gt;, once each, while signed in.
    /// What was sent is remembered in a file in the Prints folder that the local gallery does not list;
    /// a failed upload is tried again on the next round.
    /// </summary>
    public static class R2Uploader
    {
        private const string EventsDir = @"C:\Photobooth\Events";
        private const string SentListName = ".uploaded";
        private static readonly TimeSpan Interval = TimeSpan.FromSeconds(15);
        private static int _started;

        public static void Start()
        {
            if (Interlocked.Exchange(ref _started, 1) == 1) return;

            Task.Run(async () =>
            {
                while (true)
                {
                    try { await UploadPendingAsync(); }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { } // tried again next round
                    await Task.Delay(Interval);
                }
            });
        }

        /// <summary>One round: every print of every cloud event that was not sent yet.</summary>
        public static async Task UploadPendingAsync()
        {
            if (FirebaseAuthService.IsOfflineMode || string.IsNullOrEmpty(FirebaseAuthService.CurrentIdToken)) return;
            if (!Directory.Exists(EventsDir)) return;

            foreach (string eventDir in Directory.GetDirectories(EventsDir))
            {
                string name = Path.GetFileName(eventDir);
                string jsonPath = Path.Combine(eventDir, name + ".json");
                string printsDir = Path.Combine(eventDir, "Prints");
                if (!File.Exists(jsonPath) || !Directory.Exists(printsDir)) continue;

                string? prefix;
                try { prefix = JsonSerializer.Deserialize<EventExportPackage>(File.ReadAllText(jsonPath))?.Settings?.R2KeyPrefix; }
                catch (JsonException) { continue; } // an unreadable event file holds up no other event
                if (string.IsNullOrWhiteSpace(prefix)) continue;

                string sentList = Path.Combine(printsDir, SentListName);
                var sent = new HashSet<string>(File.Exists(sentList) ? File.ReadAllLines(sentList) : Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

                var prints = Directory.GetFiles(printsDir)
                    .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    .Where(f => !sent.Contains(Path.GetFileName(f)))
                    .OrderBy(f => f);

                foreach (string print in prints)
                {
                    string fileName = Path.GetFileName(print);
                    if (await CloudApiClient.UploadPrintAsync($"{prefix.TrimEnd('/')}/{fileName}", File.ReadAllBytes(print)))
                        File.AppendAllLines(sentList, new[] { fileName });
                }
            }
        }
    }
}
