/*
 * Application class whose startup handler is empty, so startup adds no behaviour of its own.
 */
using System.Windows;

namespace WpfApp5
{
    public partial class App : System.Windows.Application
    {
        private void Application_Startup(object sender, StartupEventArgs e)
        {
        }

    }
}
