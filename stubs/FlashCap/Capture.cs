// Stand-in for FlashCap (not served here): a camera is a device that cannot be had here, so the
// list of capture devices is empty and the join page reports that no camera was found. The types
// carry the members the join page calls.
namespace FlashCap
{
    public enum PixelFormats { Unknown, RGB24, RGB32, ARGB32, JPEG, YUYV, UYVY, NV12 }

    public sealed class VideoCharacteristics
    {
        public PixelFormats PixelFormat { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
    }

    public sealed class PixelBuffer
    {
        private readonly byte[] _image;
        public PixelBuffer(byte[] image) => _image = image;

        /// <summary>The frame as an image file (bitmap or JPEG).</summary>
        public byte[] ExtractImage() => _image;
    }

    public sealed class PixelBufferScope
    {
        public PixelBufferScope(PixelBuffer buffer) => Buffer = buffer;
        public PixelBuffer Buffer { get; }
    }

    public abstract class CaptureDevice : IDisposable
    {
        public abstract Task StartAsync();
        public abstract Task StopAsync();
        public virtual void Dispose() { }
    }

    public abstract class CaptureDeviceDescriptor
    {
        public VideoCharacteristics[] Characteristics { get; init; } = [];

        public abstract Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics,
            Func<PixelBufferScope, Task> frameArrived);
    }

    public sealed class CaptureDevices
    {
        public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() => [];
    }
}
