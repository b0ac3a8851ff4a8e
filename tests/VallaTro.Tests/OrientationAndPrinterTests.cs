/*
 * Checks that a template is chosen by the photo's orientation, and that the printer choice saved
 * through PrintSettingsStore is copied onto other event settings. The photos are real JPEGs
 * written to a temporary folder that Dispose deletes.
 */
using System.Drawing;
using System.Drawing.Imaging;
using VallaTro.Models;
using static VallaTro.MainWindow;

namespace VallaTro.Tests;

public class OrientationAndPrinterTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("photos").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    // A JPEG of that pixel size. (libgdiplus reads no EXIF from a stream, so the EXIF rotation is not tried here.)
    private string Photo(int width, int height)
    {
        string path = Path.Combine(_dir, Guid.NewGuid() + ".jpg");
        using (var bmp = new Bitmap(width, height)) bmp.Save(path, ImageFormat.Jpeg);
        return path;
    }

    /// <summary>
    /// Each template has a single photo slot, and the slot's shape gives its orientation: wider
    /// than tall is landscape.
    /// </summary>
    private static PrintTemplate Template(string name, double slotWidth, double slotHeight) => new()
    {
        Name = name,
        Layers = { new TemplateLayer { LayerType = "PhotoSlot", Width = slotWidth, Height = slotHeight } }
    };

    [Fact]
    public void MatchingTemplate_FollowsThePhotosOrientation_AndFallsBackToTheFirst()
    {
        var templates = new List<PrintTemplate> { Template("landscape", 1800, 1200), Template("portrait", 1200, 1800) };

        Assert.Equal("landscape", OrientationHelper.GetMatchingTemplate(Photo(300, 200), templates)!.Name);
        Assert.Equal("portrait", OrientationHelper.GetMatchingTemplate(Photo(200, 300), templates)!.Name);

        var portraitOnly = new List<PrintTemplate> { Template("p1", 1200, 1800), Template("p2", 1000, 1500) };
        // With no landscape slot on offer, the landscape photo falls back to the first template in
        // the list.
        Assert.Equal("p1", OrientationHelper.GetMatchingTemplate(Photo(300, 200), portraitOnly)!.Name);
    }

    [Fact]
    public void PrinterChoice_IsLoadedOntoAnotherEvent_AndAnEmptyChoiceChangesNothing()
    {
        PrintSettingsStore.Save(new EventSettings { PrinterName = "DS-RX1", PaperSizeName = "4x6", PrintLandscape = true, DevModeBase64 = "AAEC" });
        var other = new EventSettings { EventName = "Other" };
        PrintSettingsStore.Load(other);
        // All four printer fields come across from the saved choice.
        Assert.Equal(("DS-RX1", "4x6", true, "AAEC"), (other.PrinterName, other.PaperSizeName, other.PrintLandscape, other.DevModeBase64));

        // Saving settings with no printer leaves the earlier choice in place for the next Load.
        PrintSettingsStore.Save(new EventSettings());
        PrintSettingsStore.Load(other);
        Assert.Equal("DS-RX1", other.PrinterName);
    }
}
