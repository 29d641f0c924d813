using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Microsoft.Kinect;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Emgu.CV;
using Emgu.CV.Structure;
using System.Windows;
using System.Windows.Media;
using Emgu.CV.CvEnum;
using System.Drawing;



namespace EMGUTest
{
    /// <summary>
    /// Colours depth frames for preview and, once a hand has stayed in the upper-left third, draws
    /// fingertips and the hull from that region.
    /// </summary>
    class HandAnalyzer : INotifyPropertyChanged
    {
        KinectSensor _sensor;

        private byte[] _pixels;
        private int _stride;

        private int _secondsOfHandPresence = 0;
        private bool _handPresent = false;

        private BitmapSource _origImage = null;
        private Image<Bgr, Byte> _cvImage = null;
        private BitmapSource _finalImage = null;
        private Image<Gray, Byte> _filteredHandImage = null;
        private Image<Gray, Byte> _cvImageGray = null;
        private Image<Bgr, Byte> _supportFrame = null;
        public Int32 MeanNumber { get {return _meanNumber;}
                                  set { _meanNumber = value; OnPropertyChanged("MeanNumber"); } }
        private DispatcherTimer _myLeftHandTimer;

        /// <summary>
        /// Must be empty when FindTheNumbers starts; it is cleared after drawing.
        /// </summary>
        private List<MCvConvexityDefect> finalArray = new List<MCvConvexityDefect>();

        private Seq<System.Drawing.Point> hull;
        private Seq<MCvConvexityDefect> _defects;

        private int _meanNumber = 0;

        /// <summary>
        /// Ring of 20 finger counts; MeanNumber changes once every 20 frames that kept at least one
        /// fingertip.
        /// </summary>
        private int[] _history = new int[20];
        private int _countHistory = 0;
        private int _frameNumber = 0;

        public BitmapSource OriginalImage {
            get {
                return _origImage;
            }
            private set {
                _origImage = value;
                OnPropertyChanged("OriginalImage");
            } 

        }
        public BitmapSource FinalImage
        {
            get
            {
                return _finalImage;
            }
            private set
            {
                _finalImage = value;
                OnPropertyChanged("FinalImage");
            } 
        }

        public HandAnalyzer(KinectSensor ks)
        {
            _sensor = ks;

            // Frames are only subscribed when the sensor reports Connected at construction.
            if (_sensor.Status == KinectStatus.Connected)
            {
                _sensor.DepthStream.Enable();
                _sensor.AllFramesReady += _sensor_AllFramesReady;
                _sensor.Start();
            }
            // 640×480 matches the default depth resolution.
            _supportFrame = new Image<Bgr, byte>(new System.Drawing.Size(640,480));
            _myLeftHandTimer = new DispatcherTimer();
            // One-second ticks make _secondsOfHandPresence a count of seconds.
            _myLeftHandTimer.Interval = new TimeSpan(0, 0, 0, 1);
            _myLeftHandTimer.Tick += _myLeftHandTimer_Tick;
        }

        // Calls the event onPropertyChanged, used for refreshing the images
        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public void Start()
        {
            _myLeftHandTimer.Start();
        }

        /// <summary>
        /// Analysis halts, but the depth preview keeps updating because the frame handler stays
        /// attached.
        /// </summary>
        public void Stop()
        {
            _myLeftHandTimer.Stop();
            _handPresent = false;
            _secondsOfHandPresence = 0;
        }

