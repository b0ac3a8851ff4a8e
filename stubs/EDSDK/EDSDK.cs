// Stand-in for Canon's EDSDK (the managed EDSDKLib.EDSDK wrapper and the camera behind it).
// A camera is a device and is not rebuilt here: this file behaves as one camera body, with the
// members that CanonCliBridge's Program.cs calls and no others.
//   EDSDK_CAMERA  the body's description (e.g. "Canon EOS 4000D"); unset or empty: no camera.
//   EDSDK_IMAGES  a folder of JPEG files the "sensor" delivers in name order, round and round,
//                 both as captured photos and as live-view frames.
//   EDSDK_RAW_JPEG  "1": the body shoots RAW+JPEG, so each shot asks for two transfers, IMG_n.CR2 then IMG_n.JPG.
// On Windows, Canon's own EDSDK.cs and EDSDK.dll take its place (see README.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace EDSDKLib
{
    public static class EDSDK
    {
        public const uint EDS_ERR_OK = 0x00000000;
        public const uint EDS_ERR_DEVICE_BUSY = 0x00000081;
        public const uint EDS_ERR_OBJECT_NOTREADY = 0x0000A102;

        public const uint PropID_SaveTo = 0x0000000B;
        public const uint PropID_Evf_OutputDevice = 0x00000500;
        public const uint PropID_Evf_Mode = 0x00000501;

        public const uint PropertyEvent_All = 0x00000100;
        public const uint ObjectEvent_All = 0x00000200;
        public const uint ObjectEvent_DirItemRequestTransfer = 0x00000208;
        public const uint StateEvent_All = 0x00000300;
        public const uint StateEvent_Shutdown = 0x00000301;

        public enum EdsSaveTo : uint { Host = 2 }
        public enum EdsCameraCommand : uint { TakePicture = 0x00000000, PressShutterButton = 0x00000004 }
        public enum EdsShutterButton : int { OFF = 0x00000000, Completely = 0x00000003 }
        public enum EdsEvfOutputDevice : uint { Evf = 2 }
        public enum EdsFileCreateDisposition : uint { CreateAlways = 1 }
        public enum EdsAccess : uint { ReadWrite = 2 }

        public delegate uint EdsObjectEventHandler(uint inEvent, IntPtr inRef, IntPtr inContext);
        public delegate uint EdsStateEventHandler(uint inEvent, uint inParameter, IntPtr inContext);
        public delegate uint EdsPropertyEventHandler(uint inEvent, uint inPropertyID, uint inParam, IntPtr inContext);

        [StructLayout(LayoutKind.Sequential)]
        public struct EdsDeviceInfo
        {
            public string szDeviceDescription;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EdsCapacity
        {
            public int NumberOfFreeClusters;
            public int BytesPerSector;
            public int Reset;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct EdsDirectoryItemInfo
        {
            public ulong Size;
            public string szFileName;
        }

        // ── The camera's state ───────────────────────────────────────────────

        private const uint ErrNoImage = 0x00000002; // the sensor has no image to deliver

        private class Camera
        {
            public bool SessionOpen;
            public readonly Dictionary<uint, uint> Properties = new Dictionary<uint, uint>();
            public EdsObjectEventHandler ObjectHandler;
            public IntPtr ObjectContext;
            public int ShotCount;
        }

        private class CameraList { }

        private class MemoryStreamRef
        {
            public IntPtr Data;
            public ulong Capacity;
            public ulong Position;
        }

        private class EvfImageRef { public IntPtr Stream; }

        private class DirectoryItem
        {
            public string FileName;
            public byte[] Bytes;
        }

        private static readonly object _lock = new object();
        private static readonly Dictionary<long, object> _handles = new Dictionary<long, object>();
        private static long _nextHandle = 1;
        private static Camera _camera;
        private static int _sensorIndex;

        private static IntPtr NewHandle(object target)
        {
            lock (_lock)
            {
                long id = _nextHandle++;
                _handles[id] = target;
                return new IntPtr(id);
            }
        }

        private static T Get<T>(IntPtr handle) where T : class
        {
            lock (_lock)
            {
                object target;
                return _handles.TryGetValue(handle.ToInt64(), out target) ? target as T : null;
            }
        }

        private static byte[] NextSensorImage()
        {
            string folder = Environment.GetEnvironmentVariable("EDSDK_IMAGES");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return null;
            string[] files = Directory.GetFiles(folder)
                .Where(f => f.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase))
                .OrderBy(f => Path.GetFileName(f), StringComparer.Ordinal)
                .ToArray();
            if (files.Length == 0) return null;
            lock (_lock)
            {
                string file = files[_sensorIndex % files.Length];
                _sensorIndex++;
                return File.ReadAllBytes(file);
            }
        }

        // ── SDK and camera list ──────────────────────────────────────────────

        public static uint EdsInitializeSDK()
        {
            lock (_lock)
            {
                string body = Environment.GetEnvironmentVariable("EDSDK_CAMERA");
                _camera = string.IsNullOrEmpty(body) ? null : new Camera();
            }
            return EDS_ERR_OK;
        }

        public static uint EdsTerminateSDK()
        {
            lock (_lock)
            {
                foreach (var stream in _handles.Values.OfType<MemoryStreamRef>()) Marshal.FreeHGlobal(stream.Data);
                foreach (var file in _handles.Values.OfType<FileStream>()) file.Dispose();
                _handles.Clear();
                _camera = null;
            }
            return EDS_ERR_OK;
        }

        public static uint EdsGetCameraList(out IntPtr outCameraListRef)
        {
            outCameraListRef = NewHandle(new CameraList());
            return EDS_ERR_OK;
        }

        public static uint EdsGetChildCount(IntPtr inRef, out int outCount)
        {
            outCount = Get<CameraList>(inRef) != null && _camera != null ? 1 : 0;
            return EDS_ERR_OK;
        }

        public static uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef)
        {
            outRef = IntPtr.Zero;
            if (Get<CameraList>(inRef) == null || _camera == null || inIndex != 0) return EDS_ERR_OBJECT_NOTREADY;
            outRef = NewHandle(_camera);
            return EDS_ERR_OK;
        }

        public static uint EdsGetDeviceInfo(IntPtr inCameraRef, out EdsDeviceInfo outDeviceInfo)
        {
            outDeviceInfo = new EdsDeviceInfo();
            if (Get<Camera>(inCameraRef) == null) return EDS_ERR_OBJECT_NOTREADY;
            outDeviceInfo.szDeviceDescription = Environment.GetEnvironmentVariable("EDSDK_CAMERA");
            return EDS_ERR_OK;
        }

        public static uint EdsRelease(IntPtr inRef)
        {
            object target;
            lock (_lock)
            {
                if (!_handles.TryGetValue(inRef.ToInt64(), out target)) return EDS_ERR_OK;
                _handles.Remove(inRef.ToInt64());
            }
            var stream = target as MemoryStreamRef;
            if (stream != null) Marshal.FreeHGlobal(stream.Data);
            var file = target as FileStream;
            if (file != null) file.Dispose();
            return EDS_ERR_OK;
        }

        // ── Session, handlers and properties ─────────────────────────────────

        public static uint EdsOpenSession(IntPtr inCameraRef)
        {
            var camera = Get<Camera>(inCameraRef);
            if (camera == null) return EDS_ERR_OBJECT_NOTREADY;
            camera.SessionOpen = true;
            return EDS_ERR_OK;
        }

        public static uint EdsCloseSession(IntPtr inCameraRef)
        {
            var camera = Get<Camera>(inCameraRef);
            if (camera == null) return EDS_ERR_OBJECT_NOTREADY;
            camera.SessionOpen = false;
            return EDS_ERR_OK;
        }

        /// <summary>
        /// This stub keeps a single object handler and ignores inEvent, so a handler registered for
        /// any event kind receives the transfer requests; the real SDK delivers only the events
        /// asked for.
        /// </summary>
        public static uint EdsSetObjectEventHandler(IntPtr inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext)
        {
            var camera = Get<Camera>(inCameraRef);
            if (camera == null) return EDS_ERR_OBJECT_NOTREADY;
            camera.ObjectHandler = inObjectEventHandler;
            camera.ObjectContext = inContext;
            return EDS_ERR_OK;
        }

        public static uint EdsSetCameraStateEventHandler(IntPtr inCameraRef, uint inEvent, EdsStateEventHandler inStateEventHandler, IntPtr inContext)
        {
            // This body is never unplugged, so no state event is ever raised.
            return Get<Camera>(inCameraRef) == null ? EDS_ERR_OBJECT_NOTREADY : EDS_ERR_OK;
        }

        public static uint EdsSetPropertyEventHandler(IntPtr inCameraRef, uint inEvent, EdsPropertyEventHandler inPropertyEventHandler, IntPtr inContext)
        {
            // No property changes on its own, so no property event is ever raised.
            return Get<Camera>(inCameraRef) == null ? EDS_ERR_OBJECT_NOTREADY : EDS_ERR_OK;
        }

        public static uint EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, object inPropertyData)
        {
            var camera = Get<Camera>(inRef);
            if (camera == null || !camera.SessionOpen) return EDS_ERR_OBJECT_NOTREADY;
            lock (_lock) camera.Properties[inPropertyID] = Convert.ToUInt32(inPropertyData);
            return EDS_ERR_OK;
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, out uint outPropertyData)
        {
            outPropertyData = 0;
            var camera = Get<Camera>(inRef);
            if (camera == null || !camera.SessionOpen) return EDS_ERR_OBJECT_NOTREADY;
            lock (_lock) camera.Properties.TryGetValue(inPropertyID, out outPropertyData);
            return EDS_ERR_OK;
        }

        /// <summary>
        /// The capacity is ignored here; in the real SDK it tells the camera how much room the host
        /// has for saved shots.
        /// </summary>
        public static uint EdsSetCapacity(IntPtr inCameraRef, EdsCapacity inCapacity)
        {
            var camera = Get<Camera>(inCameraRef);
            return camera == null || !camera.SessionOpen ? EDS_ERR_OBJECT_NOTREADY : EDS_ERR_OK;
        }

        // ── Shutter and download ─────────────────────────────────────────────

        public static uint EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam)
        {
            var camera = Get<Camera>(inCameraRef);
            if (camera == null || !camera.SessionOpen) return EDS_ERR_OBJECT_NOTREADY;

            bool takes = inCommand == (uint)EdsCameraCommand.TakePicture ||
                         (inCommand == (uint)EdsCameraCommand.PressShutterButton && inParam == (int)EdsShutterButton.Completely);
            if (!takes) return EDS_ERR_OK;

            byte[] image = NextSensorImage();
            if (image == null) return ErrNoImage;

            int shot;
            lock (_lock) shot = ++camera.ShotCount;
            // The transfer handlers run synchronously, on the caller's thread, before
            // EdsSendCommand returns; the real SDK raises them afterwards through its own event
            // delivery.
            if (Environment.GetEnvironmentVariable("EDSDK_RAW_JPEG") == "1")
                camera.ObjectHandler?.Invoke(ObjectEvent_DirItemRequestTransfer, NewHandle(new DirectoryItem { FileName = $"IMG_{shot:D4}.CR2", Bytes = image }), camera.ObjectContext);
            var item = new DirectoryItem { FileName = $"IMG_{shot:D4}.JPG", Bytes = image };
            camera.ObjectHandler?.Invoke(ObjectEvent_DirItemRequestTransfer, NewHandle(item), camera.ObjectContext);
            return EDS_ERR_OK;
        }

        public static uint EdsGetDirectoryItemInfo(IntPtr inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo)
        {
            outDirItemInfo = new EdsDirectoryItemInfo();
            var item = Get<DirectoryItem>(inDirItemRef);
            if (item == null) return EDS_ERR_OBJECT_NOTREADY;
            outDirItemInfo.szFileName = item.FileName;
            outDirItemInfo.Size = (ulong)item.Bytes.Length;
            return EDS_ERR_OK;
        }

        public static uint EdsCreateFileStream(string inFileName, EdsFileCreateDisposition inCreateDisposition, EdsAccess inDesiredAccess, out IntPtr outStream)
        {
            outStream = NewHandle(new FileStream(inFileName, FileMode.Create, FileAccess.ReadWrite));
            return EDS_ERR_OK;
        }

        public static uint EdsDownload(IntPtr inDirItemRef, ulong inReadSize, IntPtr outStream)
        {
            var item = Get<DirectoryItem>(inDirItemRef);
            var file = Get<FileStream>(outStream);
            if (item == null || file == null) return EDS_ERR_OBJECT_NOTREADY;
            file.Write(item.Bytes, 0, (int)Math.Min(inReadSize, (ulong)item.Bytes.Length));
            file.Flush();
            return EDS_ERR_OK;
        }

        public static uint EdsDownloadComplete(IntPtr inDirItemRef)
        {
            return Get<DirectoryItem>(inDirItemRef) == null ? EDS_ERR_OBJECT_NOTREADY : EDS_ERR_OK;
        }

        /// <summary>
        /// Cancelling only checks the handle here; the item handle stays registered until
        /// EdsRelease, and no transfer is aborted.
        /// </summary>
        public static uint EdsDownloadCancel(IntPtr inDirItemRef)
        {
            return Get<DirectoryItem>(inDirItemRef) == null ? EDS_ERR_OBJECT_NOTREADY : EDS_ERR_OK;
        }

        // ── Live view ────────────────────────────────────────────────────────

        public static uint EdsCreateMemoryStream(ulong inBufferSize, out IntPtr outStream)
        {
            var stream = new MemoryStreamRef { Data = Marshal.AllocHGlobal((IntPtr)(long)Math.Max(inBufferSize, 1UL)), Capacity = inBufferSize };
            outStream = NewHandle(stream);
            return EDS_ERR_OK;
        }

        public static uint EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef)
        {
            outEvfImageRef = IntPtr.Zero;
            if (Get<MemoryStreamRef>(inStreamRef) == null) return EDS_ERR_OBJECT_NOTREADY;
            outEvfImageRef = NewHandle(new EvfImageRef { Stream = inStreamRef });
            return EDS_ERR_OK;
        }

        public static uint EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr inEvfImageRef)
        {
            var camera = Get<Camera>(inCameraRef);
            var evf = Get<EvfImageRef>(inEvfImageRef);
            var stream = evf == null ? null : Get<MemoryStreamRef>(evf.Stream);
            if (camera == null || stream == null || !camera.SessionOpen) return EDS_ERR_OBJECT_NOTREADY;

            uint device;
            lock (_lock) camera.Properties.TryGetValue(PropID_Evf_OutputDevice, out device);
            if ((device & (uint)EdsEvfOutputDevice.Evf) == 0) return EDS_ERR_OBJECT_NOTREADY;

            byte[] frame = NextSensorImage();
            if (frame == null) return EDS_ERR_OBJECT_NOTREADY;

            if ((ulong)frame.Length > stream.Capacity)
            {
                stream.Data = Marshal.ReAllocHGlobal(stream.Data, (IntPtr)frame.Length);
                stream.Capacity = (ulong)frame.Length;
            }
            Marshal.Copy(frame, 0, stream.Data, frame.Length);
            stream.Position = (ulong)frame.Length;
            return EDS_ERR_OK;
        }

        public static uint EdsGetPointer(IntPtr inStreamRef, out IntPtr outPointer)
        {
            var stream = Get<MemoryStreamRef>(inStreamRef);
            outPointer = stream == null ? IntPtr.Zero : stream.Data;
            return stream == null ? EDS_ERR_OBJECT_NOTREADY : EDS_ERR_OK;
        }

        public static uint EdsGetPosition(IntPtr inStreamRef, out ulong outPosition)
        {
            var stream = Get<MemoryStreamRef>(inStreamRef);
            outPosition = stream == null ? 0 : stream.Position;
            return stream == null ? EDS_ERR_OBJECT_NOTREADY : EDS_ERR_OK;
        }
    }
}
