// Stand-in for Canon's EDSDK (its C# wrapper EDSDKLib.EDSDK and native EDSDK.dll) and for the camera it drives:
// a simulated camera for each line of the text file that the environment variable EDSDK_STUB_CAMERAS names.
// It holds only the members CameraManager calls, written from those calls. On Windows with a real camera,
// replace this file with Canon's EDSDK.cs and ship Canon's EDSDK.dll beside the exe.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace EDSDKLib
{
    public class EDSDK
    {
        public const uint EDS_ERR_OK = 0x00000000;
        public const uint EDS_ERR_NOT_SUPPORTED = 0x00000007;
        public const uint EDS_ERR_PROPERTIES_UNAVAILABLE = 0x00000050;
        public const uint EDS_ERR_INVALID_HANDLE = 0x00000061;
        public const uint EDS_ERR_INVALID_INDEX = 0x00000062;
        public const uint EDS_ERR_DEVICE_NOT_FOUND = 0x00000080;
        public const uint EDS_ERR_DEVICE_BUSY = 0x00000081;
        public const uint EDS_ERR_SESSION_NOT_OPEN = 0x00002003;
        public const uint EDS_ERR_OBJECT_NOTREADY = 0x0000A102;

        public const uint kEdsPropID_BatteryLevel = 0x00000008;
        public const uint kEdsPropID_SaveTo = 0x0000000B;
        public const uint kEdsPropID_ImageQuality = 0x00000100;
        public const uint kEdsPropID_WhiteBalance = 0x00000106;
        public const uint kEdsPropID_PictureStyle = 0x00000114;
        public const uint kEdsPropID_DriveMode = 0x00000401;
        public const uint kEdsPropID_ISOSpeed = 0x00000402;
        public const uint kEdsPropID_MeteringMode = 0x00000403;
        public const uint kEdsPropID_AFMode = 0x00000404;
        public const uint kEdsPropID_Av = 0x00000405;
        public const uint kEdsPropID_Tv = 0x00000406;
        public const uint kEdsPropID_ExposureCompensation = 0x00000407;
        public const uint kEdsPropID_AvailableShots = 0x0000040A;
        public const uint kEdsPropID_AEModeSelect = 0x00000436;
        public const uint kEdsPropID_Evf_OutputDevice = 0x00000500;
        public const uint kEdsPropID_Evf_Mode = 0x00000501;
        public const uint kEdsPropID_Evf_WhiteBalance = 0x00000502;

        public const uint kEdsObjectEvent_All = 0x00000200;
        public const uint kEdsObjectEvent_DirItemRequestTransfer = 0x00000208;
        public const uint kEdsPropertyEvent_All = 0x00000100;
        public const uint kEdsPropertyEvent_PropertyChanged = 0x00000101;
        public const uint kEdsStateEvent_All = 0x00000300;
        public const uint kEdsStateEvent_Shutdown = 0x00000301;

        public const uint kEdsCameraCommand_PressShutterButton = 0x00000004;
        public const uint kEdsCameraCommand_DoEvfAf = 0x00000102;
        public const uint kEdsCameraCommand_DriveLensEvf = 0x00000103;

        public delegate uint EdsObjectEventHandler(uint inEvent, IntPtr inRef, IntPtr inContext);
        public delegate uint EdsPropertyEventHandler(uint inEvent, uint inPropertyID, uint inParam, IntPtr inContext);
        public delegate uint EdsStateEventHandler(uint inEvent, uint inParameter, IntPtr inContext);

        public struct EdsDeviceInfo
        {
            public string szDeviceDescription;
        }

        public struct EdsCapacity
        {
            public int NumberOfFreeClusters;
            public int BytesPerSector;
            public int Reset;
        }

        public struct EdsDirectoryItemInfo
        {
            public ulong Size;
            public string szFileName;
        }

        public enum EdsShutterButton
        {
            CameraCommand_ShutterButton_OFF = 0x00000000,
            CameraCommand_ShutterButton_Completely = 0x00000003
        }

        public enum EdsFileCreateDisposition
        {
            CreateAlways = 1
        }

        public enum EdsAccess
        {
            ReadWrite = 2
        }

        // --- The simulated cameras and the objects that references point at ---

        private class Camera
        {
            public string Name;
            public bool SessionOpen;
            public int Shots;
            public int Frames;
            public Timer Watch;
            public EdsObjectEventHandler ObjectHandler;
            public EdsPropertyEventHandler PropertyHandler;
            public EdsStateEventHandler StateHandler;

            public readonly Dictionary<uint, uint> Properties = new Dictionary<uint, uint> {
                { kEdsPropID_ISOSpeed, 72 }, { kEdsPropID_Av, 48 }, { kEdsPropID_Tv, 104 }, { kEdsPropID_WhiteBalance, 0 },
                { kEdsPropID_AEModeSelect, 2 }, { kEdsPropID_DriveMode, 0 }, { kEdsPropID_MeteringMode, 3 }, { kEdsPropID_AFMode, 0 },
                { kEdsPropID_ExposureCompensation, 0 }, { kEdsPropID_ImageQuality, 1310479 }, { kEdsPropID_PictureStyle, 0x81 },
                { 0x01000431, 0 }, // aspect: Full-frame
                { kEdsPropID_BatteryLevel, 80 }, { kEdsPropID_AvailableShots, 999 },
                { 0x01000415, 0 }, // temperature status: Normal
                { kEdsPropID_SaveTo, 1 }, { kEdsPropID_Evf_Mode, 0 }, { kEdsPropID_Evf_OutputDevice, 1 }, { kEdsPropID_Evf_WhiteBalance, 0 }
            };

            public bool LiveViewToPc => Properties[kEdsPropID_Evf_Mode] == 1 && (Properties[kEdsPropID_Evf_OutputDevice] & 2) != 0;
        }

        private class DirectoryItem
        {
            public string FileName;
            public byte[] Data;
        }

        private class MemoryStreamRef : IDisposable
        {
            public IntPtr Pointer = IntPtr.Zero;
            public ulong Length;

            public void Write(byte[] data)
            {
                Pointer = Pointer == IntPtr.Zero ? Marshal.AllocHGlobal(data.Length) : Marshal.ReAllocHGlobal(Pointer, new IntPtr((long)Length + data.Length));
                Marshal.Copy(data, 0, Pointer + (int)Length, data.Length);
                Length += (ulong)data.Length;
            }

            public void Dispose()
            {
                if (Pointer != IntPtr.Zero) Marshal.FreeHGlobal(Pointer);
                Pointer = IntPtr.Zero;
            }
        }

        private class EvfImage
        {
            public MemoryStreamRef Stream;
        }

        private static readonly Dictionary<string, Camera> _cameras = new Dictionary<string, Camera>();
        private static readonly Dictionary<IntPtr, object> _refs = new Dictionary<IntPtr, object>();
        private static int _lastRef;
        private static SynchronizationContext _context;

        private static IntPtr NewRef(object target)
        {
            IntPtr reference = new IntPtr(++_lastRef);
            _refs[reference] = target;
            return reference;
        }

        private static T Get<T>(IntPtr reference) where T : class
        {
            return _refs.TryGetValue(reference, out object target) ? target as T : null;
        }

        private static string[] AttachedCameras()
        {
            string file = Environment.GetEnvironmentVariable("EDSDK_STUB_CAMERAS");
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return new string[0];
            return File.ReadAllLines(file).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray();
        }

        // Events reach their handlers through the camera thread's message loop, as with the real SDK.
        private static void Post(Action action)
        {
            _context.Post(_ => action(), null);
        }

        private static uint InSession(IntPtr inCameraRef, out Camera camera)
        {
            camera = Get<Camera>(inCameraRef);
            if (camera == null) return EDS_ERR_INVALID_HANDLE;
            return camera.SessionOpen ? EDS_ERR_OK : EDS_ERR_SESSION_NOT_OPEN;
        }

        private static void EndSession(Camera camera)
        {
            camera.SessionOpen = false;
            camera.Watch?.Dispose();
            camera.Watch = null;
        }

        // Hotplug: the camera's line gone from the cameras file means it was switched off or unplugged.
        private static void CheckAttached(Camera camera)
        {
            if (!camera.SessionOpen || AttachedCameras().Contains(camera.Name)) return;
            EndSession(camera);
            camera.StateHandler?.Invoke(kEdsStateEvent_Shutdown, 0, IntPtr.Zero);
        }

        private static uint SetProperty(Camera camera, uint propertyId, uint value)
        {
            if (!camera.Properties.TryGetValue(propertyId, out uint old)) return EDS_ERR_PROPERTIES_UNAVAILABLE;
            camera.Properties[propertyId] = value;
            if (old != value)
                Post(() => camera.PropertyHandler?.Invoke(kEdsPropertyEvent_PropertyChanged, propertyId, 0, IntPtr.Zero));
            return EDS_ERR_OK;
        }

        private static byte[] DrawJpeg(int width, int height, params string[] lines)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var graphics = Graphics.FromImage(bitmap))
            using (var font = new Font(FontFamily.GenericSansSerif, height / 16f))
            using (var output = new MemoryStream())
            {
                graphics.Clear(Color.DarkSlateGray);
                for (int i = 0; i < lines.Length; i++)
                    graphics.DrawString(lines[i], font, Brushes.White, 10, 10 + i * height / 8f);
                bitmap.Save(output, ImageFormat.Jpeg);
                return output.ToArray();
            }
        }

        private static void TakePicture(Camera camera)
        {
            camera.Shots++;
            string fileName = $"IMG_{camera.Shots:D4}.JPG";
            byte[] jpeg = DrawJpeg(640, 480, camera.Name, $"Shot {camera.Shots}", fileName);
            SetProperty(camera, kEdsPropID_AvailableShots, camera.Properties[kEdsPropID_AvailableShots] - 1);
            IntPtr item = NewRef(new DirectoryItem { FileName = fileName, Data = jpeg });
            Post(() => camera.ObjectHandler?.Invoke(kEdsObjectEvent_DirItemRequestTransfer, item, IntPtr.Zero));
        }

        // --- SDK and camera list ---

        public static uint EdsInitializeSDK()
        {
            _context = SynchronizationContext.Current;
            return EDS_ERR_OK;
        }

        public static uint EdsTerminateSDK()
        {
            foreach (Camera camera in _cameras.Values)
            {
                EndSession(camera);
                camera.ObjectHandler = null;
                camera.PropertyHandler = null;
                camera.StateHandler = null;
            }
            return EDS_ERR_OK;
        }

        public static uint EdsGetCameraList(out IntPtr outCameraListRef)
        {
            outCameraListRef = NewRef(AttachedCameras());
            return EDS_ERR_OK;
        }

        public static uint EdsGetChildCount(IntPtr inRef, out int outCount)
        {
            string[] names = Get<string[]>(inRef);
            outCount = names?.Length ?? 0;
            return names == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef)
        {
            outRef = IntPtr.Zero;
            string[] names = Get<string[]>(inRef);
            if (names == null) return EDS_ERR_INVALID_HANDLE;
            if (inIndex < 0 || inIndex >= names.Length) return EDS_ERR_INVALID_INDEX;

            if (!_cameras.TryGetValue(names[inIndex], out Camera camera))
                _cameras[names[inIndex]] = camera = new Camera { Name = names[inIndex] };
            outRef = NewRef(camera);
            return EDS_ERR_OK;
        }

        public static uint EdsGetDeviceInfo(IntPtr inCameraRef, out EdsDeviceInfo outDeviceInfo)
        {
            Camera camera = Get<Camera>(inCameraRef);
            outDeviceInfo = new EdsDeviceInfo { szDeviceDescription = camera?.Name };
            return camera == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsRelease(IntPtr inRef)
        {
            object target = Get<object>(inRef);
            if (target == null) return EDS_ERR_INVALID_HANDLE;
            _refs.Remove(inRef);
            (target as IDisposable)?.Dispose();
            return EDS_ERR_OK;
        }

        // --- Session, properties, commands and events ---

        public static uint EdsOpenSession(IntPtr inCameraRef)
        {
            Camera camera = Get<Camera>(inCameraRef);
            if (camera == null) return EDS_ERR_INVALID_HANDLE;
            if (!AttachedCameras().Contains(camera.Name)) return EDS_ERR_DEVICE_NOT_FOUND;

            camera.SessionOpen = true;
            camera.Watch = new Timer(_ => Post(() => CheckAttached(camera)), null, 1000, 1000);
            return EDS_ERR_OK;
        }

        public static uint EdsCloseSession(IntPtr inCameraRef)
        {
            uint err = InSession(inCameraRef, out Camera camera);
            if (err == EDS_ERR_OK) EndSession(camera);
            return err;
        }

        public static uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, out uint outPropertyData)
        {
            outPropertyData = 0;
            uint err = InSession(inRef, out Camera camera);
            if (err != EDS_ERR_OK) return err;
            return camera.Properties.TryGetValue(inPropertyID, out outPropertyData) ? EDS_ERR_OK : EDS_ERR_PROPERTIES_UNAVAILABLE;
        }

        public static uint EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, uint inPropertyData)
        {
            uint err = InSession(inRef, out Camera camera);
            return err != EDS_ERR_OK ? err : SetProperty(camera, inPropertyID, inPropertyData);
        }

        public static uint EdsSetCapacity(IntPtr inCameraRef, EdsCapacity inCapacity)
        {
            // The capacity argument is dropped and only the session check runs, whereas the real
            // SDK passes the host's free space to the camera, which bases its remaining-shot count
            // on it when pictures go to the host; here the available-shots property only counts
            // down by one per shot from its starting value.
            return InSession(inCameraRef, out Camera camera);
        }

        public static uint EdsSendCommand(IntPtr inCameraRef, uint inCommand, int inParam)
        {
            uint err = InSession(inCameraRef, out Camera camera);
            if (err != EDS_ERR_OK) return err;

            switch (inCommand)
            {
                case kEdsCameraCommand_PressShutterButton:
                    // Only a full press while SaveTo is 2 takes and announces a picture here; any
                    // other press or SaveTo value returns success and does nothing, whereas a real
                    // camera shoots whatever SaveTo says and focuses on a half press.
                    if (inParam == (int)EdsShutterButton.CameraCommand_ShutterButton_Completely && camera.Properties[kEdsPropID_SaveTo] == 2)
                        TakePicture(camera);
                    return EDS_ERR_OK;
                case kEdsCameraCommand_DriveLensEvf:
                case kEdsCameraCommand_DoEvfAf:
                    return camera.LiveViewToPc ? EDS_ERR_OK : EDS_ERR_DEVICE_BUSY;
                default:
                    return EDS_ERR_NOT_SUPPORTED;
            }
        }

        public static uint EdsSetObjectEventHandler(IntPtr inCameraRef, uint inEvent, EdsObjectEventHandler inObjectEventHandler, IntPtr inContext)
        {
            Camera camera = Get<Camera>(inCameraRef);
            if (camera == null) return EDS_ERR_INVALID_HANDLE;
            // The stub ignores inEvent and inContext and keeps the handler whatever event is
            // named, later calling it with IntPtr.Zero as context, whereas the real SDK registers
            // the handler for the named event and passes inContext back to it; the same holds for
            // the property and state handlers below.
            camera.ObjectHandler = inObjectEventHandler;
            return EDS_ERR_OK;
        }

        public static uint EdsSetPropertyEventHandler(IntPtr inCameraRef, uint inEvent, EdsPropertyEventHandler inPropertyEventHandler, IntPtr inContext)
        {
            Camera camera = Get<Camera>(inCameraRef);
            if (camera == null) return EDS_ERR_INVALID_HANDLE;
            camera.PropertyHandler = inPropertyEventHandler;
            return EDS_ERR_OK;
        }

        public static uint EdsSetCameraStateEventHandler(IntPtr inCameraRef, uint inEvent, EdsStateEventHandler inStateEventHandler, IntPtr inContext)
        {
            Camera camera = Get<Camera>(inCameraRef);
            if (camera == null) return EDS_ERR_INVALID_HANDLE;
            camera.StateHandler = inStateEventHandler;
            return EDS_ERR_OK;
        }

        // --- Transfer of a shot to the host ---

        public static uint EdsGetDirectoryItemInfo(IntPtr inDirItemRef, out EdsDirectoryItemInfo outDirItemInfo)
        {
            DirectoryItem item = Get<DirectoryItem>(inDirItemRef);
            outDirItemInfo = item == null ? default(EdsDirectoryItemInfo) : new EdsDirectoryItemInfo { Size = (ulong)item.Data.Length, szFileName = item.FileName };
            return item == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsCreateFileStream(string inFileName, EdsFileCreateDisposition inCreateDisposition, EdsAccess inDesiredAccess, out IntPtr outStream)
        {
            outStream = NewRef(new FileStream(inFileName, FileMode.Create, FileAccess.ReadWrite));
            return EDS_ERR_OK;
        }

        public static uint EdsDownload(IntPtr inDirItemRef, ulong inReadSize, IntPtr outStream)
        {
            DirectoryItem item = Get<DirectoryItem>(inDirItemRef);
            FileStream file = Get<FileStream>(outStream);
            if (item == null || file == null) return EDS_ERR_INVALID_HANDLE;
            file.Write(item.Data, 0, (int)inReadSize);
            file.Flush();
            return EDS_ERR_OK;
        }

        public static uint EdsDownloadComplete(IntPtr inDirItemRef)
        {
            return Get<DirectoryItem>(inDirItemRef) == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        // --- Live view ---

        public static uint EdsCreateMemoryStream(ulong inBufferSize, out IntPtr outStream)
        {
            // The requested buffer size is ignored and the stream starts with no memory, growing
            // on each write, whereas the real SDK allocates that size up front and extends it when
            // more is written.
            outStream = NewRef(new MemoryStreamRef());
            return EDS_ERR_OK;
        }

        public static uint EdsCreateEvfImageRef(IntPtr inStreamRef, out IntPtr outEvfImageRef)
        {
            MemoryStreamRef stream = Get<MemoryStreamRef>(inStreamRef);
            outEvfImageRef = stream == null ? IntPtr.Zero : NewRef(new EvfImage { Stream = stream });
            return stream == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsDownloadEvfImage(IntPtr inCameraRef, IntPtr inEvfImageRef)
        {
            uint err = InSession(inCameraRef, out Camera camera);
            if (err != EDS_ERR_OK) return err;
            EvfImage evfImage = Get<EvfImage>(inEvfImageRef);
            if (evfImage == null) return EDS_ERR_INVALID_HANDLE;
            if (!camera.LiveViewToPc) return EDS_ERR_OBJECT_NOTREADY;

            camera.Frames++;
            evfImage.Stream.Write(DrawJpeg(320, 240, camera.Name, $"Frame {camera.Frames}"));
            return EDS_ERR_OK;
        }

        public static uint EdsGetPointer(IntPtr inStreamRef, out IntPtr outPointer)
        {
            MemoryStreamRef stream = Get<MemoryStreamRef>(inStreamRef);
            outPointer = stream?.Pointer ?? IntPtr.Zero;
            return stream == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }

        public static uint EdsGetLength(IntPtr inStreamRef, out ulong outLength)
        {
            MemoryStreamRef stream = Get<MemoryStreamRef>(inStreamRef);
            outLength = stream?.Length ?? 0;
            return stream == null ? EDS_ERR_INVALID_HANDLE : EDS_ERR_OK;
        }
    }
}
