using System.Linq;
using Xunit;

namespace CanonTauriWrapper.Tests
{
    public class SessionTests
    {
        [Fact]
        public void ListCamerasGivesAttachedCamerasInFileOrderAndNoneWhenEmpty()
        {
            using (var wrapper = new Wrapper("Canon EOS R5", "Canon EOS 90D"))
            {
                var answer = wrapper.Send(new { command = "list_cameras" });
                // Entries follow the line order of the cameras file, with indexes starting at 0.
                Assert.Equal("[{\"index\":0,\"name\":\"Canon EOS R5\"},{\"index\":1,\"name\":\"Canon EOS 90D\"}]", answer.GetProperty("data").GetRawText());

                wrapper.SetCameras();
                Assert.Equal("[]", wrapper.Send(new { command = "list_cameras" }).GetProperty("data").GetRawText());
            }
        }

        [Fact]
        public void StartConnectsTheFirstCamera()
        {
            using (var wrapper = new Wrapper("Canon EOS R5", "Canon EOS 90D"))
            {
                // No command is sent: startup alone connects index 0.
                var connected = wrapper.Event("camera_connected");
                Assert.Equal(0, connected.GetProperty("index").GetInt32());
                Assert.Equal("Canon EOS R5", connected.GetProperty("name").GetString());
            }
        }

        [Fact]
        public void ConnectOpensTheCameraAtTheIndexAndRefusesOneOutOfRange()
        {
            using (var wrapper = new Wrapper("Canon EOS R5", "Canon EOS 90D"))
            {
                wrapper.Event("camera_connected");
                wrapper.Accept(new { command = "connect", index = 1 });
                // Switching cameras sends a second camera_connected event, this time for index 1.
                var connected = wrapper.Event("camera_connected");
                Assert.Equal(1, connected.GetProperty("index").GetInt32());
                Assert.Equal("Canon EOS 90D", connected.GetProperty("name").GetString());

                // Index 2 is one past the two listed cameras.
                Assert.Equal("Could not connect to camera at index 2.", wrapper.Refusal(new { command = "connect", index = 2 }));
            }
        }

        [Fact]
        public void DisconnectClosesTheSessionAndTheCameraStaysClosed()
        {
            using (var wrapper = new Wrapper("Canon EOS R5"))
            {
                wrapper.Event("camera_connected");
                wrapper.Accept(new { command = "disconnect" });
                wrapper.Event("camera_disconnected");
                // The camera is still in the file, yet no automatic reconnect may happen within 3
                // s.
                Assert.Null(wrapper.Take(line => Wrapper.Type(line) == "camera_connected", 3));
            }
        }

        [Fact]
        public void ReconnectOpensTheFirstCameraAgainAndFailsWithoutOne()
        {
            using (var wrapper = new Wrapper("Canon EOS R5"))
            {
                wrapper.Event("camera_connected");
                // Reconnect reports the disconnect before the new connect.
                wrapper.Accept(new { command = "reconnect" });
                wrapper.Event("camera_disconnected");
                wrapper.Event("camera_connected");

                // With the file empty there is no first camera to reopen.
                wrapper.SetCameras();
                Assert.Equal("Reconnection failed.", wrapper.Refusal(new { command = "reconnect" }));
            }
        }

        [Fact]
        public void GetCameraSettingsReadsAllFifteenSettingsAsText()
        {
            using (var wrapper = new Wrapper("Canon EOS R5"))
            {
                wrapper.Event("camera_connected");
                var settings = wrapper.Send(new { command = "get_camera_settings" }).GetProperty("data");
                // Both the names and their order are compared exactly.
                Assert.Equal(new[] { "iso", "aperture", "shutter", "wb", "ae_mode", "drive_mode", "metering_mode", "af_mode", "exposure_comp",
                    "image_quality", "picture_style", "aspect", "battery_level", "available_shots", "temp_status" },
                    settings.EnumerateObject().Select(p => p.Name));
                // Every value is text, including the battery level with its percent sign.
                Assert.Equal("80%", settings.GetProperty("battery_level").GetString());
                Assert.Equal("Normal", settings.GetProperty("temp_status").GetString());
            }
        }

