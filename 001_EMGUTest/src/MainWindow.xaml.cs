/*
 * When the window loads, creates a HandAnalyzer for the first Kinect sensor and binds the grid to
 * it, so its images and mean finger count are shown. The two buttons start or stop its presence
 * timer.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Kinect;

namespace EMGUTest
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private KinectSensor _sensor;
        private HandAnalyzer _ha;

        public MainWindow()
        { 
            InitializeComponent();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Uses the first sensor; with none attached, there is nothing to analyze.
            if (KinectSensor.KinectSensors.Count == 0) return;
            _sensor = KinectSensor.KinectSensors[0];
            _ha = new HandAnalyzer(_sensor);
            myGrid.DataContext = _ha;
        }

        private void button1_Click(object sender, RoutedEventArgs e)
        {
            // If no sensor was found, _ha stays null and the click does nothing.
            if (_ha != null) _ha.Start();
        }

        private void stop_click(object sender, RoutedEventArgs e)
        {
            if (_ha != null) _ha.Stop();
        }
    }
}
