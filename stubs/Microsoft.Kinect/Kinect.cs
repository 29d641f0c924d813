// Stand-in for the Kinect for Windows SDK 1.x (Microsoft.Kinect), a device's SDK that no registry
// serves. It holds only the members that the three programs call. Its one sensor is always
// Connected and, once started, sends about 30 empty frames a second: depth all 0, colour black,
// six skeletons none of them tracked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;

namespace Microsoft.Kinect
{
    public enum KinectStatus { Connected }

    public enum ColorImageFormat { RgbResolution640x480Fps30 }

    public enum SkeletonTrackingState { NotTracked, PositionOnly, Tracked }

    public enum JointType
    {
        HipCenter, Spine, ShoulderCenter, Head, ShoulderLeft, ElbowLeft, WristLeft, HandLeft,
        ShoulderRight, ElbowRight, WristRight, HandRight, HipLeft, KneeLeft, AnkleLeft, FootLeft,
        HipRight, KneeRight, AnkleRight, FootRight
    }

    public struct SkeletonPoint
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
    }

    public struct DepthImagePoint
    {
        public int X { get; set; }
        public int Y { get; set; }
    }

    public struct ColorImagePoint
    {
        public int X { get; set; }
        public int Y { get; set; }
    }

    public struct Joint
    {
        public JointType JointType { get; internal set; }
        public SkeletonPoint Position { get; set; }
    }

    public class JointCollection : IEnumerable<Joint>
    {
        private readonly Joint[] _joints = new Joint[20];

        internal JointCollection()
        {
            for (int i = 0; i < _joints.Length; i++)
                _joints[i].JointType = (JointType)i;
        }

        public Joint this[JointType jointType]
        {
            get { return _joints[(int)jointType]; }
            set { _joints[(int)jointType] = value; }
        }

        // An array's enumerator does not fail when an element is set during the loop.
        public IEnumerator<Joint> GetEnumerator() { return ((IEnumerable<Joint>)_joints).GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class Skeleton
    {
        public Skeleton() { Joints = new JointCollection(); }

        public JointCollection Joints { get; private set; }
        public SkeletonTrackingState TrackingState { get; set; }
    }

    public class ImageFrame<TPixel> : IDisposable
    {
        private readonly TPixel[] _data;

        public ImageFrame(int width, int height, TPixel[] data)
        {
            Width = width;
            Height = height;
            _data = data;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int PixelDataLength { get { return _data.Length; } }

        public void CopyPixelDataTo(TPixel[] pixelData) { Array.Copy(_data, pixelData, _data.Length); }

        public void Dispose() { }
    }

    public class DepthImageFrame : ImageFrame<short>
    {
        public const int PlayerIndexBitmask = 7;
        public const int PlayerIndexBitmaskWidth = 3;
        // Focal length in depth pixels of a 640x480 picture with a 57 degree wide view.
        private const float FocalLength = 571.4f;

        public DepthImageFrame(int width, int height, short[] data) : base(width, height, data) { }

        public DepthImagePoint MapFromSkeletonPoint(SkeletonPoint point)
        {
            if (point.Z <= 0)
                return new DepthImagePoint();
            return new DepthImagePoint
            {
                X = (int)Math.Round(320 + point.X * FocalLength / point.Z),
                Y = (int)Math.Round(240 - point.Y * FocalLength / point.Z)
            };
        }

        public ColorImagePoint MapToColorImagePoint(int depthX, int depthY, ColorImageFormat colorImageFormat)
        {
            return new ColorImagePoint { X = depthX, Y = depthY };
        }
    }

    public class ColorImageFrame : ImageFrame<byte>
    {
        public ColorImageFrame(int width, int height, byte[] data) : base(width, height, data) { }
    }

    public class SkeletonFrame : IDisposable
    {
        private readonly Skeleton[] _skeletons;

        public SkeletonFrame(Skeleton[] skeletons) { _skeletons = skeletons; }

        public void CopySkeletonDataTo(Skeleton[] skeletonData) { Array.Copy(_skeletons, skeletonData, _skeletons.Length); }

        public void Dispose() { }
    }

    public class AllFramesReadyEventArgs : EventArgs
    {
        private readonly DepthImageFrame _depth;
        private readonly ColorImageFrame _color;
        private readonly SkeletonFrame _skeleton;

        public AllFramesReadyEventArgs(DepthImageFrame depth, ColorImageFrame color, SkeletonFrame skeleton)
        {
            _depth = depth;
            _color = color;
            _skeleton = skeleton;
        }

        public DepthImageFrame OpenDepthImageFrame() { return _depth; }
        public ColorImageFrame OpenColorImageFrame() { return _color; }
        public SkeletonFrame OpenSkeletonFrame() { return _skeleton; }
    }

    public class KinectStream
    {
        internal bool IsEnabled { get; private set; }

        public void Enable() { IsEnabled = true; }
    }

    public class KinectAudioSource
    {
        public void Stop() { }
    }

    public class KinectSensor
    {
        private const int Width = 640, Height = 480;
        private Timer _timer;

        public static ReadOnlyCollection<KinectSensor> KinectSensors { get; } =
            new ReadOnlyCollection<KinectSensor>(new[] { new KinectSensor() });

        public KinectStatus Status { get { return KinectStatus.Connected; } }
        public KinectStream DepthStream { get; } = new KinectStream();
        public KinectStream ColorStream { get; } = new KinectStream();
        public KinectStream SkeletonStream { get; } = new KinectStream();
        public KinectAudioSource AudioSource { get; } = new KinectAudioSource();

        public event EventHandler<AllFramesReadyEventArgs> AllFramesReady;

        public void Start()
        {
            if (_timer != null)
                return;
            SynchronizationContext context = SynchronizationContext.Current;
            _timer = new Timer(_ =>
            {
                if (context == null) SendFrames(null);
                else context.Post(SendFrames, null);
            }, null, 0, 33);
        }

        public void Stop()
        {
            if (_timer != null)
                _timer.Dispose();
            _timer = null;
        }

        private void SendFrames(object state)
        {
            var handler = AllFramesReady;
            if (handler == null || _timer == null)
                return;
            var skeletons = new Skeleton[6];
            for (int i = 0; i < skeletons.Length; i++)
                skeletons[i] = new Skeleton();
            handler(this, new AllFramesReadyEventArgs(
                DepthStream.IsEnabled ? new DepthImageFrame(Width, Height, new short[Width * Height]) : null,
                ColorStream.IsEnabled ? new ColorImageFrame(Width, Height, new byte[Width * Height * 4]) : null,
                SkeletonStream.IsEnabled ? new SkeletonFrame(skeletons) : null));
        }
    }
}
