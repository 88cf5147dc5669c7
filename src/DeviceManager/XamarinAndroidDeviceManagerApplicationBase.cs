/*
 * Program entry and single-instance host. Main checks VirtualBox and parses the command line. It
 * then either installs a device from a zip and exits, or runs the WPF application through the
 * Visual Basic single-instance framework. A later launch is routed to OnStartupNextInstance, which
 * brings the existing window forward. If the new launch can't connect to the running instance, the
 * user may kill the unresponsive processes, and the start is tried once more.
 */
using System;
using System.Linq;
using Microsoft.VisualBasic.ApplicationServices;
using Mono.Options;

namespace Xamarin.AndroidPlayer {
    public class XamarinAndroidDeviceManagerApplicationBase : WindowsFormsApplicationBase
    {
        /// <summary>
        /// Set in OnStartup. OnStartupNextInstance relies on it to reach the running WPF
        /// application.
        /// </summary>
        XamarinAndroidDeviceManagerApplication app;

        public XamarinAndroidDeviceManagerApplicationBase ()
        {
            // Makes later launches signal this instance instead of starting on their own.
            IsSingleInstance = true;
        }

        protected override bool OnStartup (StartupEventArgs e)
        {
            this.app = new XamarinAndroidDeviceManagerApplication();
            this.app.Run ();
            // app.Run blocks until the WPF application shuts down. Returning false then stops the
            // base framework from starting its own Windows Forms run.
            return false;
        }

        protected override void OnStartupNextInstance (StartupNextInstanceEventArgs e)
        {
            base.OnStartupNextInstance(e);
            try {
                // Activate throws CantStartSingleInstanceException when no main window exists yet.
                this.app.Activate ();
            }  catch (CantStartSingleInstanceException) {
                WinUtils.ExitFromSingleInstanceFailure ();
            }
        }

        [STAThread]
        public static void Main (string[] args)
        {
            WinUtils.CheckVBox ();
            var application = new XamarinAndroidDeviceManagerApplicationBase ();
            bool install = false;
            string zipfile = null;
            string name = null;
            string cls = null;
            try
            {
                // "install" has no "=", so it is a flag whose argument is non-null when present.
                // The other options take a value; Mono.Options accepts the "/" prefix shown in the
                // usage text.
                var p = new OptionSet () {
                  { "install" ,  "Install a zipfile", arg => install = arg != null },
                  { "zip=" , "Path to the zip to install", arg => zipfile = arg },
                  { "name=" , "Name of the thing", arg => name = arg },
                  { "class=", "Name of the class in the manifest", x => cls = x },
                };
                p.Parse(args);
            }
            catch (OptionException)
            {
                Console.WriteLine("Format for installing a device is 'DeviceManager.exe /install /zip=myDevice.zip /name=\"MyDevice\" /class=\"Nexus 4\"'");
                Environment.Exit(1);
            }

            // Every branch of the install path ends in Environment.Exit, so an install run never
            // reaches application.Run.
            if (install)
            {
                if (zipfile == null || name == null || cls == null)
                {
                    Console.WriteLine("Format for installing a device is 'DeviceManager.exe /install /zip=myDevice.zip /name=\"MyDevice\" /class=\"Nexus 4\"'");
                    Environment.Exit(1);
                }
                Console.WriteLine("Installing Device, DO NOT INTERRUPT THIS PROCESS OR BAD THINGS WILL HAPPEN");
                try
                {
                    // A failed manifest download is swallowed, so the class lookup below uses
                    // whatever XAPSystemIO.Manifest already holds.
                    XAPSystemIO.DownloadManifest();
                }
                catch { }

                var zipInfo = XAPSystemIO.GetZipInfo(zipfile);

                // First matches the class name exactly. If none matches, it throws outside any
                // try, which ends the process.
                var parentClass = XAPSystemIO.Manifest.DeviceClasses.First(x => x.Name == cls);

                XAPSystemIO.VerifyDeviceName(name);
                // at this point, everything is verified, but we're going to setup a cancel handler to remove the entire device if 
                // the user presses ctrl+c.
                try
                {
                    // Registered only after validation, so Ctrl+C during CreateDevice removes the
                    // partly created device before exiting with code 1.
                    Console.CancelKeyPress += (object sender, ConsoleCancelEventArgs e) =>
                    {
                        XAPSystemIO.RemoveNamedDevice(name);
                        Environment.Exit(1);
                    };
                    XAPSystemIO.CreateDevice(zipInfo, parentClass, name, zipfile);
                }
                catch
                {
                    // Any failure while creating the device also removes it, so no half-installed
                    // device is left registered.
                    XAPSystemIO.RemoveNamedDevice(name);
                    Environment.Exit(1);
                }
                Environment.Exit(0);
            }

            try {
                // Throws CantStartSingleInstanceException when this launch can't hand off to an
                // existing instance.
                application.Run (args);
            } catch (CantStartSingleInstanceException e) {
                Logger.Log ("Failed to connect to existing instance {0}{1}", Environment.NewLine, e.ToString ());
                var result = WinUtils.QuestionUser (
                    "Unable to connect to existing instance", 
                    "There may be an unresponsive copy of Xamarin Android Player running in the background." + 
                    Environment.NewLine + 
                    Environment.NewLine +
                    "Do you want Xamarin Android Player to attempt to kill the unresponsive processes and attempt to start-up again?",
                    "Xamarin Android Player", 
                    AlertUserDialogButton.OKCancel);
                // After the user agrees, the processes are killed and startup is retried exactly
                // once; a second failure exits.
                if (result == true) {
                    Logger.Log ("Killing unresponsive instance");
                    WinUtils.KillUnresponsive ();
                    try {
                        application.Run (args);    
                    } catch (CantStartSingleInstanceException e2) {
                        Logger.Log ("Failed to connect to existing instance after killing unresponsive.{0}{1}", Environment.NewLine, e2.ToString ());
                        WinUtils.ExitFromSingleInstanceFailure ();
                    } 
                 
                } else {
                    WinUtils.ExitFromSingleInstanceFailure ();
                }     

            }
        }
    }
}
