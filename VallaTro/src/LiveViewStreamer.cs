using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;

namespace VallaTro;

/// <summary>
/// Delivers live-view JPEG frames as <b>frozen</b> <see cref="BitmapImage"/> instances so they can be
/// handed across threads. Two inputs:
///
/// • The memory-mapped file <c>Local\VallaTro_LiveView</c>: a background loop polls it every ~30ms,
///   reads the 32-bit length prefix and the frame behind it, and fires <see cref="OnFrameReceived"/>
///   when a new frame lands. Tolerant of the file not existing yet.
///
/// • Direct pushes through <see cref="PushNikonFrame"/> — no memory-mapped file needed.
/// </summary>
public static class LiveViewStreamer
{
    /// <summary>
    /// Raised on the polling thread or on the caller of PushNikonFrame, so handlers must marshal to
    /// the UI themselves.
    /// </summary>
    public static event Action<BitmapImage>? OnFrameReceived;
    
    private static MemoryMappedFile? _sharedMemory;
    private static MemoryMappedViewAccessor? _accessor;
    private static CancellationTokenSource? _cancellationTokenSource;
    private static bool _isRunning = false;
    private static readonly object _openLock = new object(); // a loop opens the file only while its token is live

    /// <summary>Idempotent — safe to call on every live-view request.</summary>
    public static void StartStreaming()
    {
        if (_isRunning) return;

        _cancellationTokenSource = new CancellationTokenSource();
        _isRunning = true;

        Task.Run(() => StreamLoop(_cancellationTokenSource.Token));
    }

    /// <summary>Idempotent — safe to call when the live-view panel closes.</summary>
    public static void StopStreaming()
    {
        if (!_isRunning) return;

        _isRunning = false;
        _cancellationTokenSource?.Cancel();

        // Dispose the MMF handle eagerly so a future Start opens cleanly. This only releases ours.
        lock (_openLock)
        try
        {
            _accessor?.Dispose();
            _sharedMemory?.Dispose();
        }
        catch { }
        finally
        {
            _accessor = null;
            _sharedMemory = null;
        }
    }
    
    /// <summary>
    /// Direct JPEG push (Nikon). Bypasses the memory-mapped file.
    /// </summary>
    public static void PushNikonFrame(byte[] jpeg, int len)
    {
        var bmp = new BitmapImage();
        try
        {
            // len must not exceed jpeg.Length; a bad length makes this throw inside the try and
            // the frame is dropped. OnLoad decodes before return, so the caller may reuse jpeg
            // afterwards.
            using var ms = new MemoryStream(jpeg, 0, len);
            bmp.BeginInit();
            // OnLoad: decode right away so the stream can be disposed. We Freeze() below so the
            // decoded frames are safe to share across threads.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.StreamSource = ms;
            bmp.EndInit();
            bmp.Freeze();
        }
        catch
        {
            // Drop the frame — JPEG decode of a partial buffer throws, and the next frame follows shortly.
            return;
        }

        OnFrameReceived?.Invoke(bmp); // a subscriber's own exception reaches the caller
    }

    private static void StreamLoop(CancellationToken token)
    {
        // Frame change detection — we'd rather not pay a BitmapImage allocation per loop tick.
        // Compare the length and a hash of the frame's bytes to detect new frames.
        int lastSize = 0;
        // Both start at zero and a valid frame is never zero bytes, so the first frame always
        // counts as new.
        long lastFrameHash = 0;

        // 5 MB upper bound for a single frame.
        var buffer = new byte[5 * 1024 * 1024];

        while (!token.IsCancellationRequested)
        {
            try
            {
                // Open lazily; retried on every tick until the file exists.
                lock (_openLock)
                if (_sharedMemory is null && !token.IsCancellationRequested)
                {
                    // This opens under the lock that Stop disposes under, and only while the token
                    // is live, so a cancelled loop cannot reopen a handle Stop just released.
                    _sharedMemory = MemoryMappedFile.OpenExisting("Local\\VallaTro_LiveView");
                    _accessor = _sharedMemory.CreateViewAccessor();
                }

                // The JPEG starts at offset 4, after the length. Once Stop has disposed the
                // accessor, this read throws, the general catch absorbs it, and the cancelled
                // token ends the loop.
                int frameSize = _accessor!.ReadInt32(0);

                // A frame of buffer.Length bytes or more is skipped, not truncated.
                if (frameSize > 0 && frameSize < buffer.Length)
                {
                    _accessor.ReadArray<byte>(4, buffer, 0, frameSize);

                    long frameHash = 17; // cheap frame-change detector: JPEG headers are alike, so every byte counts
                    // Overflow wraps silently. For bytes {1, 2}: 17*31+1 = 528, then 528*31+2 =
                    // 16370.
                    for (int i = 0; i < frameSize; i++)
                        frameHash = frameHash * 31 + buffer[i];

                    if (frameSize != lastSize || frameHash != lastFrameHash)
                    {
                        lastSize = frameSize;
                        lastFrameHash = frameHash;

                        try
                        {
                            using var ms = new MemoryStream(buffer, 0, frameSize);
                            var bmp = new BitmapImage();
                            bmp.BeginInit();
                            bmp.CacheOption = BitmapCacheOption.OnLoad;
                            bmp.StreamSource = ms;
                            bmp.EndInit();
                            bmp.Freeze();

                            // This is raised inside the try, so unlike PushNikonFrame a
                            // subscriber's exception is swallowed here.
                            OnFrameReceived?.Invoke(bmp);
                        }
                        catch (Exception)
                        {
                        }
                    }
                    // else: same frame as last tick; skip cleanly
                }
                // else: no frame, or size out of range; skip this tick
            }
            catch (FileNotFoundException)
            {
                // The producer hasn't created the MMF yet — back off, try again in 500ms
                Thread.Sleep(500);
            }
            catch (Exception)
            {
                // Ignore and retry on the next tick.
            }

            // Poll every 30ms
            Thread.Sleep(30);
        }
    }
}
