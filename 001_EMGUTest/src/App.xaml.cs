using System.Windows;

namespace EMGUTest {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
