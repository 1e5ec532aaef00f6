using System.Windows;

namespace AuroraLauncher {
    
    
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
