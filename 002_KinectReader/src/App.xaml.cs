using System.Windows;

namespace KinectReader
{
    public partial class App : Application
    {
    }
}
