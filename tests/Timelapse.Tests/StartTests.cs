/*
 * Starts the real MainForm through Ui and watches its NewFrame event. With no camera chosen, blank
 * frames of the size set in config.json arrive. With a camera chosen in SelectCamera over a folder
 * of two PNGs, those pictures arrive, and once a project is made and Real Time and Record are
 * checked they are saved under the project's Sections/Default folder.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Eto.Forms;
using Timelapse.Desktop;
using Xunit;

namespace Timelapse.Tests
{
    public class StartTests
    {
        [Fact]
        public void BlankFramesOfTheSettingsSizeReachThePictureBoxWhenNoCameraIsChosen()
        {
            var form = Ui.Start(config: "{\"blankCameraWidth\":24,\"blankCameraHeight\":10}");
            var box = Ui.Do(() => (PictureBox)form.Content);
            var sizes = new List<Size>();
            // The handler and the Ui.Until poll on the test thread both touch sizes, so both lock
            // it.
            form.NewFrame += (_, e) => { lock (sizes) sizes.Add(e.Image.Size()); };
            Ui.Until(() => { lock (sizes) return sizes.Count >= 3; });
            lock (sizes) Assert.All(sizes, s => Assert.Equal(new Size(24, 10), s));
            // The frames must also reach the PictureBox, not only the event.
            Ui.Until(() => box.Image != null);
        }

        [Fact]
        public void PicturesOfTheChosenCameraReachTheWindowAndAreRecorded()
        {
            var folder = Directory.CreateTempSubdirectory("camera").FullName;
            // One red and one blue 10×4 picture, so saved frames can be told apart by colour.
            new Image<Rgb24>(10, 4, new Rgb24(255, 0, 0)).SaveAsPng(Path.Combine(folder, "a.png"));
            new Image<Rgb24>(10, 4, new Rgb24(0, 0, 255)).SaveAsPng(Path.Combine(folder, "b.png"));
            // Cleared in finally so later starts see no camera folder even if Start throws.
            Environment.SetEnvironmentVariable("TIMELAPSE_CAMERA_DIR", folder);
            MainForm form;
            try
            {
                form = Ui.Start(o =>
                {
                    if (o is SelectCamera dialog)
                    {
                        Ui.Find<DropDown>(dialog).SelectedIndex = 0;
                        // Index 0 is chosen in the first and the last DropDown before Select is
                        // clicked.
                        dialog.Children.OfType<DropDown>().Last().SelectedIndex = 0;
                        Ui.Button(dialog, "Select").PerformClick();
                    }
                    return DialogResult.Ok;
                });
            }
            finally
            {
                Environment.SetEnvironmentVariable("TIMELAPSE_CAMERA_DIR", null);
            }
            var frames = 0;
            // Only 10×4 frames count, so blank frames (8×6 by default) are ignored; Interlocked
            // keeps the count right across threads.
            form.NewFrame += (_, e) => { if (e.Image.Size() == new Size(10, 4)) Interlocked.Increment(ref frames); };
            Ui.Until(() => frames >= 2);

            var tlnp = Ui.NewProject(form);
            Ui.Check(form, "Real Time", true);
            Ui.Check(form, "Record", true);
            // The project's folder is the .tlnp path without its extension.
            var saved = Path.Combine(Path.ChangeExtension(tlnp, null), "Sections", "Default");
            Ui.Until(() => Directory.GetFiles(saved).Length >= 4);
            Ui.Check(form, "Record", false);
            // The pixel at (5, 2) of each saved file, deduplicated; ordered by R, blue (R 0) comes
            // before red (R 255), so both pictures must have been recorded.
            var colors = Directory.GetFiles(saved).Select(f => Image.Load<Rgb24>(f)[5, 2]).Distinct();
            Assert.Equal(new[] { new Rgb24(0, 0, 255), new Rgb24(255, 0, 0) }, colors.OrderBy(c => c.R));
        }
    }
}
