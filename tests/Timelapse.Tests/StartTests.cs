using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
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
            form.NewFrame += (_, e) => { lock (sizes) sizes.Add(e.Image.Size()); };
            Ui.Until(() => { lock (sizes) return sizes.Count >= 3; });
            lock (sizes) Assert.All(sizes, s => Assert.Equal(new Size(24, 10), s));
            Ui.Until(() => box.Image != null);
        }
    }
}
