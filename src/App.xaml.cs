using System.Windows;

namespace ValtaFen
{
    public partial class App : Application
    {
        private void App_Startup(object sender, StartupEventArgs e)
        {
            // setup window runs the update by itself for "/UPDATE"
            AppConfig.args = e.Args;
        }
    }
}
