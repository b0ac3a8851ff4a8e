using System;
using System.Management;
using System.Threading.Tasks;

namespace VallaTro
{
    /// <summary>
    /// Watches the USB bus for a Canon (VID 04A9) or Sony (VID 054C) camera and runs the matching bridge
    /// through SonyCliBridge while one is plugged in.
    /// </summary>
    public static class CameraManager
    {
        /// <summary>
        /// Raised on WMI, thread-pool or bridge output threads, never the UI thread. Handlers must
        /// marshal to the UI themselves.
        /// </summary>
        public static event Action<bool>? OnConnectionChanged;
        public static event Action<string>? OnStatusUpdate;

        private const string CanonVid = "VID_04A9";
        private const string SonyVid = "VID_054C";

        private static readonly object _lock = new object();
        private static ManagementEventWatcher? _watcher;
        private static string? _connectedBrand; // "Canon" or "Sony" while its bridge runs
        private static bool _cameraConnected; // from the bridge's "Connected" line until the bridge is stopped

        /// <summary>Idempotent: checks the bus now and again on each device arrival or removal.</summary>
        public static void StartUSBWatcher()
        {
            // A handler subscribed later gets the current state at once. The locked check below is
            // what keeps the watcher single.
            if (_watcher != null) { OnConnectionChanged?.Invoke(_cameraConnected); return; } // a dashboard opened later
            lock (_lock)
            {
                if (_watcher != null) return;
                try
                {
                    SonyCliBridge.OnCameraLog += SonyCliBridge_OnCameraLog;
                    // EventType 2 = arrival, 3 = removal
                    _watcher = new ManagementEventWatcher(new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 OR EventType = 3"));
                    _watcher.EventArrived += (s, e) => CheckUsbBus();
                    _watcher.Start();
                }
                catch (Exception ex)
                {
                    OnStatusUpdate?.Invoke($"USB camera watcher failed: {ex.Message}");
                }
            }
            // The first scan runs even if the watcher failed, so an already-plugged camera is
            // found.
            Task.Run(CheckUsbBus);
        }

        private static string? FindCameraOnUsb()
        {
            // In WQL a literal backslash is written as two. The C# text gives USB\\ in the query,
            // which matches IDs like USB\VID_04A9&....
            using var searcher = new ManagementObjectSearcher(
                $"SELECT DeviceID FROM Win32_PnPEntity WHERE DeviceID LIKE 'USB\\\\{CanonVid}%' OR DeviceID LIKE 'USB\\\\{SonyVid}%'");
            foreach (ManagementBaseObject device in searcher.Get())
            {
                string id = device["DeviceID"]?.ToString() ?? "";
                // The first matching device decides the brand when both kinds are attached.
                if (id.Contains(CanonVid, StringComparison.OrdinalIgnoreCase)) return "Canon";
                if (id.Contains(SonyVid, StringComparison.OrdinalIgnoreCase)) return "Sony";
            }
            return null;
        }

        private static void CheckUsbBus()
        {
            string? brand;
            try
            {
                brand = FindCameraOnUsb();
            }
            catch (Exception ex)
            {
                OnStatusUpdate?.Invoke($"USB camera check failed: {ex.Message}");
                return;
            }

            bool wasConnected;
            lock (_lock)
            {
                // Every arrival or removal rescans the whole bus. The bridge is restarted only
                // when the detected brand changes.
                if (brand == _connectedBrand) return;
                wasConnected = _connectedBrand != null;
                // StopBridge takes _lock again; Monitor locks are re-entrant on the same thread.
                if (wasConnected) StopBridge();
                if (brand != null)
                {
                    _connectedBrand = brand;
                    SonyCliBridge.UseCanonBridge = brand == "Canon";
                    SonyCliBridge.StartBridge();
                }
            }

            // Raised outside the lock: the dashboard's handlers wait on the UI thread.
            if (wasConnected) ReportDisconnected();
            if (brand != null) OnStatusUpdate?.Invoke($"{brand} camera connecting...");
        }

        private static void StopBridge()
        {
            lock (_lock)
            {
                _connectedBrand = null;
                _cameraConnected = false;
                SonyCliBridge.StopBridge();
                LiveViewStreamer.StopStreaming(); // releases Local\VallaTro_LiveView for the next bridge
            }
        }

        private static void ReportDisconnected()
        {
            OnConnectionChanged?.Invoke(false);
            OnStatusUpdate?.Invoke("Camera Disconnected");
        }

        private static void SonyCliBridge_OnCameraLog(string line)
        {
            string text = line.Trim();
            if (text.Equals("Connected", StringComparison.OrdinalIgnoreCase))
            {
                _cameraConnected = true;
                OnConnectionChanged?.Invoke(true);
                OnStatusUpdate?.Invoke($"🟢 {_connectedBrand ?? "Camera"} camera connected.");
            }
            else if (text.Contains("Camera disconnected", StringComparison.OrdinalIgnoreCase))
            {
                // StopBridge clears the brand, so the later removal scan sees null == null and
                // does nothing more.
                Task.Run(() =>
                {
                    StopBridge(); // off the bridge's output thread, which StopBridge waits on
                    ReportDisconnected();
                });
            }
            else if (text.Contains("ERROR"))
            {
                OnStatusUpdate?.Invoke(text);
            }
        }
    }
}
