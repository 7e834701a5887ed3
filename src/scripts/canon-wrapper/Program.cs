/*
 * Runs a line-based JSON bridge between a host process and a camera manager: each non-blank stdin
 * line is parsed as a command, dispatched to CameraManager, and answered with exactly one JSON
 * line on stdout. Camera events are also written to stdout as JSON lines through the same
 * SendStdout path. A background thread polls every second and connects to the first listed camera
 * while auto-connect is on and no camera is connected. The static flags _running and _autoConnect
 * are shared by the command loop and that thread. Initialize must succeed before either loop
 * starts, and CloseSession then TerminateSDK run once the command loop ends.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CanonTauriWrapper
{
    // --- JSON Message Models ---

    public class CommandMessage
    {
        /// <summary>
        /// Matched case-insensitively after ToLower; a missing or empty value is rejected before
        /// dispatch. The lowercase property names match the JSON keys exactly, which matters
        /// because System.Text.Json matches names case-sensitively by default.
        /// </summary>
        public string command { get; set; }
        /// <summary>
        /// Read only by set_output_folder, which rejects null or empty.
        /// </summary>
        public string folder { get; set; }
        /// <summary>
        /// Forwarded unchanged to SetSetting for every set_* command, including when it is null.
        /// </summary>
        public string value { get; set; }
        /// <summary>
        /// Step level for focus_near and focus_far; defaults to 0 when the key is absent.
        /// </summary>
        public int level { get; set; }
        /// <summary>
        /// Camera index for connect; an omitted key leaves 0, so a bare connect targets the first
        /// camera.
        /// </summary>
        public int index { get; set; }
    }

    /// <summary>
    /// Shape of the one reply written per command line; type is fixed to "response" so the reader
    /// can tell replies apart from event and error lines.
    /// </summary>
    public class ResponseMessage
    {
        public string type { get; set; } = "response";
        public string command { get; set; }
        public bool success { get; set; }
        /// <summary>
        /// Declared as object, so the serializer writes it using its runtime type, such as the
        /// camera list or the settings result.
        /// </summary>
        public object data { get; set; }
        public string error { get; set; }
        /// <summary>
        /// Set only by the capture command, to the value CapturePhotoAsync returns.
        /// </summary>
        public string path { get; set; }
    }

    public class EventMessage
    {
        public string type { get; set; }
        public object data { get; set; }
    }

    class Program
    {
        /// <summary>
        /// Cleared only by the exit command and read by both the stdin loop and the discovery loop.
        /// </summary>
        private static bool _running = true;
        /// <summary>
        /// Checked only inside the discovery loop's Execute callback.
        /// </summary>
        private static bool _autoConnect = true; // off after a disconnect command until the next connect or reconnect
        /// <summary>
        /// Shared by the stdin loop, the event callback and the discovery thread.
        /// </summary>
        private static CameraManager _cameraManager;

        static async Task Main(string[] args)
        {
            // Passing false omits the byte-order mark, so the first stdout line starts directly
            // with JSON instead of BOM bytes that a line parser would choke on.
            Console.OutputEncoding = new System.Text.UTF8Encoding(false);

            _cameraManager = new CameraManager();
            
            // Subscribe to camera events to emit them on Stdout
            _cameraManager.OnEvent = (evt) =>
            {
                // Events are forwarded as-is, on whatever thread the manager raises them from.
                SendStdout(evt);
            };

            // Initialize Canon SDK
            try
            {
                _cameraManager.Initialize();
            }
            catch (Exception ex)
            {
                // If startup fails, the only output is this single error line, and the process
                // returns without reading any commands.
                SendStdout(new { type = "error", data = $"Initialization failed: {ex.Message}" });
                return;
            }

            // Start background thread for periodic camera discovery & hotplug detection
            var discoveryThread = new Thread(AutoConnectLoop);
            // A background thread does not keep the process alive, so returning from Main ends
            // discovery without a join.
            discoveryThread.IsBackground = true;
            discoveryThread.Start();

            // Main loop reading commands from Stdin
            while (_running)
            {
                // Blocks until a full line arrives, so each command must be a single-line JSON
                // document.
                string line = Console.ReadLine();
                if (line == null)
                {
                    break; // EOF
                }

                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Awaited before the next read, so commands run strictly one at a time in arrival
                // order; a slow capture delays all later commands.
                await ProcessCommandAsync(line);
            }

            // Reached on EOF or after exit. The session is closed first, then the SDK is
            // terminated.
            _cameraManager.CloseSession();
            _cameraManager.TerminateSDK();
        }

        private static void AutoConnectLoop()
        {
            while (_running)
            {
                try
                {
                    // Check and connect on the camera thread, so that no command's connect or disconnect runs in between
                    _cameraManager.Execute(() =>
                    {
                        // Because disconnect clears _autoConnect, this check keeps the camera from
                        // being reconnected a second later.
                        if (_autoConnect && !_cameraManager.IsConnected)
                        {
                            var cams = _cameraManager.ListCameras();
                            if (cams.Count > 0)
                            {
                                // Always picks index 0, the first camera ListCameras reported.
                                _cameraManager.Connect(0);
                            }
                        }
                    });
                }
                catch { }
                // Exceptions from the check are swallowed above, so a failing or unplugged camera
                // is simply retried after this one-second pause.
                Thread.Sleep(1000);
            }
        }

        private static async Task ProcessCommandAsync(string jsonCommand)
        {
            CommandMessage request = null;
            try
            {
                // Unknown JSON keys are ignored and missing ones keep their defaults. A line
                // holding just null deserializes to null and is caught by the check below.
                request = JsonSerializer.Deserialize<CommandMessage>(jsonCommand);
            }
            catch (Exception ex)
            {
                // This reply carries no command name, because the line could not be read.
                SendStdout(new ResponseMessage
                {
                    success = false,
                    error = $"JSON parsing failed: {ex.Message}"
                });
                return;
            }

            if (request == null || string.IsNullOrEmpty(request.command))
            {
                SendStdout(new ResponseMessage
                {
                    success = false,
                    error = "Invalid command format."
                });
                return;
            }

            // Success starts as true, so commands that return nothing (disconnect, start_liveview,
            // stop_liveview, set_output_folder, exit) report success unless they throw.
            var response = new ResponseMessage
            {
                command = request.command,
                success = true
            };

            try
            {
                // Lowercasing means "Connect" and "CONNECT" reach the same case, while the reply
                // echoes the original spelling.
                switch (request.command.ToLower())
                {
                    case "list_cameras":
                        response.data = _cameraManager.ListCameras();
                        break;

                    case "connect":
                        bool connectSuccess = _cameraManager.Connect(request.index);
                        // Set after the attempt whatever its result, so a failed explicit connect
                        // leaves the discovery loop free to retry index 0.
                        _autoConnect = true;
                        response.success = connectSuccess;
                        if (!connectSuccess)
                        {
                            response.error = $"Could not connect to camera at index {request.index}.";
                        }
                        break;

                    case "disconnect":
                        // Cleared before CloseSession, so the discovery thread cannot reconnect in
                        // between.
                        _autoConnect = false;
                        _cameraManager.CloseSession();
                        break;

                    case "start_liveview":
                        _cameraManager.StartLiveView();
                        break;

                    case "stop_liveview":
                        _cameraManager.StopLiveView();
                        break;

                    case "capture":
                        // The inner catch reports the capture exception's bare message, without
                        // the "Internal wrapper error" prefix added by the outer catch.
                        try
                        {
                            response.path = await _cameraManager.CapturePhotoAsync();
                        }
                        catch (Exception ex)
                        {
                            response.success = false;
                            response.error = ex.Message;
                        }
                        break;

                    case "set_output_folder":
                        if (string.IsNullOrEmpty(request.folder))
                        {
                            response.success = false;
                            response.error = "Folder path is required.";
                            break;
                        }
                        _cameraManager.SetOutputFolder(request.folder);
                        break;

                    case "get_camera_settings":
                        response.data = _cameraManager.GetSettings();
                        break;

                    case "set_iso":
                        // Each set_* case follows this pattern: a fixed setting key plus the raw
                        // value go to SetSetting, and a false result becomes a failed reply that
                        // quotes the value.
                        bool isoSuccess = _cameraManager.SetSetting("iso", request.value);
                        response.success = isoSuccess;
                        if (!isoSuccess)
                        {
                            response.error = $"Failed to set ISO to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "set_aperture":
                        bool apertureSuccess = _cameraManager.SetSetting("aperture", request.value);
                        response.success = apertureSuccess;
                        if (!apertureSuccess)
                        {
                            response.error = $"Failed to set Aperture to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "set_shutter":
                        bool shutterSuccess = _cameraManager.SetSetting("shutter", request.value);
                        response.success = shutterSuccess;
                        if (!shutterSuccess)
                        {
                            response.error = $"Failed to set Shutter to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "set_wb":
                        bool wbSuccess = _cameraManager.SetSetting("wb", request.value);
                        response.success = wbSuccess;
                        if (!wbSuccess)
                        {
                            response.error = $"Failed to set White Balance to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "set_ae_mode":
                        bool aeSuccess = _cameraManager.SetSetting("ae_mode", request.value);
                        response.success = aeSuccess;
                        if (!aeSuccess)
                        {
                            response.error = $"Failed to set AE Mode to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "set_drive_mode":
                        bool driveSuccess = _cameraManager.SetSetting("drive_mode", request.value);
                        response.success = driveSuccess;
                        if (!driveSuccess)
                        {
                            response.error = $"Failed to set Drive Mode to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "set_metering_mode":
                        bool meterSuccess = _cameraManager.SetSetting("metering_mode", request.value);
                        response.success = meterSuccess;
                        if (!meterSuccess)
                        {
                            response.error = $"Failed to set Metering Mode to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "set_af_mode":
                        bool afSuccess = _cameraManager.SetSetting("af_mode", request.value);
                        response.success = afSuccess;
                        if (!afSuccess)
                        {
                            response.error = $"Failed to set AF Mode to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "set_exposure_comp":
                        bool compSuccess = _cameraManager.SetSetting("exposure_comp", request.value);
                        response.success = compSuccess;
                        if (!compSuccess)
                        {
                            response.error = $"Failed to set Exposure Compensation to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "set_image_quality":
                        bool imgQualitySuccess = _cameraManager.SetSetting("image_quality", request.value);
                        response.success = imgQualitySuccess;
                        if (!imgQualitySuccess)
                        {
                            response.error = $"Failed to set Image Quality to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "set_picture_style":
                        bool picStyleSuccess = _cameraManager.SetSetting("picture_style", request.value);
                        response.success = picStyleSuccess;
                        if (!picStyleSuccess)
                        {
                            response.error = $"Failed to set Picture Style to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "set_aspect":
                        bool aspectSuccess = _cameraManager.SetSetting("aspect", request.value);
                        response.success = aspectSuccess;
                        if (!aspectSuccess)
                        {
                            response.error = $"Failed to set Aspect Ratio to '{request.value}' (value unsupported or camera busy).";
                        }
                        break;

                    case "focus_near":
                        // A level of 0 is forwarded as-is when the request omitted it.
                        bool focusNearSuccess = _cameraManager.FocusNear(request.level);
                        response.success = focusNearSuccess;
                        if (!focusNearSuccess)
                        {
                            response.error = "Failed to focus near (live view must be running).";
                        }
                        break;

                    case "focus_far":
                        bool focusFarSuccess = _cameraManager.FocusFar(request.level);
                        response.success = focusFarSuccess;
                        if (!focusFarSuccess)
                        {
                            response.error = "Failed to focus far (live view must be running).";
                        }
                        break;

                    case "autofocus":
                        bool autofocusSuccess = _cameraManager.Autofocus();
                        response.success = autofocusSuccess;
                        if (!autofocusSuccess)
                        {
                            response.error = "Autofocus failed (live view must be running).";
                        }
                        break;

                    case "reconnect":
                        bool reconnectSuccess = _cameraManager.Reconnect();
                        // Like connect, this re-enables auto-connect regardless of whether the
                        // reconnect succeeded.
                        _autoConnect = true;
                        response.success = reconnectSuccess;
                        if (!reconnectSuccess)
                        {
                            response.error = "Reconnection failed.";
                        }
                        break;

                    case "exit":
                        // The reply is still sent, and the while condition then ends the loop
                        // before the next ReadLine.
                        _running = false;
                        break;

                    default:
                        // Unrecognized names fail with the original, non-lowercased spelling in
                        // the message.
                        response.success = false;
                        response.error = $"Unknown command: '{request.command}'";
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception from a manager call becomes a failed reply that keeps the command
                // name, so the loop never dies on one bad command.
                response.success = false;
                response.error = $"Internal wrapper error: {ex.Message}";
            }

            // One reply per processed line lets the reader pair replies with commands by order as
            // well as by the command field.
            SendStdout(response);
        }

        private static void SendStdout(object obj)
        {
            try
            {
                // Null properties are written as null under the default options, so replies always
                // carry the same set of keys.
                string json = JsonSerializer.Serialize(obj);
                Console.WriteLine(json);
                // The flush pushes each line to the reader at once, instead of when the output
                // buffer fills.
                Console.Out.Flush();
            }
            catch
            {
                // Ignore serialization or IO failures on stdout
            }
        }
    }
}
