/*
 * On startup this opens a borderless, fixed-size window centered on the screen. The window sizes
 * itself to a LauncherControl built with "BraveTorVersion", the window itself and false.
 */
using BraveTor.Launcher.Shared;
using System.Windows;

namespace BraveTor.Launcher
{
    public partial class App : Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Window window = new Window()
            {
                WindowStyle = WindowStyle.None,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };
            window.Content = new LauncherControl("BraveTorVersion", window, false);
            window.Show();
        }
    }
}