        // This timer is useful to recognise if you left the hand area
        private void _myLeftHandTimer_Tick(object sender, EventArgs e)
        {
            checkTheUpperLeftArea();
        }
        // This event is fired when all the frames are ready
        private void _sensor_AllFramesReady(object sender, AllFramesReadyEventArgs e)
        {
            // The frame can be null when it was skipped; disposing returns its buffer to the
            // sensor.
            using (DepthImageFrame frame = e.OpenDepthImageFrame())
            {
                if (frame != null)
                {
                    // We generate the colored frame of the captured image
                    _pixels = ImageSupport.GenerateColorBytes(frame);
                    //We generate the size of the streaming video frame
                    _stride = frame.Width * 4;
                    // Stride is width × 4 for Bgr32, e.g. 2560 for 640 pixels.
                    OriginalImage = BitmapSource.Create(frame.Width, frame.Height, 96, 96,
                        PixelFormats.Bgr32, null, _pixels, _stride);    //We create the bitmapsource element from the frame parameters
                    _cvImage = ImageSupport.GetImage(OriginalImage);    //Then from a bitmapsource to an EMGU Image
                    _cvImageGray = _cvImage.Convert<Gray, Byte>();      //We transfrom the image to a greyscale in order to modify it

                    if (_handPresent)
                        FindTheNumbers();                               //We analyze the image searching for defects
                }
            }
        }
        private void FindTheNumbers()
        {
            using (MemStorage stor = new MemStorage())
            {
                // Erode then dilate removes specks and closes gaps before edge detection; the crop
                // to the upper-left third (213×160 for 640×480) is the same area
                // checkTheUpperLeftArea watches.
                _filteredHandImage = _cvImageGray.Erode(2).Dilate(4).Canny(new Gray(10), new Gray(10))      //We make the image filter
                                                 .Copy(new System.Drawing.Rectangle(new System.Drawing.Point(0, 0),
                                                           new System.Drawing.Size(_cvImageGray.Width / 3, _cvImageGray.Height / 3)));  //We copy that part of the image

                // Only the first contour returned is approximated; the others in the list are not
                // examined.
                Contour<System.Drawing.Point> allContours = _filteredHandImage.FindContours(         //We find the contour of the hand
                    Emgu.CV.CvEnum.CHAIN_APPROX_METHOD.CV_CHAIN_APPROX_NONE,
                    Emgu.CV.CvEnum.RETR_TYPE.CV_RETR_LIST
                   );
                if (allContours == null) return;    // No edge in the region, so no hand to analyze
                // Tolerance is 0.25% of the perimeter, e.g. 2 px for an 800 px outline.
                Contour<System.Drawing.Point> approxPoly = allContours.ApproxPoly(allContours.Perimeter * 0.0025, stor); //Approximation of the contour

                hull = approxPoly.GetConvexHull(Emgu.CV.CvEnum.ORIENTATION.CV_CLOCKWISE, stor); //Convex hull
                _defects = approxPoly.GetConvexityDefacts(stor, Emgu.CV.CvEnum.ORIENTATION.CV_CLOCKWISE);   //Finds the defect on the contour

                // We found this rect in order to not recognise obstacles, like the arm or the hand less fingers
                // It's like an inner hull, 10px less that the original hull
                Rectangle innerRect = new Rectangle(hull.BoundingRectangle.X + (10),
                                                     hull.BoundingRectangle.Y + (20),
                                                     hull.BoundingRectangle.Width - (20),
                                                     hull.BoundingRectangle.Height - (20));
                // Keeps defects whose end point lies outside the inner rectangle and in the upper
                // two-thirds of the hull box. With hull box Y=10 and Height=90, the inner
                // rectangle starts at Y=30 and the cutoff is y < 70.
                for (int i = 0; i < _defects.Total; i++)    //For each defect found
                {
                    if (!InsidePoint(_defects[i].EndPoint.X, _defects[i].EndPoint.Y, innerRect) &&
                        _defects[i].EndPoint.Y < (hull.BoundingRectangle.Y + (2 * (hull.BoundingRectangle.Height / 3))))
                    {
                        finalArray.Add(_defects[i]);
                    }
                }
                // Neighbouring end points closer than 50 px count as one finger, so the earlier of
                // the pair is removed.
                for (int j = 0; j < finalArray.Count - 1; j++) //For each defects found
                                                                //we analyze if the end points of the possible two different fingers
                                                                //are not too close. In this case we delete one of the end points
                {
                    if (Math.Sqrt(Math.Pow(finalArray[j + 1].EndPoint.X - finalArray[j].EndPoint.X, 2) +
                        Math.Pow(finalArray[j + 1].EndPoint.Y - finalArray[j].EndPoint.Y, 2)) < 50)
                    {
                        finalArray.Remove(finalArray[j]);
                        j--;    // The next point moved to j, so it is compared too
                    }
                }
                for (int j = 0; j < finalArray.Count - 1; j++)  //For each defects found
                                                                // Same as before, but in this case we analyze the starting point
                {
                    if (Math.Sqrt(Math.Pow(finalArray[j + 1].StartPoint.X - finalArray[j].StartPoint.X, 2) +
                        Math.Pow(finalArray[j + 1].StartPoint.Y - finalArray[j].StartPoint.Y, 2)) < 50)
                    {
                        finalArray.Remove(finalArray[j]);
                        j--;    // The next point moved to j, so it is compared too
                    }
                }

                // Frames with no fingertip never enter the history. The decimal cast avoids
                // integer division, and the result rounds up: a sum of 61 gives 3.05, which
                // becomes 4.
                if (finalArray.Count > 0)       // We datch 20 frame and calculate the mean number of fingers
                {                               // to have a more stable result
                    _history[_countHistory] = finalArray.Count;
                    _countHistory++;

                    // Wrapping to 0 overwrites the oldest counts.
                    if (_countHistory == _history.Length)
                    {
                        this.MeanNumber = (Int32)Math.Ceiling((Decimal)_history.Sum() / _history.Length);
                        _countHistory = 0;
                    }
                }
               // Drawing on the cropped edge image keeps the defect coordinates valid without an
               // offset.
               _supportFrame = _filteredHandImage.Convert<Bgr, Byte>(); //generate the final frame
                
                // With no fingertip kept, FinalImage keeps its previous picture.
                if (finalArray.Count > 0)
                {
                    for (int i = 0; i < finalArray.Count; i++)
                    {
                        _supportFrame.Draw(new CircleF(finalArray[i].EndPoint, 3), new Bgr(System.Drawing.Color.SkyBlue), 3);
                    }

                    finalArray.Clear();
                    _supportFrame.Draw(hull, new Bgr(System.Drawing.Color.Red), 3);

                    FinalImage = ImageSupport.ToBitmapSource(_supportFrame.Copy());
                }
            }
        }

