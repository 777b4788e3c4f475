/*
 * Streams images into an ffmpeg child process through its standard input, and ffmpeg encodes them
 * into an H.264 video file. Open starts the process once and the Add methods write raw image
 * bytes. Disposing closes the input, which tells ffmpeg the stream has ended, then waits for it to
 * finish the file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime;
using System.Threading.Tasks;

namespace TimelapseApi
{
    public class VideoFileCreator : IAsyncDisposable, IDisposable
    {
        Process p;
        Stream? iStrm;
        string output;
        double fps_src;
        double fps_dest;
        public bool OpenResult
        {
            get;
            private set;
        }
        /// <summary>
        /// Set after the first start attempt whether or not it succeeded, so later Open calls only
        /// repeat OpenResult.
        /// </summary>
        bool open;
        /// <summary>
        /// With autoOpen false, frames added before Open are dropped because the input stream is
        /// still null.
        /// </summary>
        public VideoFileCreator(string path, double fps_src = 10.0, double fps_dest = 30.0, bool autoOpen = true)
        {
            this.fps_src = fps_src;
            this.fps_dest = fps_dest;
            output = path;
            open = false;
            if (autoOpen)
            {
                Open();
            }
        }
        public bool Open()
        {
            if (open)
            {
                return OpenResult;
            }
            var startInfo = new ProcessStartInfo("ffmpeg")
            { 
                UseShellExecute = false, 
                RedirectStandardInput = true, 
                CreateNoWindow = true, 
                WindowStyle = ProcessWindowStyle.Hidden 
            };
            // Frames come in at fps_src and go out at fps_dest, e.g. 10 in and 30 out shows each
            // image for three output frames. Invariant culture keeps "10.0" from becoming "10,0".
            // -y replaces an existing file, since ffmpeg cannot ask while stdin carries the frames.
            foreach (var arg in new[] { "-y", "-f", "image2pipe", "-framerate", fps_src.ToString(CultureInfo.InvariantCulture), "-i", "-", "-c:v", "libx264", "-vf", "format=yuv420p", "-r", fps_dest.ToString(CultureInfo.InvariantCulture), "-movflags", "+faststart", output })
            {
                startInfo.ArgumentList.Add(arg);
            }
            p = new Process() 
            { 
                StartInfo = startInfo
            };
            // The input stream is kept only when the process started, so after a failed start
            // every Add does nothing.
            bool res = p.Start();
            if(res)
            {
                iStrm = p.StandardInput.BaseStream;
            }
            open = true;
            OpenResult = res;
            return res;
        }
        public void Add(byte[] data)
        {
            if(iStrm!=null)
            {
                iStrm.Write(data, 0, data.Length);
            }
        }
        
        public async Task AddAsync(byte[] data)
        {
            if(iStrm!=null)
            {
                await iStrm.WriteAsync(data.AsMemory(0, data.Length));
            }
        }
        /// <summary>
        /// Reads the whole file into memory and writes it unchanged, so it must be in an image
        /// format ffmpeg can detect in the pipe.
        /// </summary>
        public void Add(string file)
        {
            if(iStrm!=null) 
            {
                var bytes = File.ReadAllBytes(file);
                iStrm.Write(bytes, 0, bytes.Length);
            }
        }
        public async Task AddAsync(string file)
        {
            if(iStrm!=null)
            {
                var bytes = await File.ReadAllBytesAsync(file);
                await iStrm.WriteAsync(bytes.AsMemory(0, bytes.Length));
            }
        }

        /// <summary>
        /// The input must close before the wait, because ffmpeg keeps reading until its input ends
        /// and waiting first would not return.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if(iStrm != null)
            {
                await iStrm.DisposeAsync();
            }
            if(p != null)
            {
                await p.WaitForExitAsync();
                p.Dispose();
            }
        }
        /// <summary>
        /// Same order as DisposeAsync but blocking instead of awaiting; p stays null if Open was
        /// never called.
        /// </summary>
        public void Dispose()
        {
            if (iStrm != null)
            {
                iStrm.Dispose();
            }
            if (p != null)
            {
                p.WaitForExit();
                p.Dispose();
            }
        }
    }
}
