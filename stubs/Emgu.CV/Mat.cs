// Stand-in for Emgu.CV's Mat (the real Emgu.CV is not served here): the bytes of one frame.
namespace Emgu.CV
{
    public class Mat
    {
        internal byte[] Data = Array.Empty<byte>();
    }
}
