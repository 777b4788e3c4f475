/*
 * Runs the desktop window end to end. The tests record frames and export them to a video, then use
 * ffprobe to count the video's frames. They fetch the page, the icon, a missing page and a JPEG
 * stream over HTTP from the built-in web server. They save settings to config.json and read them
 * back in a fresh MainForm. They also open the data folder through a shell script named xdg-open
 * that is put first on PATH. FreePort and VideoFrames are helpers that the tests share.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Eto.Forms;
using Newtonsoft.Json.Linq;
using SixLabors.ImageSharp;
using Xunit;

namespace Timelapse.Tests
{
    public class DesktopTests
    {
        /// <summary>
        /// Port 0 lets the operating system choose a free loopback port; the listener is stopped
        /// again so the app under test can bind that port.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// ffprobe decodes the first video stream and prints only its read-frame count, so output
        /// "9" gives 9. Errors go to stderr, which is not redirected. Empty or unparsable output,
        /// as when the file does not exist yet, gives -1, which never equals a real frame count.
        /// </summary>
        static int VideoFrames(string file)
        {
            var probe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -count_frames -select_streams v:0 -show_entries stream=nb_read_frames -of csv=p=0 \"{file}\"") { RedirectStandardOutput = true });
            var output = probe.StandardOutput.ReadToEnd();
            probe.WaitForExit();
            return int.TryParse(output.Trim(), out var n) ? n : -1;
        }

        [Fact]
        public void ExportWritesAVideoOfThreeFramesAPictureAndReplacesItTheNextTime()
        {
            var form = Ui.Start();
            var tlnp = Ui.NewProject(form);
            var video = Path.Combine(Path.GetDirectoryName(tlnp), "out.mp4");
            var exports = 0;
            // The callback points the save dialog at out.mp4 beside the project and counts each
            // save. It chooses the first format in the Export dialog's drop-down and confirms with
            // that dialog's Export button.
            Ui.Answer(o =>
            {
                if (o is SaveFileDialog save)
                {
                    save.FileName = video;
                    exports++;
                }
                else if (o is Dialog { Title: "Export" } dialog)
                {
                    Ui.Find<DropDown>(dialog).SelectedIndex = 0;
                    Ui.Button(dialog, "Export").PerformClick();
                }
                return DialogResult.Ok;
            });
            // Round 2 records on top of round 1, so the frame count must reach at least 6, and it
            // exports to the same out.mp4. Checking that exports equals the round shows the save
            // dialog came up again. Expecting three video frames per project frame shows the file
            // was replaced and not left from round 1: for example, 7 frames must give 21.
            foreach (var round in new[] { 1, 2 })
            {
                Ui.Check(form, "Real Time", true);
                Ui.Check(form, "Record", true);
                Ui.Until(() => form.Instance.Project.FrameCount >= 3 * round);
                Ui.Check(form, "Record", false);
                // The count is read after Record is off, so the export must hold exactly these
                // frames.
                var count = Ui.Do(() => form.Instance.Project.FrameCount);
                Ui.Click(form, "Export");
                Ui.Until(() => exports == round && VideoFrames(video) == count * 3, 60);
            }
        }

        [Fact]
        public void TheWebServerServesThePageTheIconA404AndALiveJpegStream()
        {
            var port = FreePort();
            // An 8 by 6 blank camera makes each streamed JPEG easy to check by its size.
            Ui.Start(config: $"{{\"enableWebServer\":true,\"timelapsePort\":{port},\"blankCameraWidth\":8,\"blankCameraHeight\":6}}");
            using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };
            HttpResponseMessage page = null;
            // A request made before the server is listening faults its task; that fault becomes
            // null here instead of an exception.
            Ui.Until(() => (page = http.GetAsync("/").ContinueWith(t => t.IsFaulted ? null : t.Result).Result) != null);
            Assert.Contains("/api/stream.jpg", page.Content.ReadAsStringAsync().Result);
            Assert.Equal(HttpStatusCode.OK, http.GetAsync("/favicon.ico").Result.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, http.GetAsync("/nothing.html").Result.StatusCode);

            // The stream is parsed by hand. Each part is a "--frame" line, then header lines up to
            // a blank line, then as many JPEG bytes as Content-Length gives, then the line ending
            // after the image.
            using var stream = http.GetStreamAsync("/api/stream.jpg").Result;
            string Line()
            {
                var bytes = new List<byte>();
                // Bytes are read one at a time so that no JPEG bytes after the headers are
                // consumed.
                for (var b = stream.ReadByte(); b != '\n'; b = stream.ReadByte()) bytes.Add((byte)b);
                return System.Text.Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
            }
            for (var frame = 0; frame < 2; frame++)
            {
                Assert.Equal("--frame", Line());
                var length = 0;
                for (var line = Line(); line != ""; line = Line())
                {
                    // Substring(15) skips the 15 characters of "Content-Length:", and int.Parse
                    // accepts the leading space that is left.
                    if (line.StartsWith("Content-Length:")) length = int.Parse(line.Substring(15));
                }
                var jpeg = new byte[length];
                stream.ReadExactly(jpeg);
                Assert.Equal(new Size(8, 6), Image.Load(jpeg).Size());
                Line();
            }
        }

        [Fact]
        public void SettingsSaveWritesConfigJsonAndTheNextStartReadsIt()
        {
            var port = FreePort();
            var form = Ui.Start();
            Ui.Settings(form, dialog =>
            {
                // The steppers are told apart by their minimum values. The one starting at 120
                // becomes blankCameraWidth, the one at 90 becomes blankCameraHeight and the one at
                // 0 becomes timelapsePort, as the final assertion expects.
                Ui.Find<NumericStepper>(dialog, s => s.MinValue == 120).Value = 320;
                Ui.Find<NumericStepper>(dialog, s => s.MinValue == 90).Value = 200;
                Ui.Find<NumericStepper>(dialog, s => s.MinValue == 0).Value = port;
                Ui.Find<CheckBox>(dialog, c => c.Text == "Enable webserver").Checked = true;
                Ui.Find<CheckBox>(dialog, c => c.Text == "Add extensions on install").Checked = false;
                Ui.Find<CheckBox>(dialog, c => c.Text == "Use Custom File Picker For Native FileSystem").Checked = true;
                Ui.Button(dialog, "Save").PerformClick();
                return DialogResult.Ok;
            });
            var config = Path.Combine(Ui.Data, "config.json");
            // config.json lives in the data folder; once its blankCameraWidth reads 320, the save
            // has been written.
            Ui.Until(() => JObject.Parse(File.ReadAllText(config))["blankCameraWidth"].Value<int>() == 320);

            Ui.Answer(null);
            // A second MainForm built with no arguments reads the config when it starts, so its
            // Model shows whether all six saved values came back.
            var model = Ui.Do(() => new MainForm(Array.Empty<string>()).Instance.Model);
            Assert.Equal((320, 200, port, true, false, true), (model.blankCameraWidth, model.blankCameraHeight, (int)model.timelapsePort,
                model.enableWebServer, model.addExtensionOnInstall, model.useCustomFilePickerForNativeFS));
        }

        [Fact]
        public void TheConfigurationFolderButtonOpensTheDataFolderWithXdgOpen()
        {
            var bin = Directory.CreateTempSubdirectory("bin").FullName;
            var opened = Path.Combine(bin, "opened");
            // The script writes its first argument into the file "opened". Mode 0b111_101_101 is
            // rwxr-xr-x (755), which lets it run.
            File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$1\" > \"{opened}\"\n");
            File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
            var path = Environment.GetEnvironmentVariable("PATH");
            // Putting the folder first on PATH means a launch of xdg-open by name finds this
            // script. PATH is restored in finally, even when the wait fails.
            Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            try
            {
                var form = Ui.Start();
                Ui.Settings(form, dialog =>
                {
                    Ui.Button(dialog, "Configuration folder").PerformClick();
                    return DialogResult.Cancel;
                });
                // The path written must equal the data folder; Trim drops the newline that echo
                // adds.
                Ui.Until(() => File.Exists(opened) && File.ReadAllText(opened).Trim() == Ui.Data);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
