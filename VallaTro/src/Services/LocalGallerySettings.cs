using System.IO;
using System.Text.Json;

namespace VallaTro.Services
{
    /// <summary>
    /// The Wi-Fi that guests join to reach the local gallery, and the gallery's port. One file for all events.
    /// </summary>
    public class LocalGallerySettings
    {
        private static readonly string FilePath = Path.Combine(@"C:\Photobooth", "LocalGallerySettings.json");

        public string? SSID { get; set; }
        public string? Password { get; set; }
        public string? Encryption { get; set; } = "WPA";
        public int Port { get; set; } = 8080;

        public static LocalGallerySettings Load()
        {
            try
            {
                if (File.Exists(FilePath))
                    return JsonSerializer.Deserialize<LocalGallerySettings>(File.ReadAllText(FilePath)) ?? new LocalGallerySettings();
            }
            catch (JsonException) { }
            return new LocalGallerySettings();
        }

        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
