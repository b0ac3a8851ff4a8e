/*
 * Starts the CanonCliBridge executable under mono for each test and steers it through standard
 * input one command at a time. It collects every line the bridge prints. The camera body, image
 * folder and RAW+JPEG switch reach the bridge only through environment variables set in Run, so a
 * test sets these fields before calling it. Each test gets its own temporary working folder, and
 * Dispose removes it with everything the bridge wrote there.
 */
using System.Diagnostics;
using System.Reflection;

namespace VallaTro.Tests;

// Runs CanonCliBridge.exe under Mono on the EDSDK stand-in, as a user types to it.
public class CanonCliBridgeTests : IDisposable
{
    private readonly string _work = Directory.CreateTempSubdirectory("bridge").FullName;
    private readonly string _images;
    private bool _rawJpeg;

    public CanonCliBridgeTests()
    {
        _images = Directory.CreateDirectory(Path.Combine(_work, "images")).FullName;
    }

    public void Dispose() => Directory.Delete(_work, true);

    /// <summary>
    /// The bridge's path comes from the assembly metadata entry keyed CanonCliBridge. Single throws
    /// if that entry is missing or appears twice.
    /// </summary>
    private static string BridgeExe => typeof(CanonCliBridgeTests).Assembly
        .GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CanonCliBridge").Value!;

    /// <summary>
    /// Seeding Random with the size makes the content repeatable, and the returned bytes let a test
    /// compare the downloaded file byte for byte. The first two bytes are the JPEG start-of-image
    /// marker.
    /// </summary>
    private byte[] AddImage(string name, int size)
    {
        var bytes = new byte[size];
        new Random(size).NextBytes(bytes);
        bytes[0] = 0xFF; bytes[1] = 0xD8;
        File.WriteAllBytes(Path.Combine(_images, name), bytes);
        return bytes;
    }

    // Feeds each command once the bridge has printed the line before it, and returns (exit code, output).
    private (int exitCode, List<string> lines) Run(string? camera, params (string command, string waitFor)[] steps)
    {
        var info = new ProcessStartInfo("mono", $"\"{BridgeExe}\"")
        {
            WorkingDirectory = _work,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        // A null camera becomes an empty variable, which the NoCamera test expects to end in exit
        // code 1.
        info.Environment["EDSDK_CAMERA"] = camera ?? "";
        info.Environment["EDSDK_IMAGES"] = _images;
        info.Environment["EDSDK_RAW_JPEG"] = _rawJpeg ? "1" : "";

        using var process = Process.Start(info)!;
        var lines = new List<string>();
        var arrived = new SemaphoreSlim(0);
        // Each line is added under the lock and then signals the semaphore, so the wait loop wakes
        // at once instead of sleeping its full 200 ms.
        process.OutputDataReceived += (_, e) => { if (e.Data != null) { lock (lines) lines.Add(e.Data); arrived.Release(); } };
        process.BeginOutputReadLine();

        bool Seen(string text) { lock (lines) return lines.Any(l => l.Contains(text)); }
        foreach (var (command, waitFor) in steps)
        {
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (!Seen(waitFor) && !process.HasExited && DateTime.UtcNow < deadline) arrived.Wait(200);
            // Once the bridge has exited, the remaining commands are dropped rather than written
            // to its closed input.
            if (process.HasExited) break;
            process.StandardInput.WriteLine(command);
        }
        Assert.True(process.WaitForExit(20000), "the bridge did not exit");
        // The parameterless wait also waits for the redirected output to be drained, so lines is
        // complete before it is returned.
        process.WaitForExit();
        return (process.ExitCode, lines);
    }

    [Fact]
    public void Shoot_LiveView_Quit_DropsThePhotoAndStreamsFrames()
    {
        byte[] image = AddImage("IMG_A.jpg", 4321);

        var (exitCode, lines) = Run("Canon EOS R5",
            ("shoot", "Connected"),
            ("liveview_on", "IMAGE DOWNLOADED:"),
            ("liveview_off", "First Canon LV frame:"),
            ("quit", "Live View OFF"));

        Assert.Equal(0, exitCode);
        string downloaded = lines.Single(l => l.Contains("IMAGE DOWNLOADED:"));
        // The text after the first ': ' is a path, resolved against the working folder.
        string path = downloaded.Substring(downloaded.IndexOf(": ") + 2);
        Assert.Equal(image, File.ReadAllBytes(Path.Combine(_work, path)));
        // 4321 bytes is the size of the image added above.
        Assert.Contains(lines, l => l.EndsWith("First Canon LV frame: 4321 bytes"));
    }

    [Fact]
    public void NoCamera_ExitsWithOne()
    {
        AddImage("IMG_A.jpg", 100);
        var (exitCode, lines) = Run(null);
        Assert.Equal(1, exitCode);
        Assert.Contains(lines, l => l.Contains("No Canon camera found"));
    }

    [Theory]
    [InlineData("Canon EOS 4000D", "Shutter mode: TakePicture")]
    [InlineData("Canon EOS 90D", "Shutter mode: PressShutterButton")]
    public void ShutterMode_FollowsTheBody_AndBothTakeThePhoto(string body, string mode)
    {
        AddImage("IMG_A.jpg", 100);
        var (exitCode, lines) = Run(body, ("shoot", "Connected"), ("quit", "IMAGE DOWNLOADED:"));
        Assert.Equal(0, exitCode);
        Assert.Contains(lines, l => l.Contains(mode));
        Assert.Contains(lines, l => l.Contains("IMAGE DOWNLOADED:"));
    }

    [Fact]
    public void RawPlusJpeg_BothTransfersOfAShotAreDownloaded()
    {
        AddImage("IMG_A.jpg", 100);
        _rawJpeg = true;
        // Quit is held back until the JPEG of the pair has been reported, so both transfers finish
        // before the bridge is told to stop.
        var (exitCode, lines) = Run("Canon EOS 90D", ("shoot", "Connected"), ("quit", "IMG_0001.JPG"));
        Assert.Equal(0, exitCode);
        Assert.Contains(lines, l => l.Contains("IMAGE DOWNLOADED:") && l.EndsWith("IMG_0001.CR2"));
        Assert.Contains(lines, l => l.Contains("IMAGE DOWNLOADED:") && l.EndsWith("IMG_0001.JPG"));
    }
}
