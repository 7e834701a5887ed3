/*
 * Checks that camera names written to the cameras file turn into connect and disconnect events,
 * that live view stops once its camera is removed, and that the camera can reconnect afterwards.
 */
using Xunit;

namespace CanonTauriWrapper.Tests
{
    public class HotplugTests
    {
        [Fact]
        public void CameraPluggedInIsConnectedAndUnpluggedIsReported()
        {
            using (var wrapper = new Wrapper())
            {
                Assert.Equal("[]", wrapper.Send(new { command = "list_cameras" }).GetProperty("data").GetRawText());
                // With no camera listed, nothing but responses may arrive within 1.5 seconds.
                Assert.Null(wrapper.Take(line => Wrapper.Type(line) != "response", 1.5));

                wrapper.SetCameras("Canon EOS R5");
                Assert.Equal("Canon EOS R5", wrapper.Event("camera_connected", 3).GetProperty("name").GetString());

                wrapper.Send(new { command = "start_liveview" });
                wrapper.Event("liveview_updated");
                wrapper.SetCameras();
                wrapper.Event("camera_disconnected", 3);
                // Drops frames already received, so the following one-second wait sees only frames
                // sent after the disconnect.
                wrapper.Drop("liveview_updated");
                Assert.Null(wrapper.Take(line => Wrapper.Type(line) == "liveview_updated", 1));
                // Settings come back as an empty object once no camera is connected.
                Assert.Equal("{}", wrapper.Send(new { command = "get_camera_settings" }).GetProperty("data").GetRawText());

                wrapper.SetCameras("Canon EOS R5");
                wrapper.Event("camera_connected", 3);
            }
        }
    }
}
