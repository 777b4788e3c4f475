/*
 * Encodes an ImageSharp RGB image as PNG in memory and hands the bytes to VideoFileCreator, sync
 * or async, so every frame reaches the encoder in one image format.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using System.IO;
using System.Threading.Tasks;

namespace TimelapseApi.ClassExtensions
{
    public static class Extensions
    {
        public static async Task AddAsync(this VideoFileCreator video, Image<Rgb24> img)
        {
            using(MemoryStream ms = new MemoryStream())
            {
                img.SaveAsPng(ms);
                // ToArray copies only the bytes written, so the whole PNG goes to the encoder in
                // one write.
                byte[] data = ms.ToArray();
                await video.AddAsync(data);
            }
        }
        public static void Add(this VideoFileCreator video, Image<Rgb24> img)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                img.SaveAsPng(ms);
                byte[] data = ms.ToArray();
                video.Add(data);
            }
        }
    }
}
