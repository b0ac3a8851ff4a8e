using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;

namespace VallaTro
{
    public static class SonyCliBridge
    {
        // Set true before calling StartBridge() to use the PTP bridge instead of SDK bridge
        public static bool UsePtpBridge { get; set; } = false;

        // Set true before calling StartBridge() to use CanonCliBridge.exe (EDSDK)
        public static bool UseCanonBridge { get; set; } = false;

        private static Process? _bridgeProcess;

        // Lock protecting stdin writes so concurrent callers (SFTP upload + user button)
        // can't interleave characters on the same pipe.
        private static readonly object _stdinLock = new object();

        // Mutex for starting the bridge so we don't enter it more than once concurrently
        private static readonly object _startLock = new object();

        // Set to true after liveview_on has been sent so multiple "Connected"
        // output lines from the PTP bridge don't trigger multiple liveview_on commands.
        private static bool _liveViewAutoStarted = false;

        public static event Action<string>? OnCameraLog;

        public static void StartBridge()
        {
            lock (_startLock)
            {
                // Guard against double-call
                if (_bridgeProcess != null && !_bridgeProcess.HasExited)
                {
                    return;
                }

                // Kill any lingering bridge processes that might be holding the USB device
                foreach (string name in new[] { "RemoteCli", "RemoteCliPTP", "CanonCliBridge" })
                {
                    foreach (Process lingering in Process.GetProcessesByName(name))
                    {
                        try
                        {
                            if (!lingering.HasExited)
                            {
                                if (!lingering.WaitForExit(2000))
                                {
                                    lingering.Kill();
                                    lingering.WaitForExit(500);
                                }
                            }
                        }
                        catch { /* ignore */ }
                    }
                }

                // Re-check inside the lock after cleanup
                if (_bridgeProcess != null && !_bridgeProcess.HasExited)
                {
                    return;
                }

                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string sonyDir = Path.Combine(appDir, "SonySDK");
                string exePath;
                string workingDir;

                if (UseCanonBridge)
                {
                    // Canon: CanonCliBridge.exe must sit beside GarreLix.exe
                    exePath = Path.Combine(appDir, "CanonCliBridge.exe");
                    workingDir = appDir;
                    if (!File.Exists(exePath))
                    {
                        OnCameraLog?.Invoke("[VallaTro] ERROR: CanonCliBridge.exe not found. Place it next to GarreLix.exe.");
                        return;
                    }
                }
                else if (UsePtpBridge)
                {
                    // Sony PTP bridge: RemoteCliPTP.exe must sit beside GarreLix.exe
                    exePath = Path.Combine(appDir, "RemoteCliPTP.exe");
                    workingDir = appDir;
                    if (!File.Exists(exePath))
                    {
                        OnCameraLog?.Invoke("[VallaTro] ERROR: RemoteCliPTP.exe not found. Place it next to GarreLix.exe.");
                        return;
                    }
                }
                else
                {
                    exePath = Path.Combine(sonyDir, "RemoteCli.exe");
                    workingDir = sonyDir;
                    if (!File.Exists(exePath))
                    {
                        OnCameraLog?.Invoke("[VallaTro] ERROR: RemoteCli.exe not found in SonySDK folder.");
                        return;
                    }
                }

                // An earlier bridge that exited on its own is released, and the new one may auto-start live view again.
                lock (_stdinLock) { _bridgeProcess?.Dispose(); _bridgeProcess = new Process(); }
                _liveViewAutoStarted = false;
                _bridgeProcess.StartInfo.FileName = exePath;
                _bridgeProcess.StartInfo.WorkingDirectory = workingDir;
                _bridgeProcess.StartInfo.UseShellExecute = false;
                _bridgeProcess.StartInfo.CreateNoWindow = true;
                _bridgeProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                _bridgeProcess.StartInfo.RedirectStandardInput = true;
                _bridgeProcess.StartInfo.RedirectStandardOutput = true;
                _bridgeProcess.StartInfo.RedirectStandardError = true;

                _bridgeProcess.OutputDataReceived += (s, e) => 
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        OnCameraLog?.Invoke(e.Data);

                        // PTP bridge outputs "Connected" once the USB handshake succeeds.
                        // Auto-start live view so the camera screen shows the live feed.
                        if (UsePtpBridge && !UseCanonBridge
                            && e.Data.Trim().Equals("Connected", StringComparison.OrdinalIgnoreCase)
                            && !_liveViewAutoStarted)
                        {
                            _liveViewAutoStarted = true; // prevent duplicates if "Connected" is printed twice
                            Task.Run(() =>
                            {
                                System.Threading.Thread.Sleep(300);
                                StartLiveView();
                            });
                        }
                    }
                };
                _bridgeProcess.ErrorDataReceived += (s, e) => 
                {
                    // Silently drain stderr so the pipe buffer doesn't fill and block the child.
                    if (!string.IsNullOrWhiteSpace(e.Data))
                    {
                        System.Diagnostics.Debug.WriteLine($"[SonyCliBridge stderr] {e.Data}");
                    }
                };

                try
                {
                    _bridgeProcess.Start();
                }
                catch (Exception ex)
                {
                    _bridgeProcess.Dispose();
                    _bridgeProcess = null; // the next StartBridge tries again
                    OnCameraLog?.Invoke($"[VallaTro] ERROR: {Path.GetFileName(exePath)} could not be started: {ex.Message}");
                    return;
                }
                _bridgeProcess.BeginOutputReadLine();
                _bridgeProcess.BeginErrorReadLine(); // must drain stderr to avoid pipe deadlock
                _bridgeProcess.StandardInput.AutoFlush = true;
            }
        }

        // The process is read and used under _stdinLock, under which StopBridge disposes it.
        public static void TakePhoto()
        {
            lock (_stdinLock)
            {
                var proc = _bridgeProcess;
                if (proc != null && !proc.HasExited && proc.StandardInput != null)
                {
                    proc.StandardInput.WriteLine("shoot");
                }
            }
        }

        public static void StopBridge()
        {
            var proc = _bridgeProcess;
            _bridgeProcess = null;
            if (proc == null) return;

            try
            {
                if (!proc.HasExited)
                {
                    if (proc.StartInfo.RedirectStandardInput && proc.StandardInput != null)
                    {
                        lock (_stdinLock) { proc.StandardInput.WriteLine("quit"); }
                    }

                    if (!proc.WaitForExit(2000))
                    {
                        proc.Kill();
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SonyCliBridge] StopBridge error: {ex.Message}");
            }
            finally
            {
                lock (_stdinLock) { proc.Dispose(); }
            }

            _liveViewAutoStarted = false;
        }

        public static void StartLiveView()
        {
            lock (_stdinLock)
            {
                var proc = _bridgeProcess;
                if (proc != null && !proc.HasExited)
                {
                    proc.StandardInput.WriteLine("liveview_on");
                    LiveViewStreamer.StartStreaming();
                }
            }
        }

        public static void StopLiveView()
        {
            lock (_stdinLock)
            {
                var proc = _bridgeProcess;
                if (proc != null && !proc.HasExited && proc.StandardInput != null)
                {
                    proc.StandardInput.WriteLine("liveview_off");
                    LiveViewStreamer.StopStreaming();
                }
            }
        }
    }
}