        private void DrawTheNumbers()
        {
            _supportFrame = _filteredHandImage.Convert<Bgr, Byte>();
                                              if (finalArray.Count > 0)
                                              {
                                                  for (int i = 0; i < finalArray.Count; i++)
                                                  {
                                                      _supportFrame.Draw(new CircleF(finalArray[i].EndPoint, 3), new Bgr(System.Drawing.Color.SkyBlue), 3);
                                                  }
                                                  _supportFrame.Draw(hull, new Bgr(System.Drawing.Color.Red), 3);
                                                  FinalImage = ImageSupport.ToBitmapSource(_supportFrame);
                                                  finalArray.Clear();
                                              }
        }

        /// <summary>
        /// Runs on each timer tick. Any nonzero grey pixel in the upper-left third counts as
        /// presence for that second, and the first one found ends the scan. A tick with none resets
        /// the count. _handPresent becomes true at the fifth second and stays true until Stop.
        /// </summary>
        private void checkTheUpperLeftArea()
        {
            if (_cvImageGray == null) return;                                                   // no depth frame yet
            for (int y = 0; y < _cvImageGray.Height / 3; y++)                                   // we analyze the upper left corner
            {
                for (int x = 0; x < _cvImageGray.Width / 3; x++)                                // if there are change, and for more than 5 seconds
                {                                                                               // then we say there is a hand
                    if (_cvImageGray.Data[y, x, 0] != 0)
                    {
                        _secondsOfHandPresence++;
                        if (_secondsOfHandPresence == 5) _handPresent = true;
                        return;
                    }
                }
            }
            _secondsOfHandPresence = 0;
        }

        // Tells us if the point is in the specified rectangle
        private bool InsidePoint(int x, int y, Rectangle theRect)
        {
            // X edges are exclusive while Y edges are inclusive.
            return ((x > theRect.X && x < theRect.X + theRect.Width) &&
                     (y >= theRect.Y && y <= theRect.Y + theRect.Height));
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
    }
}
