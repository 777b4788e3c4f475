using System;
using System.IO;
using System.IO.Compression;
using Eto.Forms;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using TimelapseApi;

namespace SampleExtension
{
    /// <summary>
    /// An example add-on: one of each thing an add-on can register.
    /// </summary>
    public class SampleExtension : TimelapseExtension
    {
        public override string Name => "Sample";

        public override Guid Id => new Guid("5a3c1d2e-7b4f-4e8a-9c6d-1f2e3a4b5c6d");

        protected override void OnCreate(ExtensionFeatures features)
        {
            features.RegisterSettingsDialog(() => new Dialog
            {
                Title = "Sample Settings",
                Content = new Label { Text = $"Data folder: {this.GetExtensionFolder()}" },
            }, "Sample Settings");
            // The overlay runs first and marks the top left pixel white.
            features.RegisterFrameHandler(img =>
            {
                img[0, 0] = new Rgb24(255, 255, 255);
                return true;
            }, "Mark", 5);
            // The blocking handler keeps a frame from being recorded when all but the mark is black.
            features.RegisterFrameHandler(img =>
            {
                for (int y = 0; y < img.Height; y++)
                {
                    for (int x = y == 0 ? 1 : 0; x < img.Width; x++)
                    {
                        if (!img[x, y].Equals(new Rgb24(0, 0, 0)))
                        {
                            return true;
                        }
                    }
                }
                return false;
            }, "Skip black frames", 20000);
            features.RegisterFileSystem(new NativeFileSystem() + this.GetExtensionFolder(), "Sample Folder");
            features.RegisterExport(async (images, file, token) =>
            {
                using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
                int i = 0;
                foreach (var img in images)
                {
                    using (img)
                    using (var entry = zip.CreateEntry($"{i++}.png").Open())
                    {
                        await img.SaveAsPngAsync(entry, token);
                    }
                }
            }, new[] { new FileFilter("Frames (zip)", ".zip") }, "Export frames (zip)");
            // Sharing copies the file into the open project's own folder for this add-on.
            features.RegisterShareTarget((window, file) =>
            {
                var folder = this.GetProjectSpecificLocation();
                if (folder != null)
                {
                    using var source = File.OpenRead(file);
                    using var copy = folder.Open(Path.GetFileName(file), FileMode.Create, FileAccess.Write, FileShare.None);
                    source.CopyTo(copy);
                }
            }, "Copy into the project");
        }
    }
}
