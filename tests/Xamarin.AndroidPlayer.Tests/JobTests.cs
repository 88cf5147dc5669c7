using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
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

			// A machine that aborted is not waited for: the stop returns and the device is Off.
			var stateFile = Path.Combine (Environment.GetEnvironmentVariable ("VBOX_USER_HOME"), "state.json");
			var state = JObject.Parse (File.ReadAllText (stateFile));
			state ["Machines"].Single (x => (string) x ["UUID"] == dev.UUID) ["State"] = "aborted";
			File.WriteAllText (stateFile, state.ToString ());
			Assert.True (Task.Run (other.StopDevice).Wait (TimeSpan.FromSeconds (60)));
			Assert.Equal (DeviceState.Off, other.State);
		}

		[Fact]
		public void HostOnlyNetworkIsSetUpWhenMissing ()
		{
			Assert.Null (XAPSystemIO.FindXamarinInterface ());
			HostOnlyNetworkMaker.SetupHostOnlyNetworking ();
			var made = XAPSystemIO.FindXamarinInterface ();
			Assert.Equal ("10.71.34.1", made.IPAddress.ToString ());
			// Its DHCP server is made too, though no Windows NIC bears the adapter's name here.
			var dhcp = Assert.Single (VBoxIO.GetDHCPs ());
			Assert.True (dhcp.Enabled);
			Assert.Equal ("10.71.34.2", dhcp.IP.ToString ());
			// Set up again, the adapter is kept.
			HostOnlyNetworkMaker.SetupHostOnlyNetworking ();
			Assert.Equal (made.Name, Assert.Single (VBoxIO.GetHostOnlyIFs ()).Name);
			// A DHCP server whose address lies inside its own lease range is replaced.
			VBoxIO.VBoxManage (new[] { "dhcpserver", "modify", "--netname", dhcp.NetworkName, "--ip", "10.71.34.150" });
			HostOnlyNetworkMaker.SetupHostOnlyNetworking ();
			Assert.Equal ("10.71.34.2", Assert.Single (VBoxIO.GetDHCPs ()).IP.ToString ());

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

		[Theory]
		[InlineData (false)]
		[InlineData (true)]
		public async Task ImageDownloadPausesAndResumesToTheWholeFile (bool serverIgnoresRange)
		{
			var body = new byte [400000];
			new Random (2).NextBytes (body);
			TestEnvironment.Server.Files ["big.zip"] = body;
			var file = Path.Combine (TestEnvironment.Root, serverIgnoresRange + "big.zip");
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
			// A server that ignores the range sends the whole file again.
			TestEnvironment.Server.IgnoreRange = serverIgnoresRange;
			try {
				await d.Run ();
			} finally {
				TestEnvironment.Server.IgnoreRange = false;
			}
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