        [Fact]
        public void EachSetCommandChangesItsOwnSettingAndRefusesValuesOutsideItsMap()
        {
            var rows = new[]
            {
                new { command = "set_iso", name = "iso", value = "800", wrong = "801", label = "ISO" },
                new { command = "set_aperture", name = "aperture", value = "2.8", wrong = "2.9", label = "Aperture" },
                new { command = "set_shutter", name = "shutter", value = "1/250", wrong = "1/251", label = "Shutter" },
                new { command = "set_wb", name = "wb", value = "Shade", wrong = "Sunny", label = "White Balance" },
                new { command = "set_ae_mode", name = "ae_mode", value = "M", wrong = "Q", label = "AE Mode" },
                new { command = "set_drive_mode", name = "drive_mode", value = "Self-timer:2 sec", wrong = "Burst", label = "Drive Mode" },
                new { command = "set_metering_mode", name = "metering_mode", value = "Spot metering", wrong = "Matrix", label = "Metering Mode" },
                new { command = "set_af_mode", name = "af_mode", value = "AI Servo AF", wrong = "Eye AF", label = "AF Mode" },
                new { command = "set_exposure_comp", name = "exposure_comp", value = "-1 2/3", wrong = "+6", label = "Exposure Compensation" },
                new { command = "set_image_quality", name = "image_quality", value = "RAW", wrong = "HEIF", label = "Image Quality" },
                new { command = "set_picture_style", name = "picture_style", value = "Monochrome", wrong = "Vivid", label = "Picture Style" },
                new { command = "set_aspect", name = "aspect", value = "4:3", wrong = "3:2", label = "Aspect Ratio" }
            };
            using (var wrapper = new Wrapper("Canon EOS R5"))
            {
                wrapper.Event("camera_connected");
                foreach (var row in rows)
                {
                    wrapper.Accept(new { row.command, row.value });
                    // Each accepted set must report the same text back in a setting_changed event.
                    Assert.Equal(row.value, wrapper.SettingChanged(row.name));

                    // The error message quotes the setting's label and the rejected value.
                    Assert.Equal($"Failed to set {row.label} to '{row.wrong}' (value unsupported or camera busy).", wrapper.Refusal(new { row.command, value = row.wrong }));
                }

                // Read after all rows, so a set that overwrote another setting would show up here.
                var settings = wrapper.Send(new { command = "get_camera_settings" }).GetProperty("data");
                foreach (var row in rows)
                    Assert.Equal(row.value, settings.GetProperty(row.name).GetString());
            }
        }

        [Fact]
        public void ExitAnswersAndEndsAsDoesEndOfInput()
        {
            using (var wrapper = new Wrapper("Canon EOS R5"))
            {
                // Exit must answer with success before the process ends with code 0.
                wrapper.Accept(new { command = "exit" });
                Assert.Equal(0, wrapper.WaitForExit(closeInput: false));
            }
            using (var wrapper = new Wrapper("Canon EOS R5"))
            {
                // Closing standard input without any command must also end with code 0.
                Assert.Equal(0, wrapper.WaitForExit(closeInput: true));
            }
        }

        [Fact]
        public void MalformedLinesGetErrorAnswers()
        {
            using (var wrapper = new Wrapper())
            {
                // Even an unparsable line gets a response line with an error.
                Assert.StartsWith("JSON parsing failed: ", wrapper.Send("not json").GetProperty("error").GetString());
                // Valid JSON without a command property is refused.
                Assert.Equal("Invalid command format.", wrapper.Send(new { value = "100" }).GetProperty("error").GetString());
                Assert.Equal("Unknown command: 'zoom'", wrapper.Send(new { command = "zoom" }).GetProperty("error").GetString());
            }
        }
    }
}
