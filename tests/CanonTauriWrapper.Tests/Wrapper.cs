using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading;
using Xunit;
using Xunit.Sdk;

// One wrapper process at a time: Mono's Windows Forms sometimes fails to open the X display when several start at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CanonTauriWrapper.Tests
{
    // Runs the built CanonTauriWrapper.exe under Mono with its own cameras file (for the stand-in EDSDK)
    // and its own temp folder, and collects the JSON lines it writes.
    public sealed class Wrapper : IDisposable
    {
        /// <summary>
        /// The exe is expected beside the test assembly, and the Captures folder is relative to it.
        /// </summary>
        public static readonly string ExeDirectory = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// A fresh folder for each instance keeps the cameras file and temporary files apart
        /// between tests.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "canon-wrapper-test-" + Guid.NewGuid().ToString("N"));
        private readonly Process _process;
        private readonly List<JsonElement> _lines = new List<JsonElement>();

        public Wrapper(params string[] cameras)
        {
            Directory.CreateDirectory(Dir);
            // The cameras file is written before the process starts, so the cameras are already
            // present at startup.
            SetCameras(cameras);
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(ExeDirectory, "CanonTauriWrapper.exe") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["EDSDK_STUB_CAMERAS"] = Path.Combine(Dir, "cameras.txt");
            // Temporary files of the process, such as the live view file, go into Dir.
            start.EnvironmentVariables["TMPDIR"] = Dir;
            _process = Process.Start(start);
            // A background thread does not keep the test host running after the tests end.
            new Thread(ReadOutput) { IsBackground = true }.Start();
        }

        public void SetCameras(params string[] cameras) => File.WriteAllLines(Path.Combine(Dir, "cameras.txt"), cameras);

        private void ReadOutput()
        {
            // Reads the bytes as they come, so that a byte-order mark is not skipped but seen as a line that is not JSON.
            var output = new StreamReader(_process.StandardOutput.BaseStream, new UTF8Encoding(false), false);
            string line;
            while ((line = output.ReadLine()) != null)
            {
                JsonElement parsed;
                try
                {
                    parsed = JsonDocument.Parse(line).RootElement;
                }
                catch (JsonException)
                {
                    // Non-JSON lines are kept as not_json entries. They match no response or event
                    // filter but still show up in the list.
                    parsed = JsonDocument.Parse(JsonSerializer.Serialize(new { type = "not_json", line })).RootElement;
                }
                lock (_lines)
                {
                    _lines.Add(parsed);
                    // Wakes any Take that is waiting for a new line.
                    Monitor.PulseAll(_lines);
                }
            }
        }

        public static string Type(JsonElement line) => line.GetProperty("type").GetString();

        // Sends a command (a raw line, or an object written as JSON) and returns its answer.
        public JsonElement Send(object command)
        {
            // A string is sent as it stands, so malformed lines can be tested. Any other object is
            // serialized.
            _process.StandardInput.WriteLine(command as string ?? JsonSerializer.Serialize(command));
            _process.StandardInput.Flush();
            // Answers are matched only by order: the oldest response still queued is taken.
            return Take(line => Type(line) == "response") ?? throw new XunitException($"no answer to {command}");
        }

        public JsonElement Accept(object command)
        {
            var answer = Send(command);
            Assert.True(answer.GetProperty("success").GetBoolean(), answer.GetRawText());
            return answer;
        }

        // Sends a command that must fail and returns its error message.
        public string Refusal(object command)
        {
            var answer = Send(command);
            Assert.False(answer.GetProperty("success").GetBoolean(), answer.GetRawText());
            return answer.GetProperty("error").GetString();
        }

        public JsonElement Event(string type, double seconds = 10) =>
            Take(line => Type(line) == type, seconds)?.GetProperty("payload") ?? throw new XunitException($"no {type} event");

        public string SettingChanged(string name) =>
            Take(line => Type(line) == "setting_changed" && line.GetProperty("payload").GetProperty("name").GetString() == name)?
                .GetProperty("payload").GetProperty("value").GetString() ?? throw new XunitException($"no setting_changed event for {name}");

        // Removes and returns the first line, received or yet to come, that matches; null when none comes in time.
        public JsonElement? Take(Func<JsonElement, bool> match, double seconds = 10)
        {
            // The deadline is fixed once, so repeated wakeups do not extend the wait.
            DateTime deadline = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                while (true)
                {
                    int i = _lines.FindIndex(line => match(line));
                    if (i >= 0)
                    {
                        JsonElement found = _lines[i];
                        _lines.RemoveAt(i);
                        return found;
                    }
                    TimeSpan left = deadline - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero) return null;
                    // Wait releases the lock so the reader thread can add lines, and it returns
                    // early on each pulse.
                    Monitor.Wait(_lines, left);
                }
            }
        }

        public void Drop(string type)
        {
            lock (_lines) _lines.RemoveAll(line => Type(line) == type);
        }

        public int WaitForExit(bool closeInput)
        {
            if (closeInput) _process.StandardInput.Close();
            // The process gets 10 s to end before the test fails.
            if (!_process.WaitForExit(10000)) throw new XunitException("the program did not end");
            return _process.ExitCode;
        }

        public void Dispose()
        {
            if (!_process.HasExited) _process.Kill();
            // Waits for the process to end so that it no longer holds files in Dir when the folder
            // is deleted.
            _process.WaitForExit();
            Directory.Delete(Dir, true);
        }
    }
}
