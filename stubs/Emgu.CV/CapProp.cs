// Stand-in for Emgu.CV's capture properties (the real Emgu.CV is not served here).
namespace Emgu.CV.CvEnum
{
    public enum CapProp
    {
        Fps,
    }
}
