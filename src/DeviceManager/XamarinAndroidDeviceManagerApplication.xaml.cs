/*
 * WPF application that shows the main window at startup. Activate brings that window to the front
 * for a forwarded launch, restoring it if minimized, and throws the single-instance exception when
 * no window exists yet.
 */
using System.Windows;
using Microsoft.VisualBasic.ApplicationServices;

namespace Xamarin.AndroidPlayer
{
    public class XamarinAndroidDeviceManagerApplication : Application
    {
        protected override void OnStartup (System.Windows.StartupEventArgs e)
        {
            base.OnStartup (e);
            var mainWindow = new MainWindow ();
            mainWindow.Show ();
        }

        public void Activate ()
        {
            if (this.MainWindow == null) {
                throw new CantStartSingleInstanceException ("Failed to activate main window as it was null.");
            }

            if (this.MainWindow.WindowState == WindowState.Minimized) {
                this.MainWindow.WindowState = WindowState.Normal;
            }

            this.MainWindow.Activate ();
        }
    }
}
