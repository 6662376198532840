// Stand-in for Emgu.CV's VideoWriter (the real Emgu.CV is not served here).
// Not an MPEG-4 encoder: it writes a short header (fourcc, fps, width, height), then every frame it is given, plain.
using System.Drawing;

namespace Emgu.CV
{
    public class VideoWriter : IDisposable
    {
        private readonly BinaryWriter Output;

        /// <summary>
        /// isColor is ignored here; Emgu.CV passes it to OpenCV.
        /// </summary>
        public VideoWriter(string fileName, int fourcc, double fps, Size frameSize, bool isColor)
        {
            Output = new BinaryWriter(File.Create(fileName));
            Output.Write(fourcc);
            Output.Write(fps);
            Output.Write(frameSize.Width);
            Output.Write(frameSize.Height);
        }

        public static int Fourcc(char c1, char c2, char c3, char c4)
        {
            return c1 | c2 << 8 | c3 << 16 | c4 << 24;
        }

        public void Write(Mat frame)
        {
            Output.Write(frame.Data);
        }

        public void Dispose()
        {
            Output.Dispose();
        }
    }
}
