// Stand-in for Emgu.CV's Mat (the real Emgu.CV is not served here): the bytes of one frame.
namespace Emgu.CV
{
    public class Mat : IDisposable
    {
        internal byte[] Data = Array.Empty<byte>();

        /// <summary>
        /// Only drops the bytes, unlike Emgu.CV, which frees native memory.
        /// </summary>
        public void Dispose()
        {
            Data = Array.Empty<byte>();
        }
    }
}
