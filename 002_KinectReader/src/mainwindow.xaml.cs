/*
 * Plays back a recorded color video and depth video and draws a 2D skeleton, read from a text
 * file, over a fixed background image. Window_Loaded opens both captures and both text readers,
 * converts the background once and starts a DispatcherTimer paced by the color video's frame rate.
 * Each tick pulls one frame from each video into image1 and image2 through
 * CreateBitmapSourceFromBitmap, then consumes one line from each text file: the first becomes a 3D
 * Skeleton, the second is drawn into image3 by DrawSkeleton. Window_Closed stops the timer before
 * releasing the readers and captures.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.IO;
using System.Windows.Threading;
using System.Runtime.InteropServices;


using Microsoft.Kinect;
using Emgu.CV;
using Emgu.CV.Structure;



namespace KinectReader
{
    public partial class MainWindow : Window
    {
        Capture _captureColor;
        Capture _captureDepth;
        BitmapSource colorImageBmp;
        BitmapSource depthImageBmp;
        BitmapSource background;
        /// <summary>
        /// Assigned by the using blocks in the tick, so after each tick these hold already disposed
        /// images.
        /// </summary>
        Image<Bgr, byte> colorFrame;
        Image<Bgr, byte> depthFrame;
        /// <summary>
        /// sr1 feeds Read3DSkeletonFromTxt and sr2 feeds DrawSkeleton, one line each per tick.
        /// </summary>
        StreamReader sr1, sr2;
        double[] dataFile1;
        /// <summary>
        /// Flat x,y pairs: point k sits at indexes 2k and 2k+1. DrawSkeleton reads up to index 39,
        /// so a line needs at least 40 values.
        /// </summary>
        double[] skeleton2D;
        System.Drawing.Bitmap bmp;

        DispatcherTimer My_Time = new DispatcherTimer();

        Skeleton skeleton3D = new Skeleton();

        /// <summary>
        /// Releases the GDI bitmap handle created by Bitmap.GetHbitmap.
        /// </summary>
        [DllImport("gdi32")]
        private static extern int DeleteObject(IntPtr o);

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _captureColor = new Capture(@"C:\Lanvano\colorVideo.avi");
            _captureDepth = new Capture(@"C:\Lanvano\dephtVideo.avi");
            sr1 = new StreamReader(@"C:\Lanvano\skeleton3D.txt");
            sr2 = new StreamReader(@"C:\Lanvano\skeleton_norm.txt");
            // Loaded from the application's own directory, unlike the absolute paths above.
            bmp = new System.Drawing.Bitmap(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "black.bmp"), true);

            // CreateBitmapSourceFromBitmap disposes bmp, so only background is usable from here
            // on.
            background = CreateBitmapSourceFromBitmap(bmp);

            double fps = _captureColor.GetCaptureProperty(Emgu.CV.CvEnum.CAP_PROP.CV_CAP_PROP_FPS);

            My_Time.Tick += new EventHandler(My_Timer_Tick);
            // Interval in whole milliseconds: at 30 fps, (1 / 30) * 1000 = 33.3, truncated to 33
            // ms.
            My_Time.Interval = new TimeSpan(0, 0, 0, 0, (int)((1 / fps) * 1000));
            My_Time.Start();

        }

        private void My_Timer_Tick(object sender, EventArgs e)
        {
            using (colorFrame = _captureColor.QueryFrame())
            {
                // If the color video has ended, the depth video is not read either, so the two
                // stay frame-aligned.
                if (colorFrame == null)
                    return;

                // ToBitmap makes a new System.Drawing.Bitmap, which the conversion disposes.
                colorImageBmp = CreateBitmapSourceFromBitmap(colorFrame.ToBitmap(colorFrame.Width, colorFrame.Height));

                image1.Source = colorImageBmp;
            }

            using (depthFrame = _captureDepth.QueryFrame())
            {
                if (depthFrame == null)
                    return;

                depthImageBmp = CreateBitmapSourceFromBitmap(depthFrame.ToBitmap(depthFrame.Width, depthFrame.Height));

                image2.Source = depthImageBmp;


            }


            // The text files are read only after both videos return a frame. One line from each
            // file goes with one video frame, so an early return keeps the files in step with the
            // frames. When either file has no line left, the skeleton keeps its last picture.
            if (sr1.Peek() < 0 || sr2.Peek() < 0)
                return;
            dataFile1 = ReadTxtFile(sr1);
            skeleton3D = Read3DSkeletonFromTxt(dataFile1);
            skeleton2D = ReadTxtFile(sr2);

            DrawSkeleton(skeleton2D, background);

        }

        /// <summary>
        /// Walks the joints of a fresh Skeleton in the collection's enumeration order, taking three
        /// consecutive values as X, Y, Z for each: the first joint gets indexes 0 to 2, the next 3
        /// to 5, and so on.
        /// </summary>
        private Skeleton Read3DSkeletonFromTxt(double[] dataFile)
        {

            Skeleton skeleton = new Skeleton();
            SkeletonPoint skeletonPoint = new SkeletonPoint();
            Joint joint = new Joint();

            int j = 0;
            foreach (Joint joint1 in skeleton.Joints)
            {
                skeletonPoint.X = (float)dataFile[j];
                skeletonPoint.Y = (float)dataFile[j + 1];
                skeletonPoint.Z = (float)dataFile[j + 2];

                // Joint is a struct, so it is copied out, changed and written back; setting
                // Position on the copy alone would leave the collection unchanged.
                joint = skeleton.Joints[joint1.JointType];
                joint.Position = skeletonPoint;
                skeleton.Joints[joint1.JointType] = joint;

                j = j + 3;
            }

            return skeleton;

        }
        /// <summary>
        /// Takes ownership of the bitmap: it is disposed on every path except null input. Returns
        /// null on null input or on failure.
        /// </summary>
        private BitmapSource CreateBitmapSourceFromBitmap(System.Drawing.Bitmap bitmap)
        {
            if (bitmap == null)
                return null;
            IntPtr hBitmap = IntPtr.Zero;

            try
            {
                // GetHbitmap creates a GDI bitmap that the garbage collector does not free, so it
                // is deleted in finally.
                hBitmap = bitmap.GetHbitmap();
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions() );
            }
            catch
            {
                // A failed conversion stops playback, so no further ticks run.
                My_Time.Stop();
                return null;
            }
            finally
            {
                bitmap.Dispose();
                // Runs after the BitmapSource has been built, so the handle is freed only once WPF
                // no longer needs it.
                DeleteObject(hBitmap);
            }
        }

        private double[] ReadTxtFile(StreamReader sr)
        {
            // The timer tick calls this only while the file has a line left. Each call consumes
            // exactly one line.
            string line = sr.ReadLine();
            char[] delimiterChars = { '\t' };
            // RemoveEmptyEntries drops gaps from doubled or trailing tabs: "1.5\t\t2\t" gives
            // [1.5, 2].
            string[] words = line.Split(delimiterChars, System.StringSplitOptions.RemoveEmptyEntries);


            double[] data = new double[words.Length];
            for (int i = 0; i < words.Length; i++)
            {
                data[i] = Convert.ToDouble(words[i]);
            }

            return data;

        }


        /// <summary>
        /// Draws the background into a fixed 640 by 480 rectangle, then red bones between numbered
        /// points, then a yellow circle on each point.
        /// </summary>
        private void DrawSkeleton(double[] skeleton, BitmapSource colorBmp)
        {
            DrawingGroup skeletonDrawingGroup = new DrawingGroup();
            DrawingContext dc = skeletonDrawingGroup.Open();
            dc.DrawImage(colorBmp, new Rect(0,0,640,480) );

            double size = 3;

            // These four chains use point k = index / 2. First chain: 8, 14, 15, 2, 18, 6. Second:
            // 14, 16, 3, 19, 7. Third: 14, 17, 9, 10, 12, 0, 4. Fourth: 9, 11, 13, 1, 5. Point 14
            // joins three chains.
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[16], skeleton[17]), new Point(skeleton[28], skeleton[29]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[28], skeleton[29]), new Point(skeleton[30], skeleton[31]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[30], skeleton[31]), new Point(skeleton[4], skeleton[5]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[4], skeleton[5]), new Point(skeleton[36], skeleton[37]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[36], skeleton[37]), new Point(skeleton[12], skeleton[13]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[28], skeleton[29]), new Point(skeleton[32], skeleton[33]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[32], skeleton[33]), new Point(skeleton[6], skeleton[7]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[6], skeleton[7]), new Point(skeleton[38], skeleton[39]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[38], skeleton[39]), new Point(skeleton[14], skeleton[15]));

            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[28], skeleton[29]), new Point(skeleton[34], skeleton[35]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[34], skeleton[35]), new Point(skeleton[18], skeleton[19]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[18], skeleton[19]), new Point(skeleton[20], skeleton[21]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[20], skeleton[21]), new Point(skeleton[24], skeleton[25]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[24], skeleton[25]), new Point(skeleton[0], skeleton[1]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[0], skeleton[1]), new Point(skeleton[8], skeleton[9]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[18], skeleton[19]), new Point(skeleton[22], skeleton[23]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[22], skeleton[23]), new Point(skeleton[26], skeleton[27]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[26], skeleton[27]), new Point(skeleton[2], skeleton[3]));
            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), new Point(skeleton[2], skeleton[3]), new Point(skeleton[10], skeleton[11]));


            // Steps by two so each x,y pair gets one circle of radius size.
            for (int i = 0; i < skeleton.Length; i = i + 2)
                dc.DrawEllipse(null, new Pen(new SolidColorBrush(Colors.Yellow), 10), new Point(skeleton[i], skeleton[i + 1]), size, size);

            // Content written through the context is committed to the DrawingGroup only on Close,
            // so this must come before it is wrapped and shown.
            dc.Close();

            DrawingImage dImageSource = new DrawingImage(skeletonDrawingGroup);
            image3.Source = dImageSource;
        }


        /// <summary>
        /// Maps joint positions to pixels by scaling X by 320 and Y by 240, without offset: X 0.5,
        /// Y -0.25 gives (160, -60).
        /// </summary>
        private void DrawLimb(Joint joint1, Joint joint2, BitmapSource colorBmp, DrawingContext dc )
        {
            double[] jointPoint1 = new double[2];
            double[] jointPoint2 = new double[2];

            jointPoint1[0] = (joint1.Position.X * 320);
            jointPoint1[1] = (joint1.Position.Y * 240);

            jointPoint2[0] = (joint2.Position.X * 320);
            jointPoint2[1] = (joint2.Position.Y * 240);


            var skeletonPoint1 = new Point(jointPoint1[0], jointPoint1[1]);
            var skeletonPoint2 = new Point(jointPoint2[0], jointPoint2[1]);

            dc.DrawLine(new Pen(new SolidColorBrush(Colors.Red), 5), skeletonPoint1, skeletonPoint2);

        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Stopped first so no tick reads from a reader or capture that has been closed.
            My_Time.Stop();
            sr1.Close();
            sr2.Close();
            _captureColor.Dispose();
            _captureDepth.Dispose();
        }

    }
}
