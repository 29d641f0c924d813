/*
 * Connects to the first Kinect sensor when the window loads, enables its color, depth and skeleton
 * streams, and redraws on every AllFramesReady event. Each event shows the color frame in image1
 * and, in image2, a depth map colored by distance band with player pixels in gold. If a skeleton
 * is tracked, its bones are mapped from skeleton space through depth coordinates to 640x480 color
 * pixels and drawn over the color bitmap, which replaces image1's source. The handler returns
 * early on any missing frame, so the later steps are skipped for that event.
 */
using Microsoft.Kinect;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KinectSetup {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        const int skeletonCount = 6;
        /// <summary>
        /// Reused buffer that GetFirstSkeleton refills each frame; the search loop there reads
        /// skeletonCount entries, so the array length and the constant must match.
        /// </summary>
        Skeleton[] AllSkeletons = new Skeleton[skeletonCount];
        KinectSensor _sensor;

        public MainWindow() {
            InitializeComponent();
        }

        /// <summary>
        /// Only the first listed sensor is used. If none exists or it is not Connected, nothing is
        /// enabled or started and no frames ever arrive. The handler is attached before Start so
        /// the first frames are caught.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e){
            if (KinectSensor.KinectSensors.Count > 0)
            {
                _sensor = KinectSensor.KinectSensors[0];
            }
            if (_sensor != null && _sensor.Status == KinectStatus.Connected)
            {
                _sensor.ColorStream.Enable();
                _sensor.DepthStream.Enable();
                _sensor.SkeletonStream.Enable();
                _sensor.AllFramesReady += new EventHandler<AllFramesReadyEventArgs>(_sensor_AllFramesReady);
                _sensor.Start();
            }
        }

        private void _sensor_AllFramesReady(object sender, AllFramesReadyEventArgs e){
            BitmapSource colorBitmap;
            // Show RGB image
            using (ColorImageFrame colorFrame = e.OpenColorImageFrame()){
                // Returning here also skips the depth image and skeleton, so neither image changes
                // for this event.
                if (colorFrame == null)
                    return;

                byte[] color = new byte[colorFrame.PixelDataLength];
                colorFrame.CopyPixelDataTo(color);
                // Bgr32 uses 4 bytes per pixel, so a 640-pixel row is 2560 bytes.
                int stride = colorFrame.Width * 4;

                colorBitmap = BitmapSource.Create(
                    colorFrame.Width,
                    colorFrame.Height,
                    96, 96,
                    PixelFormats.Bgr32,
                    null,
                    color,
                    stride);
                // Shown now, but replaced further down by the skeleton overlay whenever a skeleton
                // is tracked.
                image1.Source = colorBitmap;
            }
            // Show Depth Image
            using (DepthImageFrame depthFrame = e.OpenDepthImageFrame()){
                if (depthFrame == null)
                    return;

                byte[] colorByte = GenerateColoredByte(depthFrame);

                int stride = depthFrame.Width * 4;
                var bitmap = BitmapSource.Create(
                    depthFrame.Width,
                    depthFrame.Height,
                    96, 96,
                    PixelFormats.Bgr32,
                    null,
                    colorByte,
                    stride);
                image2.Source = bitmap;

                // The skeleton is drawn inside the depth block because DrawLimb maps every joint
                // through depthFrame.
                Skeleton first = GetFirstSkeleton(e);
                if (first == null)
                    return;

                // colorBitmap is always assigned here, since a missing color frame returned
                // earlier.
                DrawSkeleton(first, depthFrame, bitmap, colorBitmap);
            }
        }

        /// <summary>
        /// Draws 19 bones over the color image, using a fixed 640x480 rectangle that matches the
        /// color format used for mapping in DrawLimb. Each call puts a dot only on its first joint,
        /// so hands and feet get a line end but no dot.
        /// </summary>
        private void DrawSkeleton(Skeleton first, DepthImageFrame depthFrame, BitmapSource depthBmp, BitmapSource colorBmp){
            DrawingGroup drawingGroup = new DrawingGroup();
            DrawingContext dc = drawingGroup.Open();
            dc.DrawImage(colorBmp, new Rect(0, 0, 640, 480));

            DrawLimb(first.Joints[JointType.Head], first.Joints[JointType.ShoulderCenter], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.ShoulderCenter], first.Joints[JointType.ShoulderLeft], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.ShoulderCenter], first.Joints[JointType.ShoulderRight], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.ShoulderLeft], first.Joints[JointType.ElbowLeft], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.ShoulderRight], first.Joints[JointType.ElbowRight], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.ElbowLeft], first.Joints[JointType.WristLeft], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.ElbowRight], first.Joints[JointType.WristRight], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.WristLeft], first.Joints[JointType.HandLeft], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.WristRight], first.Joints[JointType.HandRight], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.ShoulderCenter], first.Joints[JointType.Spine], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.Spine], first.Joints[JointType.HipCenter], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.HipCenter], first.Joints[JointType.HipLeft], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.HipCenter], first.Joints[JointType.HipRight], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.HipLeft], first.Joints[JointType.KneeLeft], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.HipRight], first.Joints[JointType.KneeRight], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.KneeLeft], first.Joints[JointType.AnkleLeft], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.KneeRight], first.Joints[JointType.AnkleRight], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.AnkleLeft], first.Joints[JointType.FootLeft], colorBmp, depthFrame, dc);
            DrawLimb(first.Joints[JointType.AnkleRight], first.Joints[JointType.FootRight], colorBmp, depthFrame, dc);

            // Closing the context commits the drawing commands to drawingGroup before it is
            // wrapped in an image.
            dc.Close();
            DrawingImage drawingImage = new DrawingImage(drawingGroup);
            image1.Source = drawingImage;
        }

        private void DrawLimb(Joint joint1, Joint joint2, BitmapSource colorBmp, DepthImageFrame depthFrame, DrawingContext dc){
            // Positions go from skeleton space to depth pixels, then to color pixels at 640x480,
            // so the lines line up with the background rectangle.
            DepthImagePoint depthPoint1 = depthFrame.MapFromSkeletonPoint(joint1.Position);
            DepthImagePoint depthPoint2 = depthFrame.MapFromSkeletonPoint(joint2.Position);

            ColorImagePoint colorPoint1 = depthFrame.MapToColorImagePoint(depthPoint1.X, depthPoint1.Y, ColorImageFormat.RgbResolution640x480Fps30);
            ColorImagePoint colorPoint2 = depthFrame.MapToColorImagePoint(depthPoint2.X, depthPoint2.Y, ColorImageFormat.RgbResolution640x480Fps30);

            double radius = 3;
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5),
                new Point(colorPoint1.X, colorPoint1.Y),
                new Point(colorPoint2.X, colorPoint2.Y));
            // A null brush draws only the outline, and a 10-wide pen on a radius of 3 makes it
            // look like a solid dot.
            dc.DrawEllipse(null, new Pen(new SolidColorBrush(Colors.Blue), 10),
                new Point(colorPoint1.X, colorPoint1.Y), radius, radius);
        }

        /// <summary>
        /// Returns the first Tracked skeleton in array order, not the nearest one, or null when the
        /// frame is missing or nobody is tracked. The result is an element of AllSkeletons, so the
        /// next call overwrites it.
        /// </summary>
        private Skeleton GetFirstSkeleton(AllFramesReadyEventArgs e){
            using (SkeletonFrame skeletonFrame = e.OpenSkeletonFrame()){
                if (skeletonFrame == null) {
                    return null;
                }

                skeletonFrame.CopySkeletonDataTo(AllSkeletons);

                //get first tracked skeleton
                for (int i = 0; i < skeletonCount; i++){
                    if (AllSkeletons[i].TrackingState == SkeletonTrackingState.Tracked){
                        return AllSkeletons[i];
                    }
                }
            }
            return null;
        }

        private void StopKinect(KinectSensor sensor){
            // The null check covers closing the window when no sensor was found.
            if (sensor != null){
                sensor.Stop();
                sensor.AudioSource.Stop();
            }
        }

        /// <summary>
        /// Each 16-bit depth value holds a player index in its low bits and the distance in
        /// millimetres above them. For example, raw 8003 gives player 8003 &amp; 7 = 3 and depth
        /// 8003 &gt;&gt; 3 = 1000, so it would be green but is painted gold.
        /// </summary>
        private byte[] GenerateColoredByte(DepthImageFrame depthframe) {
            short[] rawDepthData = new short[depthframe.PixelDataLength];
            depthframe.CopyPixelDataTo(rawDepthData);

            // Four bytes per pixel; the fourth byte of each pixel is never written and stays 0.
            Byte[] pixels = new byte[depthframe.Height * depthframe.Width * 4];

            const int BlueIndex = 0;
            const int GreenIndex = 1;
            const int RedIndex = 2;

            // Stops at whichever buffer ends first, so mismatched lengths cannot overrun either
            // array.
            for (int depthindex = 0, colorindex = 0; 
                depthindex < rawDepthData.Length 
                && colorindex < pixels.Length; 
                depthindex++, colorindex += 4) {
                int player = rawDepthData[depthindex] & DepthImageFrame.PlayerIndexBitmask;
                int depth = rawDepthData[depthindex] >> DepthImageFrame.PlayerIndexBitmaskWidth;

                // The three bands cover every value, so each pixel gets exactly one color: up to
                // 900 red, 901 to 2000 green, above 2000 blue. A depth of 0 falls in the red band.
                if (depth <= 900){
                    // close depth
                    pixels[colorindex + RedIndex] = 255;
                    pixels[colorindex + GreenIndex] = 0;
                    pixels[colorindex + BlueIndex] = 0;
                }
                if (depth > 900 && depth <= 2000){
                    // middle depth
                    pixels[colorindex + RedIndex] = 0;
                    pixels[colorindex + GreenIndex] = 255;
                    pixels[colorindex + BlueIndex] = 0;
                }
                if (depth > 2000){
                    // far away
                    pixels[colorindex + RedIndex] = 0;
                    pixels[colorindex + GreenIndex] = 0;
                    pixels[colorindex + BlueIndex] = 255;
                }
                // A pixel belonging to any player overrides its band color with gold.
                if (player > 0){
                    pixels[colorindex + BlueIndex] = Colors.Gold.B;
                    pixels[colorindex + GreenIndex] = Colors.Gold.G;
                    pixels[colorindex + RedIndex] = Colors.Gold.R;
                }
            }
            return pixels;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e){
            // Stops the sensor when the window closes.
            StopKinect(_sensor);
        }
    }
}
