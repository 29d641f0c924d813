// This project's replacement for Emgu CV 2.x: the colour types and small structures that the
// programs use, written from their callers.
using System.Drawing;

namespace Emgu.CV
{
    /// <summary>
    /// A pixel colour; Channels holds one value a channel, in the order an Image stores them.
    /// </summary>
    public interface IColor
    {
        double[] Channels { get; }
    }
}

namespace Emgu.CV.Structure
{
    public struct Bgr : IColor
    {
        private readonly double _blue, _green, _red;

        public Bgr(Color color)
        {
            _blue = color.B;
            _green = color.G;
            _red = color.R;
        }

        public double[] Channels { get { return new[] { _blue, _green, _red }; } }
    }

    public struct Gray : IColor
    {
        private readonly double _intensity;

        public Gray(double intensity) { _intensity = intensity; }

        public double[] Channels { get { return new[] { _intensity }; } }
    }

    public struct CircleF
    {
        public CircleF(PointF center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        public PointF Center;
        public float Radius;
    }

    public struct MCvConvexityDefect
    {
        public Point StartPoint;
        public Point EndPoint;
        public Point DepthPoint;
        public float Depth;
    }
}

namespace Emgu.CV.CvEnum
{
    public enum CHAIN_APPROX_METHOD { CV_CHAIN_APPROX_NONE = 1 }

    public enum RETR_TYPE { CV_RETR_LIST = 1 }

    public enum ORIENTATION { CV_CLOCKWISE = 1 }

    public enum CAP_PROP { CV_CAP_PROP_FPS = 5 }
}
