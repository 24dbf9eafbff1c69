/*
 * The program's start: the application's resources (the theme, the font and the font size the
 * settings window uses) come from App.xaml, and the start opens the main window, which loads the
 * settings.
 */
using System.Windows;

namespace truNC
{
    /// <summary>The truNC application.</summary>
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            MainWindow = new MainWindow();
            MainWindow.Show();
        }
    }
}
