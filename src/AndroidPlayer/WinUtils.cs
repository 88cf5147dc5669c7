/*
 * Windows helpers shared by the Device Manager and the player: message boxes, the VirtualBox and
 * networking checks made at start, the player version check against the manifest, killing
 * unresponsive copies of the running program, key maps read from embedded XML resources, and WMI
 * queries for virtualised hosts and Hyper-V.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Xml.Linq;

namespace Xamarin.AndroidPlayer
{
	public static class ApplicationInfo
	{
		public const string ApplicationName = "Xamarin Android Player";
	}

	public static class WinUtils
	{
		const string ProductName = ApplicationInfo.ApplicationName;

		/// <summary>
		/// Exits with code 1 after telling the user when VBoxManage can't be found.
		/// </summary>
		public static void CheckVBox ()
		{
			try {
				VBoxIO.FindVBoxManageCommand ();
			} catch (VirtualBoxException e) {
				InformUser ("VirtualBox not found", e.Message + " Please install VirtualBox and try again.", ProductName, true);
				Environment.Exit (1);
			}
		}

		public static void ExitFromSingleInstanceFailure ()
		{
			InformUser ("Unable to connect to existing instance", "Please check Task Manager and close any running instances of " + ProductName + " and then try again.", ProductName, true);
			Environment.Exit (1);
		}

		/// <summary>
		/// True when the user presses OK.
		/// </summary>
		public static bool QuestionUser (string title, string message, string caption, AlertUserDialogButton buttons = AlertUserDialogButton.OKCancel)
		{
			var result = MessageBox.Show (message, caption + " - " + title, buttons == AlertUserDialogButton.OK ? MessageBoxButton.OK : MessageBoxButton.OKCancel, MessageBoxImage.Question);
			return result == MessageBoxResult.OK;
		}

		/// <summary>
		/// A message given a key is shown once: a file of that name in the support folder
		/// remembers that it was seen.
		/// </summary>
		public static void InformUser (string title, string message, string caption, bool isError = false, string key = null)
		{
			string seen = key == null ? null : Path.Combine (XAPSystemIO.SupportDirectory, key);
			if (seen != null && File.Exists (seen))
				return;
			Logger.Log ("{0}: {1}", title, message);
			MessageBox.Show (message, caption + " - " + title, MessageBoxButton.OK, isError ? MessageBoxImage.Error : MessageBoxImage.Information);
			if (seen != null)
				File.WriteAllText (seen, DateTime.Now.ToString ("o"));
		}

		public static void VerifyNetworking ()
		{
			HostOnlyNetworkMaker.SetupHostOnlyNetworking ();
		}

		/// <summary>
		/// Offers the manifest's player for this process's bitness when it is newer than the
		/// running program.
		/// </summary>
		public static void VersionCheck (XAPSystemIO.ManifestJSON manifest)
		{
			var player = Environment.Is64BitProcess ? manifest.Windows64Player : manifest.Windows32Player;
			var current = Assembly.GetEntryAssembly ().GetName ().Version;
			if (player == null || player.Version == null || player.Version <= current)
				return;
			if (QuestionUser ("Update Available", string.Format ("Version {0} is available; you have {1}. Do you want to download it now?", player.Version, current), ProductName))
				Process.Start (new ProcessStartInfo (player.Url) { UseShellExecute = true });
		}

		/// <summary>
		/// Kills every other process that runs under this process's name.
		/// </summary>
		public static void KillUnresponsive ()
		{
			var self = Process.GetCurrentProcess ();
			foreach (var p in Process.GetProcessesByName (self.ProcessName).Where (x => x.Id != self.Id)) {
				try {
					p.Kill ();
					p.WaitForExit (5000);
				} catch (Exception e) {
					Logger.Log ("Failed to kill process {0}: {1}", p.Id, e.Message);
				}
			}
		}

		/// <summary>
		/// Reads &lt;keymap&gt;&lt;key name="A" code="30" /&gt;...&lt;/keymap&gt;: WPF key names to
		/// the device's keycodes.
		/// </summary>
		public static Dictionary<string, int> LoadKeyMapFromResource (Assembly assembly, string resourceName)
		{
			using (var stream = assembly.GetManifestResourceStream (resourceName)) {
				return XDocument.Load (stream).Root.Elements ("key")
					.ToDictionary (x => (string)x.Attribute ("name"), x => (int)x.Attribute ("code"));
			}
		}

		public static bool ModKeyPressed (ModifierKeys key)
		{
			return (Keyboard.Modifiers & key) == key;
		}

		public static bool isVirtualizedHost ()
		{
			return WmiQuery ("SELECT Manufacturer, Model FROM Win32_ComputerSystem")
				.Any (x => new[] { "Manufacturer", "Model" }.Any (p => {
					string v = (x [p] ?? "").ToString ();
					return v.Contains ("Virtual") || v.Contains ("VMware") || v.Contains ("Parallels");
				}));
		}

		public static bool hyperVEnabled ()
		{
			return WmiQuery ("SELECT InstallState FROM Win32_OptionalFeature WHERE Name = 'Microsoft-Hyper-V'")
				.Any (x => Convert.ToInt32 (x ["InstallState"]) == 1);
		}

		static List<ManagementBaseObject> WmiQuery (string query)
		{
			try {
				using (var searcher = new ManagementObjectSearcher (query)) {
					return searcher.Get ().Cast<ManagementBaseObject> ().ToList ();
				}
			} catch (Exception e) {
				Logger.Log ("WMI query failed: {0}", e.Message);
				return new List<ManagementBaseObject> ();
			}
		}
	}
}
