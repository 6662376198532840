// Stand-in for Emgu.CV's VideoCapture and for camera 0, a stand-in camera that is always there
// (the real Emgu.CV is not served here and these machines have no camera).
// Once started it grabs frames of a fixed size at the frames per second set, each one different
// from the one before, and raises ImageGrabbed for each.
using Emgu.CV.CvEnum;

namespace Emgu.CV
{
    public class VideoCapture : IDisposable
    {
        private const int BytesPerPixel = 3;

        private readonly object FrameLock = new();
        private byte[] Frame = Array.Empty<byte>();
        private double Fps = 30;
        private Thread? Grabber;
        private volatile bool Grabbing;

        public bool IsOpened { get; private set; } = true;
        public int Width { get; } = 64;
        public int Height { get; } = 48;

        public event EventHandler? ImageGrabbed;

        public bool Set(CapProp property, double value)
        {
            if (property != CapProp.Fps || value <= 0) return false;
            Fps = value;
            return true;
        }

        public double Get(CapProp property)
        {
            return property == CapProp.Fps ? Fps : 0;
        }

        public void Start()
        {
            if (Grabbing || !IsOpened) return;
            Grabbing = true;
            Grabber = new Thread(Grab) { IsBackground = true };
            Grabber.Start();
        }

        /// <summary>
        /// Stops grabbing; returns once the last ImageGrabbed handler has finished
        /// </summary>
        public void Stop()
        {
            Grabbing = false;
            Grabber?.Join();
            Grabber = null;
        }

        public bool Retrieve(Mat image)
        {
            lock (FrameLock)
            {
                if (Frame.Length == 0) return false;
                image.Data = (byte[])Frame.Clone();
                return true;
            }
        }

        public void Dispose()
        {
            Stop();
            IsOpened = false;
        }

        private void Grab()
        {
            var period = TimeSpan.FromSeconds(1 / Fps);
            var next = DateTime.UtcNow;
            for (byte count = 0; Grabbing; count++)
            {
                var frame = new byte[Width * Height * BytesPerPixel];
                for (int i = 0; i < frame.Length; i++)
                {
                    frame[i] = (byte)(count + i);
                }
                lock (FrameLock)
                {
                    Frame = frame;
                }
                ImageGrabbed?.Invoke(this, EventArgs.Empty);
                next += period;
                var wait = next - DateTime.UtcNow;
                if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            }
        }
    }
}
