/*
 * Drives one EDSDK camera from a dedicated STA thread and reports what happens through the OnEvent
 * callback. Initialize starts that thread with a Windows Forms message loop and sync context, and
 * every operation routes its SDK calls through Execute, which runs them synchronously on that
 * thread. Connect opens a session and registers SDK callbacks: object events trigger downloads
 * that complete the pending CapturePhotoAsync task, property events become setting_changed events,
 * and a shutdown event closes the session. Live view runs a separate polling thread that pulls
 * JPEG frames through the camera thread and writes them into a file-backed memory-mapped buffer
 * for another process to read. Lookup tables translate raw property values to display strings and
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using EDSDKLib;

namespace CanonTauriWrapper
{
    /// <summary>
    /// Initialize must run before any other member, because Execute depends on the sync context it
    /// creates.
    /// </summary>
    public class CameraManager
    {
        /// <summary>
        /// STA thread that owns the message loop; Execute compares the current thread against it to
        /// decide whether to run inline.
        /// </summary>
        private Thread _cameraThread;
        /// <summary>
        /// Captured on the camera thread once its context is installed; while it is still null,
        /// Execute throws.
        /// </summary>
        private SynchronizationContext _syncContext;
        /// <summary>
        /// Signalled by the camera thread after _syncContext is set, so Initialize does not post
        /// work before the context exists.
        /// </summary>
        private readonly AutoResetEvent _threadStartedEvent = new AutoResetEvent(false);

        /// <summary>
        /// Session handle taken from the camera list in Connect; held from OpenSession until
        /// CloseSession releases it and resets it to zero.
        /// </summary>
        private IntPtr _camera = IntPtr.Zero;
        private bool _isConnected = false;
        private bool _isLiveViewRunning = false;
        /// <summary>
        /// Default folder for downloaded captures, under the application base directory;
        /// SetOutputFolder replaces it.
        /// </summary>
        private string _outputFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Captures");

        /// <summary>
        /// Pending result for CapturePhotoAsync, completed by DownloadDirectoryItem with the saved
        /// path or an exception; null when no capture is waiting.
        /// </summary>
        private TaskCompletionSource<string> _captureTcs;

        /// <summary>
        /// Property IDs used without a named EDSDK constant; SendSettingsUpdate, GetSettings and
        /// SetSetting treat them like the named IDs.
        /// </summary>
        private const uint PropIdAspect = 0x01000431;
        private const uint PropIdTempStatus = 0x01000415;

        // Canon SDK event handlers
        private EDSDK.EdsObjectEventHandler _objectEventCallback;
        /// <summary>
        /// These delegates and _objectEventCallback are held in fields so the garbage collector
        /// keeps them alive while native code holds pointers to them.
        /// </summary>
        private EDSDK.EdsPropertyEventHandler _propertyEventCallback;
        private EDSDK.EdsStateEventHandler _stateEventCallback;

        // Live view thread
        private Thread _liveViewThread;

        // File-backed memory mapped file for live view cross-process communication
        private string _sharedMemoryFilePath;
        /// <summary>
        /// Stream, mapping and view are created together in InitializeSharedMemory and disposed
        /// together in DisposeSharedMemory, both on the live-view thread.
        /// </summary>
        private FileStream _sharedMemoryFileStream;
        private MemoryMappedFile _mmf;
        private MemoryMappedViewAccessor _accessor;

        // Event callback
        public Action<object> OnEvent;

        /// <summary>
        /// Both flags are plain fields written on the camera thread; callers on other threads read
        /// whatever was last written.
        /// </summary>
        public bool IsConnected => _isConnected;
        public bool IsLiveViewRunning => _isLiveViewRunning;

        /// <summary>
        /// Starts the camera thread, waits for it to publish its context, then initializes the SDK
        /// on that thread and makes sure the capture folder exists.
        /// </summary>
        public void Initialize()
        {
            _cameraThread = new Thread(() =>
            {
                // Send on this context runs delegates through the thread's message loop, which
                // Application.Run below keeps pumping.
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                _syncContext = SynchronizationContext.Current;
                _threadStartedEvent.Set();
                // Blocks for the thread's lifetime; without a running loop, Send calls from other
                // threads would never be processed.
                Application.Run(); // Keep the thread alive for Windows messages
            });
            _cameraThread.SetApartmentState(ApartmentState.STA);
            // Background, so this thread does not keep the process alive at exit.
            _cameraThread.IsBackground = true;
            _cameraThread.Start();
            // Waits at most 5 seconds; if the thread has not signalled by then, _syncContext may
            // still be null and the Execute below throws.
            _threadStartedEvent.WaitOne(5000);

            // SDK init runs on the camera thread, the same thread every later SDK call goes
            // through; a nonzero code throws, and the folder step is not reached.
            Execute(() =>
            {
                uint err = EDSDK.EdsInitializeSDK();
                if (err != EDSDK.EDS_ERR_OK)
                    throw new Exception($"Failed to initialize EDSDK: 0x{err:X}");
            });

            // CreateDirectory also succeeds on an existing folder; the check only skips the call.
            if (!Directory.Exists(_outputFolder))
                Directory.CreateDirectory(_outputFolder);
        }

        /// <summary>
        /// Runs action synchronously on the camera thread and returns after it finishes. A call
        /// already on that thread runs inline, which lets Execute-wrapped methods call each other
        /// (CloseSession inside Connect, OpenSession inside Connect) without another Send.
        /// </summary>
        public void Execute(Action action)
        {
            if (Thread.CurrentThread == _cameraThread)
            {
                action();
                return;
            }
            // Send blocks the caller until the message loop has run the delegate.
            _syncContext.Send(_ => action(), null);
        }

        /// <summary>
        /// Same as Execute(Action) but returns the function's value; the lambda stores it in
        /// result, which is read after Send returns.
        /// </summary>
        public T Execute<T>(Func<T> func)
        {
            if (Thread.CurrentThread == _cameraThread)
                return func();
            T result = default;
            _syncContext.Send(_ => result = func(), null);
            return result;
        }

        /// <summary>
        /// Lists attached cameras as dictionaries holding "index" and "name", where index is the
        /// position Connect expects. An SDK failure yields an empty or partial list rather than an
        /// exception.
        /// </summary>
        public List<Dictionary<string, object>> ListCameras()
        {
            return Execute<List<Dictionary<string, object>>>(() =>
            {
                List<Dictionary<string, object>> cams = new List<Dictionary<string, object>>();
                IntPtr camList = IntPtr.Zero;
                uint err = EDSDK.EdsGetCameraList(out camList);
                // A failed list fetch returns the empty list before anything needs releasing.
                if (err != EDSDK.EDS_ERR_OK) return cams;

                int count = 0;
                if (EDSDK.EdsGetChildCount(camList, out count) == EDSDK.EDS_ERR_OK && count > 0)
                {
                    for (int i = 0; i < count; i++)
                    {
                        IntPtr camPtr = IntPtr.Zero;
                        // A camera whose child handle cannot be fetched is skipped, so the indexes
                        // in the result can have gaps.
                        if (EDSDK.EdsGetChildAtIndex(camList, i, out camPtr) == EDSDK.EDS_ERR_OK && camPtr != IntPtr.Zero)
                        {
                            EDSDK.EdsDeviceInfo devInfo;
                            // A camera whose device info cannot be read is released but not
                            // listed.
                            if (EDSDK.EdsGetDeviceInfo(camPtr, out devInfo) == EDSDK.EDS_ERR_OK)
                            {
                                cams.Add(new Dictionary<string, object> {
                                    { "index", i },
                                    { "name", devInfo.szDeviceDescription }
                                });
                            }
                            // Each child handle is released whether or not its info was read; no
                            // handle from this list outlives the call.
                            EDSDK.EdsRelease(camPtr);
                        }
                    }
                }

                if (camList != IntPtr.Zero)
                    EDSDK.EdsRelease(camList);

                return cams;
            });
        }

        /// <summary>
        /// Replaces any current session with the camera at position index in a freshly fetched
        /// list. Returns false if the list fetch fails, if index is negative or not below the
        /// count, or if the child handle cannot be fetched; otherwise OpenSession decides the
        /// result.
        /// </summary>
        public bool Connect(int index)
        {
            return Execute(() =>
            {
                // Runs first, so live view, callbacks and the previous handle are torn down even
                // if the new connection then fails.
                CloseSession();

                IntPtr camList = IntPtr.Zero;
                uint err = EDSDK.EdsGetCameraList(out camList);
                if (err != EDSDK.EDS_ERR_OK) return false;

                int count = 0;
                EDSDK.EdsGetChildCount(camList, out count);
                // Example: with two cameras attached, index 2 fails this check and false is
                // returned after the list is released.
                if (index < 0 || index >= count)
                {
                    if (camList != IntPtr.Zero) EDSDK.EdsRelease(camList);
                    return false;
                }

                IntPtr camPtr = IntPtr.Zero;
                err = EDSDK.EdsGetChildAtIndex(camList, index, out camPtr);

                // The list handle is released before the session opens; camPtr was fetched
                // separately and is passed on, and OpenSession stores it as _camera.
                if (camList != IntPtr.Zero) EDSDK.EdsRelease(camList);

                if (err != EDSDK.EDS_ERR_OK || camPtr == IntPtr.Zero)
                    return false;

                return OpenSession(camPtr, index);
            });
        }

        /// <summary>
        /// Shorthand for Connect(0), the first camera in list order.
        /// </summary>
        public bool ConnectFirst()
        {
            return Connect(0);
        }

        /// <summary>
        /// Tears down the session and the whole SDK, reinitializes it and connects to the first
        /// camera. The reinit return code is not checked; the result comes from ConnectFirst alone.
        /// </summary>
        public bool Reconnect()
        {
            return Execute(() =>
            {
                CloseSession();
                TerminateSDK();
                EDSDK.EdsInitializeSDK();
                return ConnectFirst();
            });
        }

        /// <summary>
        /// Opens a session on camera, which becomes _camera; if opening fails, _camera goes back to
        /// zero and false is returned. Otherwise it routes captures to the host, registers the
        /// three callbacks, marks the manager connected and announces the connection.
        /// </summary>
        private bool OpenSession(IntPtr camera, int index)
        {
            return Execute(() =>
            {
                _camera = camera;
                uint err = EDSDK.EdsOpenSession(_camera);
                if (err != EDSDK.EDS_ERR_OK)
                {
                    _camera = IntPtr.Zero;
                    return false;
                }

                // Register to PC incoming image transfer
                uint saveTo = 2; // Host/PC
                // Host capacity is only sent when SaveTo accepted the host value; if that write
                // fails, the session still continues.
                if (EDSDK.EdsSetPropertyData(_camera, EDSDK.kEdsPropID_SaveTo, 0, 4, saveTo) == EDSDK.EDS_ERR_OK)
                {
                    // Allocate capacity on PC host
                    EDSDK.EdsCapacity capacity = new EDSDK.EdsCapacity {
                        NumberOfFreeClusters = 0x7FFFFFFF,
                        BytesPerSector = 4096,
                        Reset = 1
                    };
                    EDSDK.EdsSetCapacity(_camera, capacity);
                }

                // Setup SDK callbacks
                _objectEventCallback = HandleObjectEvent;
                // All three handlers registered here are cleared with null in CloseSession before
                // the session closes.
                EDSDK.EdsSetObjectEventHandler(_camera, EDSDK.kEdsObjectEvent_All, _objectEventCallback, IntPtr.Zero);

                _propertyEventCallback = HandlePropertyEvent;
                EDSDK.EdsSetPropertyEventHandler(_camera, EDSDK.kEdsPropertyEvent_All, _propertyEventCallback, IntPtr.Zero);

                _stateEventCallback = HandleStateEvent;
                EDSDK.EdsSetCameraStateEventHandler(_camera, EDSDK.kEdsStateEvent_All, _stateEventCallback, IntPtr.Zero);

                // Set before the device-info read, so a failed read still leaves the manager
                // connected and returns true, just without a camera_connected event.
                _isConnected = true;

                // Send state connected
                EDSDK.EdsDeviceInfo devInfo;
                if (EDSDK.EdsGetDeviceInfo(_camera, out devInfo) == EDSDK.EDS_ERR_OK)
                {
                    SendEvent("camera_connected", new { index = index, name = devInfo.szDeviceDescription });
                }

                return true;
            });
        }

        /// <summary>
        /// Stops live view, unregisters callbacks, closes the session and releases the handle, then
        /// sends camera_disconnected only if the manager had been connected. With nothing open,
        /// both guards skip and no event is sent.
        /// </summary>
        public void CloseSession()
        {
            Execute(() =>
            {
                // Runs while _camera is still valid so StopLiveView can clear the PC output bit;
                // it also clears the flag that keeps LiveViewLoop fetching.
                StopLiveView();
                if (_camera != IntPtr.Zero)
                {
                    // Handlers are removed before EdsCloseSession and EdsRelease, while the handle
                    // is still valid.
                    EDSDK.EdsSetObjectEventHandler(_camera, EDSDK.kEdsObjectEvent_All, null, IntPtr.Zero);
                    EDSDK.EdsSetPropertyEventHandler(_camera, EDSDK.kEdsPropertyEvent_All, null, IntPtr.Zero);
                    EDSDK.EdsSetCameraStateEventHandler(_camera, EDSDK.kEdsStateEvent_All, null, IntPtr.Zero);

                    EDSDK.EdsCloseSession(_camera);
                    EDSDK.EdsRelease(_camera);
                    _camera = IntPtr.Zero;
                }

                // The flag guard makes the disconnect event fire once even if CloseSession runs
                // repeatedly.
                if (_isConnected)
                {
                    _isConnected = false;
                    SendEvent("camera_disconnected", null);
                }
            });
        }

        /// <summary>
        /// Does nothing unless connected, a handle exists and live view is not already running.
        /// Otherwise it turns on EVF mode if it is off, adds the PC to the output devices and
        /// starts the polling thread.
        /// </summary>
        public void StartLiveView()
        {
            Execute(() =>
            {
                if (!_isConnected || _camera == IntPtr.Zero || _isLiveViewRunning) return;

                // 1. Check the live view mode. Turn it on if it is off.
                uint evfMode = 0;
                EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_Evf_Mode, 0, out evfMode);
                // Mode is only written when it reads 0; any nonzero value is left as it is.
                if (evfMode == 0)
                {
                    EDSDK.EdsSetPropertyData(_camera, EDSDK.kEdsPropID_Evf_Mode, 0, 4, 1u); // 1 = ON
                }

                // 2. Add the PC to the live view output devices
                uint outDev = 0;
                EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_Evf_OutputDevice, 0, out outDev);
                // OR keeps the existing output bits: a value of 1 becomes 3, and a value that
                // already has bit 1 set stays the same.
                outDev |= 2; // Set bit 1 -> PC output
                EDSDK.EdsSetPropertyData(_camera, EDSDK.kEdsPropID_Evf_OutputDevice, 0, 4, outDev);

                // Set before the thread starts, because LiveViewLoop exits at once while this flag
                // is false.
                _isLiveViewRunning = true;
                _liveViewThread = new Thread(LiveViewLoop);
                _liveViewThread.IsBackground = true;
                _liveViewThread.Start();
            });
        }

        /// <summary>
        /// Clears the running flag, then removes the PC bit from the output devices. The loop
        /// thread is not joined; it finishes its current pass, sees the flag and disposes the
        /// shared memory itself.
        /// </summary>
        public void StopLiveView()
        {
            Execute(() =>
            {
                if (!_isLiveViewRunning) return;
                _isLiveViewRunning = false;

                if (_camera != IntPtr.Zero)
                {
                    uint outDev = 0;
                    EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_Evf_OutputDevice, 0, out outDev);
                    // Masks out only bit 1: 3 becomes 1, and 1 stays 1.
                    outDev &= ~(uint)2; // Turn off bit 1
                    EDSDK.EdsSetPropertyData(_camera, EDSDK.kEdsPropID_Evf_OutputDevice, 0, 4, outDev);
                }

                // Drops the reference only; the thread keeps running until its loop check fails.
                _liveViewThread = null;
            });
        }

        /// <summary>
        /// Runs on its own thread until live view stops or the camera disconnects. Each pass
        /// downloads one frame on the camera thread, then writes it and notifies listeners here, so
        /// the camera thread is not held during the write or the sleep.
        /// </summary>
        private void LiveViewLoop()
        {
            // Created on this thread and torn down at the end of this method, so the buffer exists
            // only while the loop runs.
            InitializeSharedMemory();

            // Counts only frames that arrived, starting again at 1 for each new run; the same
            // number goes into shared memory and into liveview_updated.
            int frameCount = 0;
            while (_isLiveViewRunning && _isConnected)
            {
                byte[] jpegData = null;

                // The bytes are copied inside the delegate because the stream is released before
                // Execute returns; only jpegData is carried out.
                Execute(() =>
                {
                    if (!_isConnected || _camera == IntPtr.Zero) return;

                    IntPtr stream = IntPtr.Zero;
                    IntPtr evfImage = IntPtr.Zero;

                    // Create memory stream on PC
                    uint err = EDSDK.EdsCreateMemoryStream(0, out stream);
                    // Each step runs only if the previous one returned OK, so err keeps the first
                    // failure and the later steps are skipped.
                    if (err == EDSDK.EDS_ERR_OK)
                    {
                        // Create Evf image reference
                        err = EDSDK.EdsCreateEvfImageRef(stream, out evfImage);
                    }
                    if (err == EDSDK.EDS_ERR_OK)
                    {
                        // Download preview JPEG frame
                        err = EDSDK.EdsDownloadEvfImage(_camera, evfImage);
                    }
                    if (err == EDSDK.EDS_ERR_OK)
                    {
                        IntPtr dataPtr;
                        EDSDK.EdsGetPointer(stream, out dataPtr);
                        ulong length;
                        EDSDK.EdsGetLength(stream, out length);

                        // An empty stream or a null pointer leaves jpegData null, which counts as
                        // a missed frame.
                        if (length > 0 && dataPtr != IntPtr.Zero)
                        {
                            jpegData = new byte[length];
                            // Length is cast to int for Marshal.Copy; each frame is copied whole
                            // into a fresh array.
                            Marshal.Copy(dataPtr, jpegData, 0, (int)length);
                        }
                    }

                    // Both handles start as zero and only become non-zero once created, so these
                    // checks release exactly what the chain managed to create.
                    if (stream != IntPtr.Zero) EDSDK.EdsRelease(stream);
                    if (evfImage != IntPtr.Zero) EDSDK.EdsRelease(evfImage);
                });

                if (jpegData != null)
                {
                    frameCount++;
                    WriteFrameToSharedMemory(jpegData, frameCount);

                    // Notify listeners
                    SendEvent("liveview_updated", new { frame = frameCount });
                    // Sleeping 33 ms after a frame caps the loop at about 30 frames per second,
                    // fewer the longer each download takes.
                    Thread.Sleep(33); // ~30 FPS
                }
                else
                {
                    // Longer pause after a miss, whether from an SDK error or empty data, before
                    // trying again.
                    Thread.Sleep(50);
                }
            }

            // Runs once after the loop exits, whatever ended it.
            DisposeSharedMemory();
        }

        /// <summary>
        /// Creates a fixed-name file in the temp folder, sizes it to 5 MiB (5,242,880 bytes) and
        /// maps a writable view over all of it. FileMode.Create truncates any leftover file, and
        /// FileShare.ReadWrite lets another process open it while this one writes.
        /// </summary>
        private void InitializeSharedMemory()
        {
            try
            {
                _sharedMemoryFilePath = Path.Combine(Path.GetTempPath(), "funcam_liveview.bin");
                _sharedMemoryFileStream = new FileStream(_sharedMemoryFilePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                _sharedMemoryFileStream.SetLength(5 * 1024 * 1024);
                // The final false means disposing the mapping also closes the stream; disposing
                // the stream again afterwards does nothing.
                _mmf = MemoryMappedFile.CreateFromFile(_sharedMemoryFileStream, null, 5 * 1024 * 1024, MemoryMappedFileAccess.ReadWrite, HandleInheritability.None, false);
                _accessor = _mmf.CreateViewAccessor(0, 5 * 1024 * 1024, MemoryMappedFileAccess.Write);
            }
            catch (Exception ex)
            {
                // On failure an error event is sent and the loop keeps running;
                // WriteFrameToSharedMemory drops frames while _accessor is null.
                SendEvent("error", new { message = "Shared memory init failed: " + ex.Message });
            }
        }

        /// <summary>
        /// Writes one frame as an 8-byte header followed by the JPEG bytes, rewriting the buffer in
        /// place each time. The length and frame ID are written before the data, and bytes left
        /// over from a longer earlier frame are not cleared.
        /// </summary>
        private void WriteFrameToSharedMemory(byte[] jpegData, int frameId)
        {
            try
            {
                // Null when shared-memory setup failed before the view was created; the frame is
                // dropped.
                if (_accessor == null) return;

                // Layout in shared memory:
                // 0-3:  JPEG data length (int32)
                // 4-7:  Frame ID / iteration counter (int32)
                // 8+:   JPEG raw buffer
                _accessor.Write(0, jpegData.Length); // Length
                _accessor.Write(4, frameId); // Frame ID
                // Room for data is 5,242,880 - 8 = 5,242,872 bytes; a larger frame makes
                // WriteArray throw, which is reported as an error event below.
                _accessor.WriteArray(8, jpegData, 0, jpegData.Length);
            }
            catch (Exception ex)
            {
                SendEvent("error", new { message = "Shared memory write failed: " + ex.Message });
            }
        }

        /// <summary>
        /// Disposes the view, the mapping and the file stream in that order, then deletes the file,
        /// swallowing any exception so the loop's exit always completes. The fields keep their
        /// disposed objects until the next InitializeSharedMemory reassigns them.
        /// </summary>
        private void DisposeSharedMemory()
        {
            try
            {
                _accessor?.Dispose();
                _mmf?.Dispose();
                _sharedMemoryFileStream?.Dispose();
                // File.Exists returns false for a null path, so deletion is skipped when setup
                // never set it.
                if (File.Exists(_sharedMemoryFilePath))
                    File.Delete(_sharedMemoryFilePath);
            }
            catch { }
        }

        /// <summary>
        /// Sets the capture folder, creating it first if missing; if CreateDirectory throws, the
        /// exception propagates and the previous folder stays. Runs on the caller's thread, not
        /// through Execute.
        /// </summary>
        public void SetOutputFolder(string folder)
        {
            if (Directory.Exists(folder))
            {
                _outputFolder = folder;
            }
            else
            {
                Directory.CreateDirectory(folder);
                _outputFolder = folder;
            }
        }

        /// <summary>
        /// Fires the shutter and waits up to 10 seconds for DownloadDirectoryItem to save the
        /// resulting file, returning its full path. Throws if not connected, if the press command
        /// fails, or on timeout; a download error is rethrown from the awaited task.
        /// </summary>
        public async Task<string> CapturePhotoAsync()
        {
            if (!_isConnected || _camera == IntPtr.Zero)
                throw new Exception("Camera is not connected.");

            // A new completion source for each call; DownloadDirectoryItem completes whichever one
            // is in the field when the transfer arrives.
            _captureTcs = new TaskCompletionSource<string>();

            uint err = Execute(() =>
            {
                // Press the shutter button completely
                return EDSDK.EdsSendCommand(_camera, EDSDK.kEdsCameraCommand_PressShutterButton, (int)EDSDK.EdsShutterButton.CameraCommand_ShutterButton_Completely);
            });

            if (err != EDSDK.EDS_ERR_OK)
            {
                // Cleared so a later transfer finds no pending capture.
                _captureTcs = null;
                throw new Exception($"Shutter trigger failed with error code: 0x{err:X}");
            }

            // Release shutter immediately
            Execute(() =>
            {
                // The result of the release command is not checked.
                return EDSDK.EdsSendCommand(_camera, EDSDK.kEdsCameraCommand_PressShutterButton, (int)EDSDK.EdsShutterButton.CameraCommand_ShutterButton_OFF);
            });

            // Wait max 10 seconds for the camera to finish focusing and transferring the JPEG
            var timeoutTask = Task.Delay(10000);
            // WhenAny returns whichever task finishes first; the delay task is not cancelled when
            // the capture wins.
            var completedTask = await Task.WhenAny(_captureTcs.Task, timeoutTask);
            
            if (completedTask == _captureTcs.Task)
            {
                // Awaiting the finished task returns the path or rethrows the download exception.
                return await _captureTcs.Task;
            }
            else
            {
                // Cleared so a transfer that arrives after the timeout still saves its file but
                // completes nothing.
                _captureTcs = null;
                throw new TimeoutException("Shutter triggered but photo transfer timed out (focus error or busy).");
            }
        }

        /// <summary>
        /// SDK object callback. Only transfer requests are acted on: ownership of inRef passes to
        /// DownloadDirectoryItem, which releases it, while every other event's reference is
        /// released here. Task.Run lets the callback return at once, and the download is marshalled
        /// back to the camera thread by Execute. Always returns OK.
        /// </summary>
        private uint HandleObjectEvent(uint inEvent, IntPtr inRef, IntPtr inContext)
        {
            if (inEvent == EDSDK.kEdsObjectEvent_DirItemRequestTransfer)
            {
                // Download the transferred image in the background
                Task.Run(() => DownloadDirectoryItem(inRef));
            }
            else
            {
                // Release resource if it is not handled there
                if (inRef != IntPtr.Zero) EDSDK.EdsRelease(inRef);
            }
            return EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// Downloads one directory item into the output folder under a timestamped name and
        /// completes the pending capture, if any. Each SDK step throws on failure, so the catch
        /// reports it both to the capture task and as an error event; the finally releases the
        /// stream and the item on every path.
        /// </summary>
        private void DownloadDirectoryItem(IntPtr inRef)
        {
            Execute(() =>
            {
                uint err = 0;
                IntPtr stream = IntPtr.Zero;
                string fullFilePath = "";

                try
                {
                    EDSDK.EdsDirectoryItemInfo itemInfo;
                    err = EDSDK.EdsGetDirectoryItemInfo(inRef, out itemInfo);
                    if (err != EDSDK.EDS_ERR_OK) throw new Exception($"GetItemInfo failed: 0x{err:X}");

                    // The name is capture_ plus local time formatted yyyyMMdd_HHmmss_fff plus the
                    // extension.
                    string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
                    // The camera's own extension is kept; a file name without one falls back to
                    // .jpg.
                    string extension = Path.GetExtension(itemInfo.szFileName);
                    if (string.IsNullOrEmpty(extension)) extension = ".jpg";

                    fullFilePath = Path.Combine(_outputFolder, $"capture_{timestamp}{extension}");

                    err = EDSDK.EdsCreateFileStream(fullFilePath, EDSDK.EdsFileCreateDisposition.CreateAlways, EDSDK.EdsAccess.ReadWrite, out stream);
                    if (err != EDSDK.EDS_ERR_OK) throw new Exception($"CreateFileStream failed: 0x{err:X}");

                    err = EDSDK.EdsDownload(inRef, itemInfo.Size, stream);
                    if (err != EDSDK.EDS_ERR_OK) throw new Exception($"Download failed: 0x{err:X}");

                    // Marks the transfer finished on the camera side once the bytes are written;
                    // skipped if the download threw.
                    err = EDSDK.EdsDownloadComplete(inRef);
                    if (err != EDSDK.EDS_ERR_OK) throw new Exception($"DownloadComplete failed: 0x{err:X}");

                    // TrySetResult does nothing if the task has already completed, and ?. skips it
                    // when no capture is pending, as for shots not started by CapturePhotoAsync.
                    _captureTcs?.TrySetResult(fullFilePath);
                }
                catch (Exception ex)
                {
                    _captureTcs?.TrySetException(ex);
                    SendEvent("error", new { message = "Download failed: " + ex.Message });
                }
                finally
                {
                    // Both are released whether the download succeeded or threw.
                    if (stream != IntPtr.Zero) EDSDK.EdsRelease(stream);
                    if (inRef != IntPtr.Zero) EDSDK.EdsRelease(inRef);
                }
            });
        }

        /// <summary>
        /// Forwards changed-property notifications to SendSettingsUpdate and ignores other property
        /// events. Always returns OK.
        /// </summary>
        private uint HandlePropertyEvent(uint inEvent, uint inPropertyID, uint inParam, IntPtr inContext)
        {
            if (inEvent == EDSDK.kEdsPropertyEvent_PropertyChanged)
            {
                SendSettingsUpdate(inPropertyID);
            }
            return EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// On shutdown, marks the manager disconnected and stopped, sends camera_disconnected, then
        /// closes the session. Because both flags are cleared first, CloseSession skips its
        /// StopLiveView work and its own disconnect event, so the event is sent once.
        /// </summary>
        private uint HandleStateEvent(uint inEvent, uint inParameter, IntPtr inContext)
        {
            if (inEvent == EDSDK.kEdsStateEvent_Shutdown)
            {
                Execute(() =>
                {
                    _isConnected = false;
                    // Also ends LiveViewLoop at its next check.
                    _isLiveViewRunning = false;
                    SendEvent("camera_disconnected", null);
                    CloseSession();
                });
            }
            return EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// Reads the current value of propertyId and, for the IDs it knows, sends setting_changed
        /// with the same name and display string that GetSettings produces. An unlisted ID or a
        /// failed read sends nothing.
        /// </summary>
        private void SendSettingsUpdate(uint propertyId)
        {
            Execute(() =>
            {
                uint val = 0;
                uint err = EDSDK.EdsGetPropertyData(_camera, propertyId, 0, out val);
                if (err == EDSDK.EDS_ERR_OK)
                {
                    string targetName = null;
                    string strValue = "";

                    if (propertyId == EDSDK.kEdsPropID_ISOSpeed) { targetName = "iso"; strValue = MapIsoToString(val); }
                    else if (propertyId == EDSDK.kEdsPropID_Av) { targetName = "aperture"; strValue = MapAvToString(val); }
                    else if (propertyId == EDSDK.kEdsPropID_Tv) { targetName = "shutter"; strValue = MapTvToString(val); }
                    else if (propertyId == EDSDK.kEdsPropID_WhiteBalance) { targetName = "wb"; strValue = MapWbToString(val); }
                    else if (propertyId == EDSDK.kEdsPropID_AEModeSelect) { targetName = "ae_mode"; strValue = MapAeModeToString(val); }
                    else if (propertyId == EDSDK.kEdsPropID_DriveMode) { targetName = "drive_mode"; strValue = MapDriveModeToString(val); }
                    else if (propertyId == EDSDK.kEdsPropID_MeteringMode) { targetName = "metering_mode"; strValue = MapMeteringModeToString(val); }
                    else if (propertyId == EDSDK.kEdsPropID_AFMode) { targetName = "af_mode"; strValue = MapAfModeToString(val); }
                    else if (propertyId == EDSDK.kEdsPropID_ExposureCompensation) { targetName = "exposure_comp"; strValue = MapExposureCompToString(val); }
                    else if (propertyId == EDSDK.kEdsPropID_ImageQuality) { targetName = "image_quality"; strValue = MapImageQualityToString(val); }
                    else if (propertyId == EDSDK.kEdsPropID_PictureStyle) { targetName = "picture_style"; strValue = MapPictureStyleToString(val); }
                    else if (propertyId == PropIdAspect) { targetName = "aspect"; strValue = MapAspectToString(val); }
                    else if (propertyId == EDSDK.kEdsPropID_BatteryLevel)
                    {
                        targetName = "battery_level";
                        // 0xFFFFFFFF is reported as "AC Adapter"; any other value is a percentage,
                        // so 75 becomes "75%".
                        strValue = val == 0xFFFFFFFF ? "AC Adapter" : $"{val}%";
                    }
                    else if (propertyId == EDSDK.kEdsPropID_AvailableShots)
                    {
                        targetName = "available_shots";
                        strValue = val.ToString();
                    }
                    else if (propertyId == PropIdTempStatus)
                    {
                        targetName = "temp_status";
                        // 0 is Normal, 1 is Warning, and every other value is Critical.
                        strValue = val == 1 ? "Warning" : (val == 0 ? "Normal" : "Critical");
                    }

                    if (targetName != null)
                    {
                        SendEvent("setting_changed", new { name = targetName, value = strValue });
                    }
                }
            });
        }

        /// <summary>
        /// Snapshot of all supported settings as display strings. Each property is read on its own:
        /// a failed read omits that key, and when not connected the result is empty.
        /// </summary>
        public Dictionary<string, string> GetSettings()
        {
            return Execute(() =>
            {
                var dict = new Dictionary<string, string>();
                if (!_isConnected || _camera == IntPtr.Zero) return dict;

                // Reused for every read; each successful read overwrites it before it is mapped.
                uint val = 0;
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_ISOSpeed, 0, out val) == EDSDK.EDS_ERR_OK) dict["iso"] = MapIsoToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_Av, 0, out val) == EDSDK.EDS_ERR_OK) dict["aperture"] = MapAvToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_Tv, 0, out val) == EDSDK.EDS_ERR_OK) dict["shutter"] = MapTvToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_WhiteBalance, 0, out val) == EDSDK.EDS_ERR_OK) dict["wb"] = MapWbToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_AEModeSelect, 0, out val) == EDSDK.EDS_ERR_OK) dict["ae_mode"] = MapAeModeToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_DriveMode, 0, out val) == EDSDK.EDS_ERR_OK) dict["drive_mode"] = MapDriveModeToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_MeteringMode, 0, out val) == EDSDK.EDS_ERR_OK) dict["metering_mode"] = MapMeteringModeToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_AFMode, 0, out val) == EDSDK.EDS_ERR_OK) dict["af_mode"] = MapAfModeToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_ExposureCompensation, 0, out val) == EDSDK.EDS_ERR_OK) dict["exposure_comp"] = MapExposureCompToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_ImageQuality, 0, out val) == EDSDK.EDS_ERR_OK) dict["image_quality"] = MapImageQualityToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_PictureStyle, 0, out val) == EDSDK.EDS_ERR_OK) dict["picture_style"] = MapPictureStyleToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, PropIdAspect, 0, out val) == EDSDK.EDS_ERR_OK) dict["aspect"] = MapAspectToString(val);
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_BatteryLevel, 0, out val) == EDSDK.EDS_ERR_OK)
                    dict["battery_level"] = val == 0xFFFFFFFF ? "AC Adapter" : $"{val}%";
                if (EDSDK.EdsGetPropertyData(_camera, EDSDK.kEdsPropID_AvailableShots, 0, out val) == EDSDK.EDS_ERR_OK)
                    dict["available_shots"] = val.ToString();
                if (EDSDK.EdsGetPropertyData(_camera, PropIdTempStatus, 0, out val) == EDSDK.EDS_ERR_OK)
                    dict["temp_status"] = val == 1 ? "Warning" : (val == 0 ? "Normal" : "Critical");

                return dict;
            });
        }

        /// <summary>
        /// Each table maps a raw SDK value to a display string. GetSettings and SendSettingsUpdate
        /// look up by key, while SetSetting searches by value, so a string listed under two keys
        /// resolves to whichever entry the enumeration meets first.
        /// </summary>
        private static readonly Dictionary<uint, string> IsoMap = new Dictionary<uint, string> {
            { 0, "Auto" }, { 40, "6" }, { 48, "12" }, { 56, "25" }, { 64, "50" }, { 72, "100" }, { 75, "125" }, { 77, "160" },
            { 80, "200" }, { 83, "250" }, { 85, "320" }, { 88, "400" }, { 91, "500" }, { 93, "640" }, { 96, "800" }, { 99, "1000" },
            { 101, "1250" }, { 104, "1600" }, { 107, "2000" }, { 109, "2500" }, { 112, "3200" }, { 115, "4000" }, { 117, "5000" },
            { 120, "6400" }, { 123, "8000" }, { 125, "10000" }, { 128, "12800" }, { 131, "16000" }, { 133, "20000" }, { 136, "25600" },
            { 139, "32000" }, { 141, "40000" }, { 144, "51200" }, { 147, "64000" }, { 149, "80000" }, { 152, "102400" },
            { 160, "204800" }, { 168, "409600" }, { 176, "819200" }, { 0xFFFFFFFF, "unknown" }
        };

        /// <summary>
        /// Some strings appear under two keys, such as "1.2" for 12 and 13 and "Auto" for 0 and
        /// 255; SetSetting writes only one of them.
        /// </summary>
        private static readonly Dictionary<uint, string> AvMap = new Dictionary<uint, string> {
            { 0, "Auto" }, { 8, "1.0" }, { 11, "1.1" }, { 12, "1.2" }, { 13, "1.2" }, { 16, "1.4" }, { 19, "1.6" }, { 20, "1.8" }, { 21, "1.8" }, { 24, "2.0" },
            { 27, "2.2" }, { 28, "2.5" }, { 29, "2.5" }, { 32, "2.8" }, { 35, "3.2" }, { 128, "3.3" }, { 133, "3.4" }, { 36, "3.5" }, { 37, "3.5" }, { 40, "4.0" },
            { 43, "4.5" }, { 44, "4.5" }, { 45, "5.0" }, { 48, "5.6" }, { 51, "6.3" }, { 52, "6.7" }, { 53, "7.1" }, { 56, "8.0" }, { 59, "9.0" }, { 60, "9.5" }, { 61, "10" },
            { 64, "11" }, { 67, "13" }, { 68, "13" }, { 69, "14" }, { 72, "16" }, { 75, "18" }, { 76, "19" }, { 77, "20" }, { 80, "22" }, { 83, "25" }, { 84, "27" },
            { 85, "29" }, { 88, "32" }, { 91, "36" }, { 92, "38" }, { 93, "40" }, { 96, "45" }, { 99, "51" }, { 100, "54" }, { 101, "57" }, { 104, "64" }, { 107, "72" },
            { 108, "76" }, { 109, "80" }, { 112, "91" }, { 255, "Auto" }, { 0xFFFFFFFF, "unknown" }
        };

        /// <summary>
        /// Same duplicate pattern as the aperture table, for example "20" under both 20 and 21.
        /// </summary>
        private static readonly Dictionary<uint, string> TvMap = new Dictionary<uint, string> {
            { 4, "Auto" }, { 12, "Bulb" }, { 16, "30" }, { 19, "25" }, { 20, "20" }, { 21, "20" }, { 24, "15" }, { 27, "13" }, { 28, "10" }, { 29, "10" }, { 32, "8" }, { 35, "6" },
            { 36, "6" }, { 37, "5" }, { 40, "4" }, { 43, "3.2" }, { 44, "3" }, { 45, "2.5" }, { 48, "2" }, { 51, "1.6" }, { 52, "1.5" }, { 53, "1.3" }, { 56, "1" }, { 59, "0.8" },
            { 60, "0.7" }, { 61, "0.6" }, { 64, "0.5" }, { 67, "0.4" }, { 68, "0.3" }, { 69, "0.3" }, { 72, "1/4" }, { 75, "1/5" }, { 76, "1/6" }, { 77, "1/6" }, { 80, "1/8" }, { 83, "1/10" },
            { 84, "1/10" }, { 85, "1/13" }, { 88, "1/15" }, { 91, "1/20" }, { 92, "1/20" }, { 93, "1/25" }, { 96, "1/30" }, { 99, "1/40" }, { 100, "1/45" }, { 101, "1/50" },
            { 104, "1/60" }, { 107, "1/80" }, { 108, "1/90" }, { 109, "1/100" }, { 112, "1/125" }, { 115, "1/160" }, { 116, "1/180" }, { 117, "1/200" }, { 120, "1/250" }, { 123, "1/320" },
            { 124, "1/350" }, { 125, "1/400" }, { 128, "1/500" }, { 131, "1/640" }, { 132, "1/750" }, { 133, "1/800" }, { 136, "1/1000" }, { 139, "1/1250" }, { 140, "1/1500" }, { 141, "1/1600" },
            { 144, "1/2000" }, { 147, "1/2500" }, { 148, "1/3000" }, { 149, "1/3200" }, { 152, "1/4000" }, { 155, "1/5000" }, { 156, "1/6000" }, { 157, "1/6400" }, { 160, "1/8000" }, { 163, "1/10000" },
            { 164, "1/12000" }, { 165, "1/12800" }, { 168, "1/16000" }, { 171, "1/20000" }, { 172, "1/24000" }, { 173, "1/25600" }, { 176, "1/32000" }, { 179, "1/40000" }, { 180, "1/48000" },
            { 181, "1/51200" }, { 184, "1/64000" }, { 0xFFFFFFFF, "unknown" }
        };

        /// <summary>
        /// No "unknown" entry here; an unlisted value such as 7 comes back as "0x7".
        /// </summary>
        private static readonly Dictionary<uint, string> WbMap = new Dictionary<uint, string> {
            { 0, "Auto" }, { 1, "Daylight" }, { 2, "Cloudy" }, { 3, "Tungsten" }, { 4, "Fluorescent" }, { 5, "Flash" }, { 6, "Custom" }, { 8, "Shade" }, { 9, "ColorTemp" }
        };

        private static readonly Dictionary<uint, string> AeModeMap = new Dictionary<uint, string> {
            { 0, "P" }, { 1, "Tv" }, { 2, "Av" }, { 3, "M" }, { 55, "Fv" }, { 4, "Bulb" }, { 5, "A-DEP" }, { 6, "DEP" }, { 7, "C1" }, { 8, "Lock" },
            { 9, "GreenMode" }, { 10, "Night Portrait" }, { 11, "Sports" }, { 12, "Portrait" }, { 13, "Landscape" }, { 14, "Close-up" }, { 15, "No Strobo" }, { 16, "C2" }, { 17, "C3" },
            { 19, "Creative Auto" }, { 20, "Movies" }, { 21, "Photo In Movie" }, { 22, "Scene Intelligent Auto" }, { 23, "Handheld Night Scene" }, { 24, "HDR Backlight Control" }, { 25, "SCN" },
            { 26, "Kids" }, { 27, "Food" }, { 28, "Candlelight" }, { 29, "Creative filters" }, { 30, "Grainy B/W" }, { 31, "Soft focus" }, { 32, "Toy camera effect" }, { 33, "Fish-eye effect" },
            { 34, "Water painting effect" }, { 35, "Miniature effect" }, { 36, "HDR art standard" }, { 37, "HDR art vivid" }, { 38, "HDR art bold" }, { 39, "HDR art embossed" }, { 40, "Dream" },
            { 41, "Old Movies" }, { 42, "Memory" }, { 43, "Dramatic B&W" }, { 44, "Miniature effect movie" }, { 45, "Panning" }, { 46, "Group Photo" }, { 49, "HDR Movie" }, { 50, "Self Portrait" },
            { 51, "Plus Movie Auto" }, { 52, "Smooth skin" }, { 53, "Panorama" }, { 54, "Silent Mode" }, { 56, "Art bold effect" }, { 57, "Fireworks" }, { 58, "Star portrait" }, { 59, "Star nightscape" },
            { 60, "Star trails" }, { 61, "Star time-lapse movie" }, { 62, "Background blur" }, { 0xFFFFFFFF, "unknown" }
        };

        private static readonly Dictionary<uint, string> DriveModeMap = new Dictionary<uint, string> {
            { 0, "Single shooting" }, { 1, "Medium speed continuous" }, { 4, "High speed continuous" }, { 5, "Low speed continuous" }, { 6, "Single Silent(Soft) shooting" },
            { 7, "Self-timer:Continuous" }, { 16, "Self-timer:10 sec" }, { 17, "Self-timer:2 sec" }, { 18, "High speed continuous +" }, { 19, "Silent single shooting" }, { 20, "Silent(Soft) contin shooting" },
            { 21, "Silent HS continuous" }, { 22, "Silent(Soft) LS continuous" }
        };

        private static readonly Dictionary<uint, string> MeteringModeMap = new Dictionary<uint, string> {
            { 1, "Spot metering" }, { 3, "Evaluative metering" }, { 4, "Partial metering" }, { 5, "Center-weighted average" }, { 0xFFFFFFFF, "unknown" }
        };

        private static readonly Dictionary<uint, string> AfModeMap = new Dictionary<uint, string> {
            { 0, "One-Shot AF" }, { 1, "AI Servo AF" }, { 2, "AI Focus AF" }, { 3, "Manual Focus" }, { 0xFFFFFFFF, "unknown" }
        };

        /// <summary>
        /// Negative steps mirror the positive ones from 256 down: +1/3 is 3 and -1/3 is 256 - 3 =
        /// 253.
        /// </summary>
        private static readonly Dictionary<uint, string> ExposureCompMap = new Dictionary<uint, string> {
            { 40, "+5" }, { 37, "+4 2/3" }, { 36, "+4 1/2" }, { 35, "+4 1/3" }, { 32, "+4" }, { 29, "+3 2/3" }, { 28, "+3 1/2" }, { 27, "+3 1/3" }, { 24, "+3" }, { 21, "+2 2/3" },
            { 20, "+2 1/2" }, { 19, "+2 1/3" }, { 16, "+2" }, { 13, "+1 2/3" }, { 12, "+1 1/2" }, { 11, "+1 1/3" }, { 8, "+1" }, { 5, "+2/3" }, { 4, "+1/2" }, { 3, "+1/3" }, { 0, "0" }, { 253, "-1/3" },
            { 252, "-1/2" }, { 251, "-2/3" }, { 248, "-1" }, { 245, "-1 1/3" }, { 244, "-1 1/2" }, { 243, "-1 2/3" }, { 240, "-2" }, { 237, "-2 1/3" }, { 236, "-2 1/2" }, { 235, "-2 2/3" },
            { 232, "-3" }, { 229, "-3 1/3" }, { 228, "-3 1/2" }, { 227, "-3 2/3" }, { 224, "-4" }, { 221, "-4 1/3" }, { 220, "-4 1/2" }, { 219, "-4 2/3" }, { 216, "-5" }, { 0xFFFFFFFF, "unknown" }
        };

        /// <summary>
        /// Keys are whole 32-bit quality codes; only exact matches resolve, and anything else is
        /// shown in hex.
        /// </summary>
        private static readonly Dictionary<uint, string> ImageQualityMap = new Dictionary<uint, string> {
            { 1113871, "Large Jpeg" }, { 17891087, "Middle Jpeg" }, { 84999951, "Middle1 Jpeg" }, { 85196559, "Middle1 Fine Jpeg" }, { 85131023, "Middle1 Normal Jpeg" },
            { 101777167, "Middle2 Jpeg" }, { 101973775, "Middle2 Fine Jpeg" }, { 101908239, "Middle2 Normal Jpeg" }, { 34668303, "Small Jpeg" }, { 235994895, "Small1 Jpeg" },
            { 252772111, "Small2 Jpeg" }, { 1310479, "Large Fine Jpeg" }, { 1244943, "Large Normal Jpeg" }, { 18087695, "Middle Fine Jpeg" }, { 18022159, "Middle Normal Jpeg" },
            { 34864911, "Small Fine Jpeg" }, { 34799375, "Small Normal Jpeg" }, { 236191503, "Small1 Fine Jpeg" }, { 236125967, "Small1 Normal Jpeg" }, { 252968719, "Small2 Fine Jpeg" },
            { 269745935, "Small3 Fine Jpeg" }, { 6618895, "RAW" }, { 6553619, "RAW + Large Fine Jpeg" }, { 6553618, "RAW + Large Normal Jpeg" }, { 6553875, "RAW + Middle Fine Jpeg" },
            { 6553874, "RAW + Middle Normal Jpeg" }, { 6554131, "RAW + Small Fine Jpeg" }, { 6554130, "RAW + Small Normal Jpeg" }, { 6557203, "RAW + Small1 Fine Jpeg" },
            { 6557202, "RAW + Small1 Normal Jpeg" }, { 6557459, "RAW + Small2 Jpeg" }, { 6557715, "RAW + Small3 Jpeg" }, { 6553616, "RAW + Large Jpeg" }, { 6553872, "RAW + Middle Jpeg" },
            { 6554896, "RAW + Middle1 Jpeg" }, { 6554899, "RAW + Middle1 Fine Jpeg" }, { 6554898, "RAW + Middle1 Normal Jpeg" }, { 6555152, "RAW + Middle2 Jpeg" },
            { 6555155, "RAW + Middle2 Fine Jpeg" }, { 6555154, "RAW + Middle2 Normal Jpeg" }, { 6554128, "RAW + Small Jpeg" }, { 6557200, "RAW + Small1 Jpeg" }, { 6557456, "RAW + Small2 Jpeg" },
            { 23396111, "MRAW" }, { 23330835, "MRAW + Large Fine Jpeg" }, { 23330834, "MRAW + Large Normal Jpeg" }, { 23331091, "MRAW + Middle Fine Jpeg" }, { 23331090, "MRAW + Middle Normal Jpeg" },
            { 23331347, "MRAW + Small Fine Jpeg" }, { 23331346, "MRAW + Small Normal Jpeg" }, { 23334419, "MRAW + Small1 Fine Jpeg" }, { 23334418, "MRAW + Small1 Normal Jpeg" },
            { 23334675, "MRAW + Small2 Jpeg" }, { 23334931, "MRAW + Small3 Jpeg" }, { 23330832, "MRAW + Large Jpeg" }, { 23332112, "MRAW + Middle1 Jpeg" }, { 23332115, "MRAW + Middle1 Fine Jpeg" },
            { 23332114, "MRAW + Middle1 Normal Jpeg" }, { 23332368, "MRAW + Middle2 Jpeg" }, { 23332371, "MRAW + Middle2 Fine Jpeg" }, { 23332370, "MRAW + Middle2 Normal Jpeg" }, { 23331344, "MRAW + Small Jpeg" },
            { 40173327, "SRAW" }, { 40108051, "SRAW + Large Fine Jpeg" }, { 40108050, "SRAW + Large Normal Jpeg" }, { 40108307, "SRAW + Middle Fine Jpeg" }, { 40108306, "SRAW + Middle Normal Jpeg" },
            { 40108563, "SRAW + Small Fine Jpeg" }, { 40108562, "SRAW + Small Normal Jpeg" }, { 40111635, "SRAW + Small1 Fine Jpeg" }, { 40111634, "SRAW + Small1 Normal Jpeg" },
            { 40111891, "SRAW + Small2 Jpeg" }, { 40112147, "SRAW + Small3 Jpeg" }, { 40108048, "SRAW + Large Jpeg" }, { 40109328, "SRAW + Middle1 Jpeg" }, { 40109331, "SRAW + Middle1 Fine Jpeg" },
            { 40109330, "SRAW + Middle1 Normal Jpeg" }, { 40109584, "SRAW + Middle2 Jpeg" }, { 40109587, "SRAW + Middle2 Fine Jpeg" }, { 40109586, "SRAW + Middle2 Normal Jpeg" }, { 40108560, "SRAW + Small Jpeg" },
            { 6553359, "CRAW" }, { 6488080, "CRAW + Large Jpeg" }, { 6488083, "CRAW + Large Fine Jpeg" }, { 6488082, "CRAW + Large Normal Jpeg" }
        };

        private static readonly Dictionary<uint, string> PictureStyleMap = new Dictionary<uint, string> {
            { 0x81, "Standard" }, { 0x82, "Portrait" }, { 0x83, "Landscape" }, { 0x84, "Neutral" }, { 0x85, "Faithful" }, { 0x86, "Monochrome" }, { 0x87, "Auto" }, { 0x88, "FineDetail" },
            { 0x21, "User Def. 1" }, { 0x22, "User Def. 2" }, { 0x23, "User Def. 3" }, { 0x41, "PC1" }, { 0x42, "PC2" }, { 0x43, "PC3" }
        };

        private static readonly Dictionary<uint, string> AspectMap = new Dictionary<uint, string> {
            { 0, "Full-frame" }, { 1, "1:1" }, { 2, "4:3" }, { 7, "16:9" }, { 13, "1.6x Crop" }
        };

        /// <summary>
        /// Each lookup falls back to uppercase hex of the raw value, so 42 missing from a table
        /// gives "0x2A"; SetSetting cannot map such strings back.
        /// </summary>
        private string MapIsoToString(uint val) => IsoMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";
        private string MapAvToString(uint val) => AvMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";
        private string MapTvToString(uint val) => TvMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";
        private string MapWbToString(uint val) => WbMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";
        private string MapAeModeToString(uint val) => AeModeMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";
        private string MapDriveModeToString(uint val) => DriveModeMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";
        private string MapMeteringModeToString(uint val) => MeteringModeMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";
        private string MapAfModeToString(uint val) => AfModeMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";
        private string MapExposureCompToString(uint val) => ExposureCompMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";
        private string MapImageQualityToString(uint val) => ImageQualityMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";
        private string MapPictureStyleToString(uint val) => PictureStyleMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";
        private string MapAspectToString(uint val) => AspectMap.TryGetValue(val, out string res) ? res : $"0x{val:X}";

        /// <summary>
        /// Wraps type and payload in an anonymous object and invokes OnEvent on the calling thread,
        /// which may be the camera thread or the live-view thread. Nothing happens without a
        /// subscriber.
        /// </summary>
        private void SendEvent(string type, object payload)
        {
            OnEvent?.Invoke(new { type, payload = payload });
        }

        /// <summary>
        /// Looks up strValue, ignoring case, in the table for propName, also matched
        /// case-insensitively, and writes the raw value. Returns false when not connected, for
        /// names with no table (battery_level, available_shots and temp_status are read-only here)
        /// or for values not in the table; true only when the camera accepts the write.
        /// </summary>
        public bool SetSetting(string propName, string strValue)
        {
            return Execute(() =>
            {
                if (!_isConnected || _camera == IntPtr.Zero) return false;

                uint propId = 0;
                uint targetVal = 0;
                bool match = false;

                switch (propName.ToLower())
                {
                    case "iso":
                        propId = EDSDK.kEdsPropID_ISOSpeed;
                        var isoEntry = IsoMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        // A miss gives the default KeyValuePair, whose Value is null; every case
                        // below detects a miss the same way.
                        if (isoEntry.Value != null) { targetVal = isoEntry.Key; match = true; }
                        break;
                    case "aperture":
                        propId = EDSDK.kEdsPropID_Av;
                        var avEntry = AvMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        if (avEntry.Value != null) { targetVal = avEntry.Key; match = true; }
                        break;
                    case "shutter":
                        propId = EDSDK.kEdsPropID_Tv;
                        var tvEntry = TvMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        if (tvEntry.Value != null) { targetVal = tvEntry.Key; match = true; }
                        break;
                    case "wb":
                        propId = EDSDK.kEdsPropID_WhiteBalance;
                        var wbEntry = WbMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        if (wbEntry.Value != null) { targetVal = wbEntry.Key; match = true; }
                        break;
                    case "ae_mode":
                        propId = EDSDK.kEdsPropID_AEModeSelect;
                        var aeEntry = AeModeMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        if (aeEntry.Value != null) { targetVal = aeEntry.Key; match = true; }
                        break;
                    case "drive_mode":
                        propId = EDSDK.kEdsPropID_DriveMode;
                        var driveEntry = DriveModeMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        if (driveEntry.Value != null) { targetVal = driveEntry.Key; match = true; }
                        break;
                    case "metering_mode":
                        propId = EDSDK.kEdsPropID_MeteringMode;
                        var meteringEntry = MeteringModeMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        if (meteringEntry.Value != null) { targetVal = meteringEntry.Key; match = true; }
                        break;
                    case "af_mode":
                        propId = EDSDK.kEdsPropID_AFMode;
                        var afEntry = AfModeMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        if (afEntry.Value != null) { targetVal = afEntry.Key; match = true; }
                        break;
                    case "exposure_comp":
                        propId = EDSDK.kEdsPropID_ExposureCompensation;
                        var expEntry = ExposureCompMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        if (expEntry.Value != null) { targetVal = expEntry.Key; match = true; }
                        break;
                    case "image_quality":
                        propId = EDSDK.kEdsPropID_ImageQuality;
                        var qualEntry = ImageQualityMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        if (qualEntry.Value != null) { targetVal = qualEntry.Key; match = true; }
                        break;
                    case "picture_style":
                        propId = EDSDK.kEdsPropID_PictureStyle;
                        var styleEntry = PictureStyleMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        if (styleEntry.Value != null) { targetVal = styleEntry.Key; match = true; }
                        break;
                    case "aspect":
                        propId = PropIdAspect;
                        var aspectEntry = AspectMap.FirstOrDefault(x => string.Equals(x.Value, strValue, StringComparison.OrdinalIgnoreCase));
                        if (aspectEntry.Value != null) { targetVal = aspectEntry.Key; match = true; }
                        break;
                }

                if (match)
                {
                    uint err = EDSDK.EdsSetPropertyData(_camera, propId, 0, 4, targetVal);
                    // For WB, also apply the value to the live view image
                    if (err == EDSDK.EDS_ERR_OK && propId == EDSDK.kEdsPropID_WhiteBalance)
                    {
                        // The result of this second write is ignored; the return value reflects
                        // only the main white-balance write.
                        EDSDK.EdsSetPropertyData(_camera, EDSDK.kEdsPropID_Evf_WhiteBalance, 0, 4, targetVal);
                    }
                    return err == EDSDK.EDS_ERR_OK;
                }

                return false;
            });
        }

        /// <summary>
        /// Drives the lens toward near in live view; level 2 or 3 selects that step, and any other
        /// level, including 0 or 4, uses step 1. Returns whether the SDK accepted the command.
        /// </summary>
        public bool FocusNear(int level)
        {
            uint driveVal = 0x00000001; // Near1
            if (level == 2) driveVal = 0x00000002; // Near2
            else if (level == 3) driveVal = 0x00000003; // Near3
            
            return Execute(() => EDSDK.EdsSendCommand(_camera, EDSDK.kEdsCameraCommand_DriveLensEvf, (int)driveVal) == EDSDK.EDS_ERR_OK);
        }

        public bool FocusFar(int level)
        {
            // Far codes are the near codes with 0x8000 added; the same fallback to step 1 applies
            // for other levels.
            uint driveVal = 0x00008001; // Far1
            if (level == 2) driveVal = 0x00008002; // Far2
            else if (level == 3) driveVal = 0x00008003; // Far3
            
            return Execute(() => EDSDK.EdsSendCommand(_camera, EDSDK.kEdsCameraCommand_DriveLensEvf, (int)driveVal) == EDSDK.EDS_ERR_OK);
        }

        /// <summary>
        /// Starts live-view AF and immediately sends the off command. Returns true when the start
        /// command succeeded; the off command's result is not checked.
        /// </summary>
        public bool Autofocus()
        {
            return Execute(() =>
            {
                // Run live view autofocus (1 = ON, 0 = OFF)
                uint errAf = EDSDK.EdsSendCommand(_camera, EDSDK.kEdsCameraCommand_DoEvfAf, 1);
                if (errAf == EDSDK.EDS_ERR_OK)
                {
                    EDSDK.EdsSendCommand(_camera, EDSDK.kEdsCameraCommand_DoEvfAf, 0);
                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// Shuts down the SDK on the camera thread; the thread and its message loop keep running,
        /// and Reconnect calls EdsInitializeSDK again after this.
        /// </summary>
        public void TerminateSDK()
        {
            Execute(() =>
            {
                EDSDK.EdsTerminateSDK();
            });
        }
    }
}
