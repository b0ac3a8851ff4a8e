/*
 * A console process that connects to the first camera EDSDK lists, takes commands on standard
 * input, saves captured images into a drop folder, and publishes live view frames through a named
 * shared-memory block. Main sets up the shared memory, the SDK, the session and host-side saving.
 * It then starts a background thread that only reads stdin and sets volatile flags, so every later
 * SDK call runs on the main thread inside EngineLoop. Each pass of EngineLoop pumps SDK events,
 * downloads at most one queued capture, fires the shutter when asked, and starts, feeds or stops
 * live view to match the requested state. The SDK callbacks only queue directory items or set the
 * quit flag, and Cleanup undoes setup in reverse order on each exit path once the shared memory
 * exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Threading;
using EDSDKLib;

namespace CanonCliBridge
{
    /// <summary>
    /// Imports EdsGetEvent directly from EDSDK.dll; EngineLoop calls it on every pass so that
    /// pending SDK events, and with them the registered callbacks, are dispatched on the loop's own
    /// thread.
    /// </summary>
    internal static class EdsSupplement
    {
        [DllImport("EDSDK.dll", EntryPoint = "EdsGetEvent")]
        public static extern uint EdsGetEvent();
    }

    class Program
    {
        /// <summary>
        /// Size of the whole shared block: a 4-byte frame length at offset 0, followed by up to
        /// 5242876 bytes of frame data.
        /// </summary>
        private const int SharedMemSize = 5242880; // 5 MB
        /// <summary>
        /// The "Local\" prefix places the mapping in the session-local namespace, and a reader must
        /// open it by this exact name.
        /// </summary>
        private const string SharedMemName = @"Local\VallaTro_LiveView";
        /// <summary>
        /// Folder where DownloadImage writes captured files; Main creates it if it does not exist.
        /// </summary>
        private const string CameraDropPath = @"C:\Photobooth\CameraDrop";

        /// <summary>
        /// Set by the stdin thread and cleared by EngineLoop before it fires the shutter, so
        /// several "shoot" lines that arrive within one pass give a single capture.
        /// </summary>
        private static volatile bool _shouldShoot = false;
        /// <summary>
        /// Requested live view state; EngineLoop compares it with its local evfCurrentlyOn to
        /// decide when to start or stop.
        /// </summary>
        private static volatile bool _isLiveViewOn = false;
        /// <summary>
        /// Set by the stdin thread on "quit" or at end of input, and by the shutdown callback;
        /// EngineLoop exits at its next check.
        /// </summary>
        private static volatile bool _shouldQuit = false;
        
        /// <summary>
        /// SDK handles that Cleanup releases and resets to zero.
        /// </summary>
        private static IntPtr _cameraList = IntPtr.Zero;
        private static IntPtr _camera = IntPtr.Zero;

        // _mmf: retained so it stays alive for the process lifetime.
        // _mmva: created ONCE in Main() before the engine loop, held permanently.
        //        Live view frames are written by EngineLoop only — single thread.
        private static MemoryMappedFile _mmf;
        private static MemoryMappedViewAccessor _mmva;

        /// <summary>
        /// True only between a successful EdsInitializeSDK and EdsTerminateSDK, so Cleanup
        /// terminates the SDK only when it was initialized.
        /// </summary>
        private static bool _sdkLoaded = false;
        private static EDSDKLib.EDSDK.EdsObjectEventHandler _objectHandler;
        private static EDSDKLib.EDSDK.EdsStateEventHandler _stateHandler;
        private static EDSDKLib.EDSDK.EdsPropertyEventHandler _propertyHandler;

        /// <summary>
        /// Directory items handed over by the object callback and consumed by EngineLoop; each
        /// handle belongs to the queue until DownloadImage releases it.
        /// </summary>
        private static readonly Queue<IntPtr> _pendingDownloadItems = new Queue<IntPtr>();
        private static readonly object _downloadLock = new object();
        /// <summary>
        /// Becomes true only after StartEvf sets the output device successfully; FetchEvfFrame,
        /// TriggerShutter and Cleanup read it.
        /// </summary>
        private static bool _evfRunning = false;
        /// <summary>
        /// Limits the first-frame size message to once per live view session; StopEvf resets it.
        /// </summary>
        private static bool _firstFrameLogged = false;
        /// <summary>
        /// Name of the last saved file; a later transfer request with the same sanitized name is
        /// cancelled instead of downloaded.
        /// </summary>
        private static string _lastSavedFile = "";
        /// <summary>
        /// Chosen in ConnectToCamera from the device description; selects which shutter command
        /// TriggerShutter sends.
        /// </summary>
        private static bool _useTakePictureCommand = false;

        /// <summary>
        /// Returns 0 after a normal quit, and 1 when shared memory, SDK initialization, camera
        /// discovery or session opening fails.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            Console.WriteLine("VallaTro Canon Bridge Starting...");

            // Allocate ViewAccessor ONCE here, before any event handlers or threads exist.
            try
            {
                // CreateNew throws if a mapping with this name already exists, so a second running
                // instance exits here with 1 before it touches the camera.
                _mmf = MemoryMappedFile.CreateNew(SharedMemName, SharedMemSize);
                _mmva = _mmf.CreateViewAccessor();
                // Writes an Int32 zero into the length header at offset 0.
                _mmva.Write(0, 0); // start zeroed — length=0 means no frame
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VallaTro] ERROR: Shared memory failed: {ex.Message}");
                return 1;
            }

            // Ensure CameraDrop folder exists
            Directory.CreateDirectory(CameraDropPath);

            uint err = EDSDK.EdsInitializeSDK();
            if (err != EDSDK.EDS_ERR_OK)
            {
                Console.WriteLine($"[VallaTro] ERROR: EdsInitializeSDK 0x{err:X8}");
                // Cleanup still runs here so the shared memory is released; _sdkLoaded is still
                // false, so EdsTerminateSDK is skipped.
                Cleanup();
                return 1;
            }
            _sdkLoaded = true;

            if (!ConnectToCamera())
            {
                Console.WriteLine("[VallaTro] ERROR: No Canon camera found.");
                Cleanup();
                return 1;
            }

            RegisterCallbacks();

            err = EDSDK.EdsOpenSession(_camera);
            if (err != EDSDK.EDS_ERR_OK)
            {
                Console.WriteLine($"[VallaTro] ERROR: EdsOpenSession 0x{err:X8}");
                Cleanup();
                return 1;
            }

            // Pre-session setup: SaveTarget=Host
            EDSDK.EdsSetPropertyData(_camera, EDSDK.PropID_SaveTo, 0, 4, (uint)EDSDK.EdsSaveTo.Host);

            // With SaveTo set to Host, this tells the camera how much host space is free.
            // int.MaxValue clusters of 4096 bytes announces about 8 TiB.
            EDSDK.EdsCapacity capacity = new EDSDK.EdsCapacity();
            capacity.NumberOfFreeClusters = int.MaxValue;
            capacity.BytesPerSector = 4096;
            capacity.Reset = 1;
            EDSDK.EdsSetCapacity(_camera, capacity);

            Console.WriteLine("Connected");

            // stdin reader thread — sets flags only, zero EDSDK calls.
            Thread inputThread = new Thread(InputReaderThread);
            // A background thread, so a blocked Console.ReadLine does not keep the process alive
            // after Main returns.
            inputThread.IsBackground = true;
            inputThread.Start();

            EngineLoop(); // blocks until "quit"

            Cleanup();
            return 0;
        }

        // ─── Camera connection ────────────────────────────────────────────────

        private static bool ConnectToCamera()
        {
            // Uses only the first camera the SDK lists; an error or a null list returns false, and
            // Main then exits with 1.
            if (EDSDK.EdsGetCameraList(out _cameraList) != EDSDK.EDS_ERR_OK || _cameraList == IntPtr.Zero)
                return false;

            int count = 0;
            // count starts at 0, so a failed EdsGetChildCount is treated as no camera.
            EDSDK.EdsGetChildCount(_cameraList, out count);
            if (count == 0)
            {
                Console.WriteLine("[VallaTro] ERROR: EdsGetCameraList returned 0 cameras.");
                return false;
            }

            if (EDSDK.EdsGetChildAtIndex(_cameraList, 0, out _camera) != EDSDK.EDS_ERR_OK || _camera == IntPtr.Zero)
                return false;

            // If device info cannot be read, _useTakePictureCommand stays false and the
            // PressShutterButton path is used.
            if (EDSDK.EdsGetDeviceInfo(_camera, out EDSDK.EdsDeviceInfo devInfo) == EDSDK.EDS_ERR_OK)
            {
                string desc = string.IsNullOrWhiteSpace(devInfo.szDeviceDescription) ? "Canon EOS" : devInfo.szDeviceDescription;
                Console.WriteLine($"Auto-selecting: {desc}");

                // Budget/rebel bodies use EdsSendCommand(TakePicture) for shutter control.
                // Other bodies use PressShutterButton.
                string words = " " + desc + " "; // whole model names: a T7 is budget, a T7i is not
                // A description of "EOS 4000D" becomes " EOS 4000D " and matches; the match is
                // case-sensitive and needs a space or the string edge on both sides of the model
                // name.
                _useTakePictureCommand = words.Contains(" 4000D ") || words.Contains(" 3000D ") ||
                                         words.Contains(" 2000D ") || words.Contains(" 1500D ") ||
                                         words.Contains(" T100 ")  || words.Contains(" T7 ")    ||
                                         words.Contains(" T6 ");
                Console.WriteLine(_useTakePictureCommand
                    ? $"[VallaTro] Shutter mode: TakePicture (budget body — {desc})"
                    : $"[VallaTro] Shutter mode: PressShutterButton (capable body — {desc})");
            }

            return true;
        }

        /// <summary>
        /// Called once after ConnectToCamera; each of the three handlers receives every event of
        /// its kind with a null context.
        /// </summary>
        private static void RegisterCallbacks()
        {
            // Keep the delegate objects alive in static fields so the GC
            // cannot collect them while the EDSDK holds a native pointer.
            _objectHandler = HandleObjectEvent;
            EDSDK.EdsSetObjectEventHandler(_camera, EDSDK.ObjectEvent_All, _objectHandler, IntPtr.Zero);

            _stateHandler = HandleStateEvent;
            EDSDK.EdsSetCameraStateEventHandler(_camera, EDSDK.StateEvent_All, _stateHandler, IntPtr.Zero);

            _propertyHandler = HandlePropertyEvent;
            EDSDK.EdsSetPropertyEventHandler(_camera, EDSDK.PropertyEvent_All, _propertyHandler, IntPtr.Zero);
        }

        // ─── EDSDK callbacks ─────────────────────────────────────────────────
        // Keep these FAST: store state only, no blocking work.

        private static uint HandleObjectEvent(uint inEvent, IntPtr inRef, IntPtr inContext)
        {
            // Transfer requests are queued without releasing inRef; DownloadImage releases it
            // after the download or cancel.
            if (inEvent == EDSDK.ObjectEvent_DirItemRequestTransfer)
            {
                lock (_downloadLock)
                {
                    _pendingDownloadItems.Enqueue(inRef);
                }
            }
            else
            {
                // Every other object event releases its reference right away, because nothing
                // keeps it.
                if (inRef != IntPtr.Zero)
                    EDSDK.EdsRelease(inRef);
            }
            return 0;
        }

        private static uint HandleStateEvent(uint inEvent, uint inParam, IntPtr inContext)
        {
            // Only shutdown is acted on; the loop then exits and Main runs Cleanup.
            if (inEvent == EDSDK.StateEvent_Shutdown)
            {
                Console.WriteLine("[VallaTro] Camera disconnected (StateEvent_Shutdown).");
                _shouldQuit = true;
            }
            return 0;
        }

        /// <summary>
        /// Accepts every property event and does nothing with it.
        /// </summary>
        private static uint HandlePropertyEvent(uint inEvent, uint inPropId, uint inParam, IntPtr inContext)
        {
            return 0;
        }

        // ─── stdin reader thread ─────────────────────────────────────────────

        private static void InputReaderThread()
        {
            string line;
            // ReadLine returns null at end of input, so closing the input stream ends the loop and
            // also requests quit.
            while ((line = Console.ReadLine()) != null)
            {
                // Commands are matched after surrounding whitespace is trimmed and are
                // case-sensitive; unknown lines are ignored.
                switch (line.Trim())
                {
                    case "shoot":
                        _shouldShoot = true;
                        break;
                    case "liveview_on":
                        _isLiveViewOn = true;
                        break;
                    case "liveview_off":
                        _isLiveViewOn = false;
                        break;
                    case "quit":
                        // The return skips the trailing assignment, because the flag is already
                        // set.
                        _shouldQuit = true;
                        return;
                }
            }
            _shouldQuit = true;
        }

        // ─── Main engine loop ────────────────────────────────────────────────

        private static void EngineLoop()
        {
            // Set true after StartEvf whether or not it succeeded. FetchEvfFrame checks
            // _evfRunning, so frames are fetched only once the output device was set, and a new
            // start is attempted only after live view is turned off and on again.
            bool evfCurrentlyOn = false;

            while (!_shouldQuit)
            {
                // Pump EDSDK events on this thread only
                EdsSupplement.EdsGetEvent();

                // Drain pending download items, one per pass
                IntPtr downloadItem = IntPtr.Zero;
                // Pairs with the lock in HandleObjectEvent. Only one item is taken per pass, so
                // several pending captures are downloaded over consecutive passes.
                lock (_downloadLock)
                {
                    if (_pendingDownloadItems.Count > 0)
                        downloadItem = _pendingDownloadItems.Dequeue();
                }
                if (downloadItem != IntPtr.Zero)
                    DownloadImage(downloadItem);

                if (_shouldShoot)
                {
                    // Cleared before the shutter fires, so a "shoot" that arrives during
                    // TriggerShutter causes another capture on the next pass.
                    _shouldShoot = false;
                    TriggerShutter();
                }

                // Live View
                if (_isLiveViewOn)
                {
                    if (!evfCurrentlyOn)
                    {
                        StartEvf();
                        evfCurrentlyOn = true;
                    }

                    FetchEvfFrame();
                }
                else if (evfCurrentlyOn)
                {
                    StopEvf();
                    evfCurrentlyOn = false;
                    // Zeroing the length header after stopping tells a reader that there is no
                    // current frame.
                    ZeroSharedMemory();
                }

                // Pause between passes; the live view frame rate is bounded by this pause plus the
                // time spent in each pass.
                Thread.Sleep(15);
            }

            // On quit with live view on, this stops it and clears the header before Main's
            // Cleanup; StopEvf clears _evfRunning, so Cleanup then skips its own EVF shutdown.
            if (evfCurrentlyOn)
            {
                StopEvf();
                ZeroSharedMemory();
            }
        }

        /// <summary>
        /// Runs on the engine thread and blocks it during its sleeps: up to 200 + 500 + 600 ms on
        /// the TakePicture path with live view on, with no frames or downloads handled in the
        /// meantime.
        /// </summary>
        private static void TriggerShutter()
        {
            Console.WriteLine("[VallaTro] Triggering Canon shutter...");

            if (_useTakePictureCommand)
            {
                // Budget body: EdsSendCommand(TakePicture).
                // EVF is suspended for the capture, then resumed.
                bool evfWasRunning = _evfRunning;
                if (evfWasRunning)
                {
                    Console.WriteLine("[VallaTro] Suspending EVF for capture (budget body)...");
                    uint curDevice = 0;
                    EDSDK.EdsGetPropertyData(_camera, EDSDK.PropID_Evf_OutputDevice, 0, out curDevice);
                    // Clears only the Evf bit of the output-device mask and keeps every other bit,
                    // so a mask with Evf and another device keeps just the other device.
                    uint noEvf = curDevice & ~((uint)EDSDK.EdsEvfOutputDevice.Evf);
                    EDSDK.EdsSetPropertyData(_camera, EDSDK.PropID_Evf_OutputDevice, 0, 4, noEvf);
                    Thread.Sleep(200); // let camera command queue drain before TakePicture
                }

                uint err = EDSDK.EdsSendCommand(_camera, (uint)EDSDK.EdsCameraCommand.TakePicture, 0);

                // If camera reports busy, wait 500ms and retry once.
                if (err == EDSDK.EDS_ERR_DEVICE_BUSY)
                {
                    Console.WriteLine("[VallaTro] WARN: Camera busy — retrying in 500ms...");
                    Thread.Sleep(500);
                    err = EDSDK.EdsSendCommand(_camera, (uint)EDSDK.EdsCameraCommand.TakePicture, 0);
                }

                // A failure is only written to the console; the caller gets no result back.
                if (err != EDSDK.EDS_ERR_OK)
                    Console.WriteLine($"[VallaTro] ERROR: TakePicture failed 0x{err:X8}");

                // Live view is restored even when the capture failed. The mask is read again
                // instead of reusing the earlier value, so changes made in between are kept.
                if (evfWasRunning)
                {
                    Thread.Sleep(600);
                    Console.WriteLine("[VallaTro] Resuming EVF after capture...");
                    uint curDevice = 0;
                    EDSDK.EdsGetPropertyData(_camera, EDSDK.PropID_Evf_OutputDevice, 0, out curDevice);
                    EDSDK.EdsSetPropertyData(_camera, EDSDK.PropID_Evf_OutputDevice, 0, 4, curDevice | (uint)EDSDK.EdsEvfOutputDevice.Evf);
                }
            }
            else
            {
                // Capable body: full press, then release
                uint err = EDSDK.EdsSendCommand(_camera, (uint)EDSDK.EdsCameraCommand.PressShutterButton,
                    (int)EDSDK.EdsShutterButton.Completely);
                if (err == EDSDK.EDS_ERR_DEVICE_BUSY)
                {
                    Console.WriteLine("[VallaTro] WARN: Camera busy — retrying in 300ms...");
                    Thread.Sleep(300);
                    err = EDSDK.EdsSendCommand(_camera, (uint)EDSDK.EdsCameraCommand.PressShutterButton,
                        (int)EDSDK.EdsShutterButton.Completely);
                }
                if (err != EDSDK.EDS_ERR_OK)
                    Console.WriteLine($"[VallaTro] ERROR: Shutter press failed 0x{err:X8}");
                // The release is sent whether or not the press succeeded, so the button is not
                // left held.
                EDSDK.EdsSendCommand(_camera, (uint)EDSDK.EdsCameraCommand.PressShutterButton,
                    (int)EDSDK.EdsShutterButton.OFF);
            }
        }

        // ─── EVF / Live View ─────────────────────────────────────────────────

        private static void StartEvf()
        {
            Console.WriteLine("[Canon] Starting Live View...");
            
            // Ensure Evf_Mode is enabled
            uint currentMode = 0;
            // Only mode 0 is treated as disabled, and any nonzero value is left as it is. If the
            // read fails, currentMode stays 0 and enabling is attempted.
            EDSDK.EdsGetPropertyData(_camera, EDSDK.PropID_Evf_Mode, 0, out currentMode);
            if (currentMode == 0)
            {
                uint modeErr = EDSDK.EdsSetPropertyData(_camera, EDSDK.PropID_Evf_Mode, 0, 4, (uint)1);
                if (modeErr != EDSDK.EDS_ERR_OK)
                    Console.WriteLine($"[VallaTro] WARN: Evf_Mode enable returned 0x{modeErr:X8}");
            }

            uint curDevice = 0;
            EDSDK.EdsGetPropertyData(_camera, EDSDK.PropID_Evf_OutputDevice, 0, out curDevice);
            // Sets the Evf bit on top of whatever outputs are already selected.
            uint withEvf = curDevice | (uint)EDSDK.EdsEvfOutputDevice.Evf;
            uint err = EDSDK.EdsSetPropertyData(_camera, EDSDK.PropID_Evf_OutputDevice, 0, 4, withEvf);
            
            // Only a successful set marks live view as running; otherwise FetchEvfFrame returns
            // early on each pass.
            if (err == EDSDK.EDS_ERR_OK)
            {
                _evfRunning = true;
                Console.WriteLine("[Canon] Live View ON");
            }
            else
            {
                Console.WriteLine($"[VallaTro] ERROR: EVF start failed 0x{err:X8}");
            }
        }

        private static void StopEvf()
        {
            Console.WriteLine("[Canon] Stopping Live View...");
            uint curDevice = 0;
            EDSDK.EdsGetPropertyData(_camera, EDSDK.PropID_Evf_OutputDevice, 0, out curDevice);
            uint noEvf = curDevice & ~((uint)EDSDK.EdsEvfOutputDevice.Evf);
            EDSDK.EdsSetPropertyData(_camera, EDSDK.PropID_Evf_OutputDevice, 0, 4, noEvf);
            // Resets the state whether or not the property write succeeded.
            _evfRunning = false;
            _firstFrameLogged = false;
            Console.WriteLine("Live View OFF");
        }

        private static void FetchEvfFrame()
        {
            if (!_evfRunning)
                return;

            IntPtr evfStream = IntPtr.Zero;
            IntPtr evfImage  = IntPtr.Zero;
            try
            {
                // A new 4 MiB memory stream and image ref are created for each frame and released
                // in finally, so nothing carries over between passes.
                uint err = EDSDK.EdsCreateMemoryStream(4 * 1024 * 1024, out evfStream);
                if (err != EDSDK.EDS_ERR_OK) return;

                err = EDSDK.EdsCreateEvfImageRef(evfStream, out evfImage);
                if (err != EDSDK.EDS_ERR_OK) return;

                err = EDSDK.EdsDownloadEvfImage(_camera, evfImage);

                // Not-ready is skipped without a message, and the next pass tries again.
                if (err == EDSDK.EDS_ERR_OBJECT_NOTREADY)
                    return;

                if (err != EDSDK.EDS_ERR_OK) {
                    Console.WriteLine($"[VallaTro] WARN: EdsDownloadEvfImage 0x{err:X8}");
                    return;
                }

                IntPtr pData = IntPtr.Zero;
                ulong frameSize = 0;
                EDSDK.EdsGetPointer(evfStream, out pData);
                // The stream position after the download equals the number of bytes written and is
                // used as the frame size.
                EDSDK.EdsGetPosition(evfStream, out frameSize);

                // Frames larger than the space after the 4-byte header are dropped, since at most
                // 5242876 bytes fit.
                if (pData == IntPtr.Zero || frameSize == 0 || frameSize > (ulong)(SharedMemSize - 4))
                    return;

                int len = (int)frameSize;
                _mmva.Write(0, 0); // no frame while the bytes change; the length is published last
                byte[] buffer = new byte[len];
                Marshal.Copy(pData, buffer, 0, len);
                _mmva.WriteArray(4, buffer, 0, len);
                // For example, a 120000-byte frame fills offsets 4 to 120003, and the header then
                // reads 120000.
                _mmva.Write(0, len);

                if (!_firstFrameLogged)
                {
                    Console.WriteLine($"[VallaTro] First Canon LV frame: {len} bytes");
                    _firstFrameLogged = true;
                }
            }
            catch (Exception ex) { Console.WriteLine("[VallaTro] WARN: EVF frame error: " + ex.Message); }
            finally
            {
                // Released in reverse order of creation; either handle may still be zero if an
                // earlier step returned.
                if (evfImage != IntPtr.Zero) EDSDK.EdsRelease(evfImage);
                if (evfStream != IntPtr.Zero) EDSDK.EdsRelease(evfStream);
            }
        }

        // ─── File download ───────────────────────────────────────────────────

        private static void DownloadImage(IntPtr directoryItem)
        {
            IntPtr stream = IntPtr.Zero;
            try
            {
                // Each failure path calls EdsDownloadCancel so the camera is told the transfer
                // will not happen; the finally block still releases the item.
                uint err = EDSDK.EdsGetDirectoryItemInfo(directoryItem, out EDSDK.EdsDirectoryItemInfo dirInfo);
                if (err != EDSDK.EDS_ERR_OK)
                {
                    Console.WriteLine($"[VallaTro] ERROR: EdsGetDirectoryItemInfo 0x{err:X8}");
                    EDSDK.EdsDownloadCancel(directoryItem);
                    return;
                }

                string safe = SanitizeFileName(dirInfo.szFileName);
                // Falls back to a name built from the local date and time, to the second.
                if (string.IsNullOrEmpty(safe))
                    safe = $"Canon_{DateTime.Now:yyyyMMdd_HHmmss}.jpg";

                // Duplicate guard
                if (safe == _lastSavedFile)
                {
                    EDSDK.EdsDownloadCancel(directoryItem);
                    return;
                }

                string dest = Path.Combine(CameraDropPath, safe);

                // CreateAlways overwrites any existing file of the same name in the drop folder.
                err = EDSDK.EdsCreateFileStream(dest,
                    EDSDK.EdsFileCreateDisposition.CreateAlways,
                    EDSDK.EdsAccess.ReadWrite, out stream);
                if (err != EDSDK.EDS_ERR_OK)
                {
                    Console.WriteLine($"[VallaTro] ERROR: EdsCreateFileStream 0x{err:X8}");
                    EDSDK.EdsDownloadCancel(directoryItem);
                    return;
                }

                err = EDSDK.EdsDownload(directoryItem, dirInfo.Size, stream);
                if (err != EDSDK.EDS_ERR_OK)
                {
                    Console.WriteLine($"[VallaTro] ERROR: EdsDownload 0x{err:X8}");
                    EDSDK.EdsDownloadCancel(directoryItem);
                    return;
                }

                // Marks the transfer finished on the camera side; _lastSavedFile is updated only
                // after this call.
                EDSDK.EdsDownloadComplete(directoryItem);
                _lastSavedFile = safe;
                Console.WriteLine($"[VallaTro] IMAGE DOWNLOADED: {dest}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[VallaTro] ERROR: Download exception: {ex.Message}");
                // The cancel is guarded on its own so that a second failure cannot escape the
                // catch block.
                try { EDSDK.EdsDownloadCancel(directoryItem); } catch { }
            }
            finally
            {
                if (stream != IntPtr.Zero) EDSDK.EdsRelease(stream);
                // The queued directory item is released here on every path, which ends the
                // ownership taken in HandleObjectEvent.
                if (directoryItem != IntPtr.Zero) EDSDK.EdsRelease(directoryItem);
            }
        }

        // ─── Helpers ─────────────────────────────────────────────────────────

        private static string SanitizeFileName(string raw)
        {
            // Null or empty input gives null, which DownloadImage replaces with a time-based name;
            // a name of only spaces trims to empty and is replaced the same way.
            if (string.IsNullOrEmpty(raw)) return null;
            // Each character that is invalid in a file name becomes '_', so "IMG:0001.JPG" becomes
            // "IMG_0001.JPG".
            foreach (char c in Path.GetInvalidFileNameChars())
                raw = raw.Replace(c, '_');
            return raw.Trim();
        }

        private static void ZeroSharedMemory()
        {
            // Null-conditional, and it swallows errors, because Cleanup may call it after a
            // partial setup.
            try { _mmva?.Write(0, 0); } catch { }
        }

        /// <summary>
        /// Called from each failure point in Main after the shared memory exists; each step checks
        /// its handle or flag first.
        /// </summary>
        private static void Cleanup()
        {
            Console.WriteLine("[VallaTro] Canon bridge shutting down...");
            try
            {
                if (_camera != IntPtr.Zero)
                {
                    // Close EVF property if it was left active
                    if (_evfRunning)
                    {
                        uint curDevice = 0;
                        EDSDK.EdsGetPropertyData(_camera, EDSDK.PropID_Evf_OutputDevice, 0, out curDevice);
                        uint noEvf = curDevice & ~((uint)EDSDK.EdsEvfOutputDevice.Evf);
                        EDSDK.EdsSetPropertyData(_camera, EDSDK.PropID_Evf_OutputDevice, 0, 4, noEvf);
                    }
                    // The session is closed before the camera handle is released, and the list is
                    // released after the camera taken from it.
                    EDSDK.EdsCloseSession(_camera);
                    EDSDK.EdsRelease(_camera);
                    _camera = IntPtr.Zero;
                }
                if (_cameraList != IntPtr.Zero)
                {
                    EDSDK.EdsRelease(_cameraList);
                    _cameraList = IntPtr.Zero;
                }
            }
            catch { }

            if (_sdkLoaded)
            {
                // The SDK is terminated only after all camera handles are released.
                EDSDK.EdsTerminateSDK();
                _sdkLoaded = false;
            }

            // The header is zeroed before the view is disposed, so a reader still mapping the
            // block sees no frame.
            ZeroSharedMemory();
            try { _mmva?.Dispose(); } catch { }
            try { _mmf?.Dispose();  } catch { }
        }
    }
}
