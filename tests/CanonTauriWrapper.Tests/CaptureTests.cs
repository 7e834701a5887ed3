using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace CanonTauriWrapper.Tests
{
    public class CaptureTests
    {
        /// <summary>
        /// Takes a capture that must succeed and checks that the saved file starts with the JPEG
        /// start-of-image marker 0xFF 0xD8. The caller gets the path and must delete the file.
        /// </summary>
        private static string Capture(Wrapper wrapper)
        {
            string path = wrapper.Accept(new { command = "capture" }).GetProperty("path").GetString();
            byte[] photo = File.ReadAllBytes(path);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { photo[0], photo[1] });
            return path;
        }

        [Fact]
        public void CaptureSavesEachShotInTheCapturesFolderAndFailsWithoutCamera()
        {
            using (var wrapper = new Wrapper("Canon EOS R5"))
            {
                wrapper.Event("camera_connected");
                // Two shots are taken back to back so the test can check that the second does not
                // reuse the first one's name.
                string first = Capture(wrapper), second = Capture(wrapper);
                try
                {
                    Assert.Equal(Path.Combine(Wrapper.ExeDirectory, "Captures"), Path.GetDirectoryName(first));
                    Assert.Matches(new Regex(@"^capture_\d{8}_\d{6}_\d{3}\.JPG$"), Path.GetFileName(first));
                    Assert.NotEqual(first, second);
                    // A capture must be followed by an available_shots setting_changed event, and
                    // this fails the test if none arrives.
                    wrapper.SettingChanged("available_shots");
                }
                finally
                {
                    // Captures go to the Captures folder beside the exe, not into Dir, so Dispose
                    // would leave them behind.
                    File.Delete(first);
                    File.Delete(second);
                }
            }
            // With an empty cameras file no camera is ever connected, so capture is refused.
            using (var wrapper = new Wrapper())
            {
                Assert.Equal("Camera is not connected.", wrapper.Refusal(new { command = "capture" }));
            }
        }

        [Fact]
        public void SetOutputFolderCreatesTheFolderForTheNextCaptureAndNeedsAFolder()
        {
            using (var wrapper = new Wrapper("Canon EOS R5"))
            {
                wrapper.Event("camera_connected");
                // Neither level exists yet, so set_output_folder has to create nested folders.
                // Both sit under Dir, so Dispose removes them.
                string folder = Path.Combine(wrapper.Dir, "shoot", "day1");
                wrapper.Accept(new { command = "set_output_folder", folder });
                Assert.True(Directory.Exists(folder));
                Assert.Equal(folder, Path.GetDirectoryName(Capture(wrapper)));

                Assert.Equal("Folder path is required.", wrapper.Refusal(new { command = "set_output_folder" }));
            }
        }

        [Fact]
        public void LiveViewWritesFramesToSharedMemoryUntilStopped()
        {
            using (var wrapper = new Wrapper("Canon EOS R5"))
            {
                wrapper.Event("camera_connected");
                wrapper.Accept(new { command = "start_liveview" });
                int first = wrapper.Event("liveview_updated").GetProperty("frame").GetInt32();
                Assert.True(wrapper.Event("liveview_updated").GetProperty("frame").GetInt32() > first);

                // The file lands in Dir because the constructor points TMPDIR there. Layout: a
                // 4-byte length, a 4-byte frame number, then that many JPEG bytes.
                string shared = Path.Combine(wrapper.Dir, "funcam_liveview.bin");
                // FileShare.ReadWrite lets this open succeed while the wrapper keeps writing
                // frames.
                using (var reader = new BinaryReader(new FileStream(shared, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    int length = reader.ReadInt32();
                    // The stored frame may be newer than the first event's frame, but never older.
                    Assert.True(reader.ReadInt32() >= first);
                    byte[] jpeg = reader.ReadBytes(length);
                    // 0xFF 0xD9 is the JPEG end-of-image marker, so the whole frame was written.
                    Assert.Equal(new byte[] { 0xFF, 0xD8, 0xFF, 0xD9 }, new[] { jpeg[0], jpeg[1], jpeg[length - 2], jpeg[length - 1] });
                }

                wrapper.Accept(new { command = "stop_liveview" });
                // Polls up to 50 × 100 ms = 5 s for the file to be removed after stopping.
                for (int i = 0; i < 50 && File.Exists(shared); i++)
                    System.Threading.Thread.Sleep(100);
                Assert.False(File.Exists(shared));
                // Frames queued before the stop are discarded, and then none may arrive for 1 s.
                wrapper.Drop("liveview_updated");
                Assert.Null(wrapper.Take(line => Wrapper.Type(line) == "liveview_updated", 1));
            }
        }

        [Fact]
        public void FocusNeedsLiveView()
        {
            var commands = new[]
            {
                new { command = "focus_near", level = 2, error = "Failed to focus near (live view must be running)." },
                new { command = "focus_far", level = 3, error = "Failed to focus far (live view must be running)." },
                new { command = "autofocus", level = 0, error = "Autofocus failed (live view must be running)." }
            };
            using (var wrapper = new Wrapper("Canon EOS R5"))
            {
                wrapper.Event("camera_connected");
                foreach (var focus in commands)
                {
                    // Every focus command is refused before live view runs.
                    Assert.Equal(focus.error, wrapper.Refusal(new { focus.command, focus.level }));
                }

                wrapper.Send(new { command = "start_liveview" });
                foreach (var focus in commands)
                    wrapper.Accept(new { focus.command, focus.level });
            }
        }
    }
}
