// Stand-in for the FlashCap camera library, which no registry here serves; these machines have no
// camera. Its one camera is a folder of image files named by TIMELAPSE_CAMERA_DIR: once started,
// it hands each file's encoded bytes, in name order and looping, to the callback at its format's
// frame rate. With the variable unset, no camera is listed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace FlashCap
{
    public delegate void PixelBufferArrivedDelegate(PixelBufferScope bufferScope);

    public class CaptureDevices
    {
        public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors()
        {
            // Unlike FlashCap, whose EnumerateDescriptors lists the machine's capture devices,
            // this yields at most one descriptor, and none when TIMELAPSE_CAMERA_DIR is empty or
            // names a folder that does not exist.
            var folder = Environment.GetEnvironmentVariable("TIMELAPSE_CAMERA_DIR");
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                yield return new CaptureDeviceDescriptor(folder);
            }
        }
    }

    public class CaptureDeviceDescriptor
    {
        readonly string folder;

        internal CaptureDeviceDescriptor(string folder)
        {
            this.folder = folder;
            this.Characteristics = new[] { new VideoCharacteristics("Image files", 10) };
        }

        public string Name => $"Image folder ({this.folder})";

        public VideoCharacteristics[] Characteristics { get; }

        public Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics, PixelBufferArrivedDelegate pixelBufferArrived) =>
            Task.FromResult(new CaptureDevice(this.folder, characteristics, pixelBufferArrived));
    }

    public class VideoCharacteristics
    {
        public VideoCharacteristics(string description, int framesPerSecond)
        {
            this.Description = description;
            this.FramesPerSecond = framesPerSecond;
        }

        public string Description { get; }

        public int FramesPerSecond { get; }

        public override string ToString() => $"{this.Description}, {this.FramesPerSecond} fps";
    }

    public class CaptureDevice : IDisposable
    {
        readonly string folder;
        readonly VideoCharacteristics characteristics;
        readonly PixelBufferArrivedDelegate pixelBufferArrived;
        volatile bool running;

        internal CaptureDevice(string folder, VideoCharacteristics characteristics, PixelBufferArrivedDelegate pixelBufferArrived)
        {
            this.folder = folder;
            this.characteristics = characteristics;
            this.pixelBufferArrived = pixelBufferArrived;
        }

        public void Start()
        {
            this.running = true;
            var thread = new Thread(() =>
            {
                var files = Directory.GetFiles(this.folder).OrderBy(f => f, StringComparer.Ordinal).ToArray();
                for (var i = 0; this.running && files.Length > 0; i = (i + 1) % files.Length)
                {
                    this.pixelBufferArrived(new PixelBufferScope(new PixelBuffer(File.ReadAllBytes(files[i]))));
                    Thread.Sleep(1000 / this.characteristics.FramesPerSecond);
                }
            }) { IsBackground = true };
            thread.Start();
        }

        /// <summary>
        /// No frame is handed on after Stop; Start hands them again.
        /// </summary>
        public void Stop() => this.running = false;

        public void Dispose() => this.Stop();
    }

    public class PixelBuffer
    {
        byte[]? image;

        internal PixelBuffer(byte[] image)
        {
            this.image = image;
        }

        public ArraySegment<byte> ReferImage() =>
            new ArraySegment<byte>(this.image ?? throw new ObjectDisposedException(nameof(PixelBuffer)));

        internal void Release() => this.image = null;
    }

    public class PixelBufferScope
    {
        internal PixelBufferScope(PixelBuffer buffer)
        {
            this.Buffer = buffer;
        }

        public PixelBuffer Buffer { get; }

        public void ReleaseNow() => this.Buffer.Release();
    }
}

namespace FlashCap.Utilities
{
    public static class ArraySegmentExtension
    {
        public static Stream AsStream(this ArraySegment<byte> segment) =>
            new MemoryStream(segment.Array!, segment.Offset, segment.Count, false);
    }
}
