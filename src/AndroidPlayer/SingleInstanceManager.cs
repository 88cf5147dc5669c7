/*
 * The player's start. Runs the WPF application with the window of the device named by
 * --name <device> (the Device Manager starts the player that way); as a single instance, a later
 * start brings that window to the front instead.
 */
using System.Linq;
using Microsoft.VisualBasic.ApplicationServices;
using Mono.Options;

namespace Xamarin.AndroidPlayer
{
	public class SingleInstanceManager : WindowsFormsApplicationBase
	{
		System.Windows.Application app;

		public SingleInstanceManager ()
		{
			IsSingleInstance = true;
		}

		protected override bool OnStartup (StartupEventArgs e)
		{
			string name = null;
			new OptionSet () { { "name=", "Name of the device", x => name = x } }.Parse (e.CommandLine);
			var device = XAPSystemIO.InstalledDevices.First (x => x.Name == name);
			// The application exists before the window, whose constructor hooks Application.Current.
			this.app = new System.Windows.Application ();
			this.app.Run (new MainWindow (device));
			return false;
		}

		protected override void OnStartupNextInstance (StartupNextInstanceEventArgs e)
		{
			base.OnStartupNextInstance (e);
			this.app.Dispatcher.Invoke (() => this.app.MainWindow.Activate ());
		}
	}
}
