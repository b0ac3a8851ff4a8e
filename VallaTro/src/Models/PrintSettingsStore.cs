/*
 * Keeps the printer name, paper size, orientation and driver state in one JSON file on this
 * machine. Save writes them from an event's settings, and Load copies them back onto settings.
 */
using System.IO;
using System.Text.Json;

namespace VallaTro.Models
{
    /// <summary>
    /// This machine's printer choice, kept apart from the event files (which travel between booths through the cloud).
    /// </summary>
    public static class PrintSettingsStore
    {
        private static readonly string FilePath = Path.Combine(@"C:\Photobooth", "PrintSettings.json");

        private class SavedPrinter
        {
            public string? PrinterName { get; set; }
            public string? PaperSizeName { get; set; }
            public bool PrintLandscape { get; set; }
            public string? DevModeBase64 { get; set; }
        }

        public static void Save(EventSettings settings)
        {
            var saved = new SavedPrinter
            {
                PrinterName = settings.PrinterName,
                PaperSizeName = settings.PaperSizeName,
                PrintLandscape = settings.PrintLandscape,
                DevModeBase64 = settings.DevModeBase64
            };
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Overwrites the whole file each time, null values included, so the printer of the
            // last event saved is the one kept.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(saved, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>Copies the saved printer into the settings; leaves them alone when no printer was saved.</summary>
        public static void Load(EventSettings? settings)
        {
            if (settings == null || !File.Exists(FilePath)) return;
            try
            {
                // Only malformed JSON is swallowed; a read failure such as a locked file still
                // throws to the caller.
                var saved = JsonSerializer.Deserialize<SavedPrinter>(File.ReadAllText(FilePath));
                // A file whose JSON is null or whose printer name is empty counts as no saved
                // printer.
                if (string.IsNullOrEmpty(saved?.PrinterName)) return;

                settings.PrinterName = saved.PrinterName;
                settings.PaperSizeName = saved.PaperSizeName;
                settings.PrintLandscape = saved.PrintLandscape;
                settings.DevModeBase64 = saved.DevModeBase64;
            }
            catch (JsonException) { }
        }
    }
}
