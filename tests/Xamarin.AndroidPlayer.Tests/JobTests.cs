using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.AndroidPlayer.Management;
using Xunit;

namespace Xamarin.AndroidPlayer.Tests
{
	/// <summary>The other jobs of the Device Manager and the player that run without a window.</summary>
	public class JobTests
	{
		[Fact]
		public void StartAndStopKeepAndClearThePID ()
		{
			DeviceTests.Install ("Pid Device");
			var dev = Manager.RefreshInstalledDevices (new List<InstalledDevice> ()).Single (x => x.Name == "Pid Device");
			// A harmless program stands for the player, which would start the machine and keep its id.
			AppInfo.PlayerBinary = Path.Combine (AppContext.BaseDirectory, "VBoxManage");
			dev.StartDevice ();
			Assert.Equal (DeviceState.Running, dev.State);
			VBoxIO.StartVM (dev.UUID);
			Assert.Null (XAPSystemIO.GetDevicePID (dev));
			Assert.True (XAPSystemIO.SetDevicePID (dev, Environment.ProcessId));
			Assert.Equal (Environment.ProcessId, XAPSystemIO.GetDevicePID (dev));
			Assert.Equal ("127.0.0.1", XAPSystemIO.WaitForDeviceIP (dev).ToString ());

			// Another window's copy finds the id through the machine, and leaves a process that isn't the player running.
			var other = Manager.RefreshInstalledDevices (new List<InstalledDevice> ()).Single (x => x.Name == dev.Name);
			other.StopDevice ();
			Assert.Equal (DeviceState.Off, other.State);
			Assert.Null (XAPSystemIO.GetDevicePID (dev));
			Assert.False (VBoxIO.VMIsRunning (dev.UUID));
		}

		[Fact]
		public void HostOnlyNetworkIsSetUpWhenMissing ()
		{
			Assert.Null (XAPSystemIO.FindXamarinInterface ());
			HostOnlyNetworkMaker.SetupHostOnlyNetworking ();
			var made = XAPSystemIO.FindXamarinInterface ();
			Assert.Equal ("10.71.34.1", made.IPAddress.ToString ());
			// Set up again, the adapter is kept.
			HostOnlyNetworkMaker.SetupHostOnlyNetworking ();
			Assert.Equal (made.Name, Assert.Single (VBoxIO.GetHostOnlyIFs ()).Name);

			// An adapter on the subnet with another address is refused.
			VBoxIO.VBoxManage (new[] { "hostonlyif", "ipconfig", made.Name, "--ip", "10.71.34.5" });
			try {
				Assert.Equal ("Subnet in use.", Assert.Throws<Exception> (() => HostOnlyNetworkMaker.SetupHostOnlyNetworking ()).Message);
			} finally {
				VBoxIO.VBoxManage (new[] { "hostonlyif", "ipconfig", made.Name, "--ip", "10.71.34.1" });
			}
		}

		[Fact]
		public void MalformedManifestKeepsTheCachedOne ()
		{
			XAPSystemIO.DownloadManifest ();
			var cached = File.ReadAllText (XAPSystemIO.ManifestFile);
			TestEnvironment.Server.Files ["ManifestV1.json"] = Encoding.ASCII.GetBytes ("{ \"Images\": [ not json");
			try {
				Assert.Throws<XAPSystemIOException> (() => XAPSystemIO.DownloadManifest ());
			} finally {
				TestEnvironment.Server.Files ["ManifestV1.json"] = Encoding.ASCII.GetBytes (TestEnvironment.ManifestJson);
			}
			Assert.Equal (cached, File.ReadAllText (XAPSystemIO.ManifestFile));
			Assert.Equal (new Version (0, 6, 5), XAPSystemIO.Manifest.Windows64Player.Version);
		}

		[Fact]
		public async Task ImageDownloadPausesAndResumesToTheWholeFile ()
		{
			var body = new byte [400000];
			new Random (2).NextBytes (body);
			TestEnvironment.Server.Files ["big.zip"] = body;
			var file = Path.Combine (TestEnvironment.Root, "big.zip");
			var d = new Download (TestEnvironment.Server.Url + "device-packages/big.zip", file);
			bool completed = false;
			d.DownloadCompleted += () => { completed = true; return Task.CompletedTask; };
			TestEnvironment.Server.Slow = true;
			try {
				var run = d.Run ();
				while (!File.Exists (file) || new FileInfo (file).Length == 0)
					Thread.Sleep (10);
				d.Pause ();
				await run;
				Assert.False (completed);
				Assert.InRange (new FileInfo (file).Length, 1, body.Length - 1);
			} finally {
				TestEnvironment.Server.Slow = false;
			}
			await d.Run ();
			Assert.True (completed);
			Assert.Equal (body, File.ReadAllBytes (file));
		}

		[Fact]
		public void ManagerListsInstalledDownloadableAndUpdateable ()
		{
			XAPSystemIO.DownloadManifest ();
			var downloadable = Manager.RefreshDownloadableDevices (new List<DownloadableImage> ());
			DeviceTests.Install ("Listed Device");

			var installed = Manager.RefreshInstalledDevices (new List<InstalledDevice> ());
			var listed = installed.Single (x => x.Name == "Listed Device");
			Assert.Equal (DeviceState.Off, listed.State);
			Assert.Same (listed, Manager.RefreshInstalledDevices (installed).Single (x => x.Name == "Listed Device"));
			// The image is installed now, at version 1 against the manifest's 2.
			Assert.Empty (Manager.RefreshDownloadableDevices (downloadable));
			var updateable = Manager.RefreshUpdateableDevices (downloadable);
			Assert.Equal ("0123456789abcdef0123456789abcdef", Assert.Single (updateable).MD5);
		}

		[Fact]
		public void BugReportIsWritten ()
		{
			Logger.Log ("bug report test");
			var report = BugTool.GenerateBugReport ();
			try {
				Assert.True (new FileInfo (report).Length > 0);
			} finally {
				File.Delete (report);
			}
		}

		[Fact]
		public void GPSSettingsFallBackToDefaultsAndCoresAreTrimmed ()
		{
			var dev = DeviceTests.Install ("GPS Device");
			VBoxIO.VBoxManage (new[] { "guestproperty", "set", dev.UUID, "gps_lat", "37.5" });
			VBoxIO.VBoxManage (new[] { "guestproperty", "set", dev.UUID, "gps_lon", "east" });
			var gps = XAPSystemIO.GetGPSSettings (dev, new Dictionary<string, float> { ["gps_lat"] = 1, ["gps_lon"] = 2, ["gps_alt"] = 3 });
			Assert.Equal (new[] { 37.5f, 2, 3 }, new[] { gps ["gps_lat"], gps ["gps_lon"], gps ["gps_alt"] });

			int half = VBoxIO.GetHostCoreCount () / 2;
			Assert.Equal (Math.Max (half, 1), XAPSystemIO.TrimCores (Math.Max (half, 1)));
			Assert.Equal (1, XAPSystemIO.TrimCores (half + 1));
		}
	}
}
