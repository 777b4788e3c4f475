/*
 * Shows an ImageSharp Rgb24 image inside an Eto panel by keeping the full-size image. Whenever
 * that image is replaced or the panel resizes, it clones the image, scales the clone to the panel
 * size, encodes it as BMP in memory and loads the result into the ImageView as a new Bitmap. Both
 * paths run inside lockObj.Lock, and each swap disposes the bitmap it replaces.
 */
using System;
using System.IO;
using Eto.Forms;
using Eto.Drawing;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using TimelapseApi;
using Image = SixLabors.ImageSharp.Image;

namespace Timelapse.Desktop
{
    public class NewFrameEventArgs : EventArgs
    {
        public NewFrameEventArgs(Image<Rgb24> img)
        {
            Image = img;
        }
        public Image<Rgb24> Image
        {
            get;
            internal set;
        }
    }
    public class PictureBox : Panel
    {
        /// <summary>
        /// Full-size source kept for rescaling; this control disposes it when a new image is set,
        /// so a caller must not keep using an image after passing a newer one in.
        /// </summary>
        private Image<Rgb24>? img;


        private LockObj lockObj = LockObj.Create();
        ImageView view = new ImageView();
        public PictureBox() : base()
        {
            Content = view;
            

            SizeChanged += (_, _) =>
            {
                Resize();
            };
        }

        private void SetImage(Stream strm)
        {
            if (view.Image is not null && !view.Image.IsDisposed)
            {
                view.Image.Dispose();
            }
            view.Image = new Bitmap(strm);
        }

        /// <summary>
        /// Setting null is ignored and leaves the current image shown.
        /// </summary>
        public Image<Rgb24>? Image
        {
            get => img;
            set
            {
                if (value != null)
                {
                    SetImage(value);
                }
            }
        }

        public void SetImage(Image<Rgb24> image)
        {
            lockObj.Lock(() =>
            {
                if (img is not null)
                {
                    img.Dispose();
                }
                img = image;
                if (img is not null)
                {
                    using (var scaled = img.Clone())
                    {
                        // Scales to exactly the panel size without keeping the aspect ratio;
                        // before layout, when Width or Height is 0, it falls back to 640 by 480.
                        scaled.Mutate(v => v.Resize(Width <= 0 ? 640 : Width, Height <= 0 ? 480 : Height));
                        MemoryStream stream = new MemoryStream();
                        scaled.SaveAsBmp(stream);
                        stream.Position = 0;
                        SetImage(stream);
                        
                    }
                }
            });
        }
        public void Resize()
        {
            lockObj.Lock(() =>
            {
                try
                {
                    if (img is not null)
                    {
                        // Each resize scales from the untouched original, so repeated resizes do
                        // not stack quality loss.
                        using (var scaled = img.Clone())
                        {
                            scaled.Mutate(v => v.Resize(Width <= 0 ? 640 : Width, Height <= 0 ? 480 : Height));
                            MemoryStream stream = new MemoryStream();
                            scaled.SaveAsBmp(stream);
                            stream.Position = 0;
                            SetImage(stream);
                            
                        }
                    }
                }
                catch (Exception ex)
                {

                }
            });
        }
    }
}
