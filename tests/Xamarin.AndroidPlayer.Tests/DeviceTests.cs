/*
 * Tests run the device lifecycle through XAPSystemIO and VBoxIO, using the folders and VirtualBox
 * home that TestEnvironment sets once for the whole run. Install follows the command-line install
 * path: it writes an image zip, downloads the manifest from the local HTTP server, reads the zip's
 * info, picks the device class, checks the name and creates the device. Devices made in one test
 * remain for the rest of the run, so each test uses names of its own.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace Xamarin.AndroidPlayer.Tests
{
	/// <summary>The Device Manager's device jobs, against the VirtualBox stand-in.</summary>
	public class DeviceTests
	{
		/// <summary>What DeviceManager.exe /install /zip= /name= /class= does.</summary>
		internal static XAPSystemIO.InstalledDeviceJSON Install (string name)
		{
			// ImageZip defaults to image version 1, while the manifest lists version 2.
			var zipfile = TestEnvironment.WriteZip (TestEnvironment.ImageZip ());
			// The manifest must be downloaded before Manifest.DeviceClasses is read on the next
			// lines.
			XAPSystemIO.DownloadManifest ();
			var zipInfo = XAPSystemIO.GetZipInfo (zipfile);
			var parentClass = XAPSystemIO.Manifest.DeviceClasses.First (x => x.Name == TestEnvironment.ClassName);
			// A taken or invalid name throws here, before CreateDevice runs.
			XAPSystemIO.VerifyDeviceName (name);
			return XAPSystemIO.CreateDevice (zipInfo, parentClass, name, zipfile);
		}

		[Fact]
		public void InstallFromZipCreatesTheDeviceAndRefusesBadNames ()
		{
			var dev = Install ("Installed One");

			// API 19 comes from the info.json inside the zip.
			Assert.Contains (XAPSystemIO.InstalledDevices, x => x.Name == "Installed One" && x.UUID == dev.UUID && x.API == 19);
			Assert.True (VBoxIO.VMExists (dev.UUID));
			Assert.True (XAPSystemIO.VerifyDevice (dev));
			Assert.Equal (3, VBoxIO.RegisteredDiscImages (dev.UUID).Count);
			Assert.Equal (TestEnvironment.ImageZip ().Length > 0, File.Exists (Path.Combine (dev.Location, "system.vdi")));
			// 40000 bytes is the size of images/system.vdi in ImageZip, so the disk arrives at
			// full length.
			Assert.Equal (40000, new FileInfo (Path.Combine (dev.Location, "system.vdi")).Length);

			// Names are refused when already taken, when they contain a slash, or when they run to
			// 201 characters.
			Assert.Throws<InvalidMachineNameException> (() => XAPSystemIO.VerifyDeviceName ("Installed One"));
			Assert.Throws<InvalidMachineNameException> (() => XAPSystemIO.VerifyDeviceName ("a/b"));
			Assert.Throws<InvalidMachineNameException> (() => XAPSystemIO.VerifyDeviceName (new string ('x', 201)));
			// Three bytes are not a zip, so GetZipInfo raises its own exception type.
			Assert.Throws<XAPSystemIOException> (() => XAPSystemIO.GetZipInfo (TestEnvironment.WriteZip (new byte[] { 1, 2, 3 })));
			// The check VM that VerifyDeviceName makes is gone again.
			Assert.DoesNotContain (VBoxIO.GetVMs (), x => x.Name == "Nexus 5 (2)");
			XAPSystemIO.VerifyDeviceName ("Nexus 5 (2)");
			Assert.DoesNotContain (VBoxIO.GetVMs (), x => x.Name == "Nexus 5 (2)");
		}

		[Fact]
		public void RemovingAHalfMadeDeviceFindsItInVirtualBox ()
		{
			// The install's failure path: the VM exists but the device was never listed.
			VBoxIO.VBoxManage (new[] { "createvm", "--name", "Half Made", "--basefolder", XAPSystemIO.VMStorageLibrary, "--ostype", "Linux", "--register" });
			XAPSystemIO.RemoveNamedDevice ("Half Made");
			Assert.DoesNotContain (VBoxIO.GetVMs (), x => x.Name == "Half Made");
			// A name found in neither the list nor VirtualBox gives InvalidOperationException.
			Assert.Throws<InvalidOperationException> (() => XAPSystemIO.RemoveNamedDevice ("Never Made"));
		}

		[Fact]
		public void LegacyListIsKeptWhenItCannotBeMigrated ()
		{
			var userDevices = Path.Combine (XAPSystemIO.SupportDirectory, "userdevices.json");
			var legacy = Legacy.LegacySystemIO.InstalledDevicesFile;
			// Both files are read first so the finally block can put them back for the tests that
			// follow.
			var saved = new[] { userDevices, legacy }.Select (x => File.Exists (x) ? File.ReadAllText (x) : null).ToList ();
			try {
				// The first start after an upgrade, with a legacy device whose class the manifest no longer has.
				File.Delete (userDevices);
				File.WriteAllText (legacy, "{'machines':[{'name':'Old Phone','class':'Retired','version':'4.2','imageversion':1,'api':17}]}");
				// Running XAPSystemIO's static constructor again repeats its startup load. With
				// userdevices.json gone, the legacy list is read instead.
				typeof (XAPSystemIO).TypeInitializer.Invoke (null, null);
				// "Retired" is not among the manifest's device classes, which hold only "Nexus 4",
				// so nothing is migrated.
				Assert.Empty (XAPSystemIO.InstalledDevices);
				Assert.Equal ("Old Phone", Assert.Single (Legacy.LegacySystemIO.InstalledDevices.devices).Name);
			} finally {
				foreach (var (file, text) in new[] { userDevices, legacy }.Zip (saved)) {
					// A null text means the file did not exist before the test, so it is deleted
					// rather than rewritten.
					if (text == null)
						File.Delete (file);
					else
						File.WriteAllText (file, text);
				}
			}
		}

		[Fact]
		public void RenameDuplicateResetAndDelete ()
		{
			var dev = Install ("Original");
			XAPSystemIO.RenameDevice (dev, "Renamed");
			var renamed = XAPSystemIO.InstalledDevices.Single (x => x.UUID == dev.UUID);
			Assert.Equal ("Renamed", renamed.Name);
			// A rename changes the device's folder as well as its name.
			Assert.EndsWith ("Renamed", renamed.Location);
			Assert.DoesNotContain (XAPSystemIO.InstalledDevices, x => x.Name == "Original");

			XAPSystemIO.DuplicateDevice (renamed, "Renamed Copy");
			var copy = XAPSystemIO.InstalledDevices.Single (x => x.Name == "Renamed Copy");
			Assert.NotEqual (renamed.UUID, copy.UUID);
			// A second copy under a name already in use is refused.
			Assert.Throws<XAPSystemIOException> (() => XAPSystemIO.DuplicateDevice (renamed, "Renamed Copy"));

			// A factory reset brings back the disks as they were created.
			var data = Path.Combine (copy.Location, "data.vdi");
			File.WriteAllBytes (data, new byte[] { 9 });
			XAPSystemIO.FactoryReset (copy);
			// 30000 bytes is the size of data.vdi in ImageZip, so the one-byte file was replaced
			// by the disk as it was created.
			Assert.Equal (30000, new FileInfo (data).Length);

			VBoxIO.StartVM (copy.UUID);
			// While the VM runs, reset, rename and duplicate all throw, and rename uses a
			// different exception type from the other two.
			Assert.Throws<XAPSystemIOException> (() => XAPSystemIO.FactoryReset (copy));
			Assert.Throws<InvalidMachineNameException> (() => XAPSystemIO.RenameDevice (copy, "Running Rename"));
			Assert.Throws<XAPSystemIOException> (() => XAPSystemIO.DuplicateDevice (copy, "Running Copy"));
			VBoxIO.StopVM (copy.UUID);
			// Stopping a VM that is already off throws rather than doing nothing.
			Assert.Throws<AlreadyOffException> (() => VBoxIO.StopVM (copy.UUID));

			XAPSystemIO.RemoveNamedDevice ("Renamed Copy");
			Assert.False (VBoxIO.VMExists (copy.UUID));
			Assert.False (Directory.Exists (copy.Location));
			Assert.DoesNotContain (XAPSystemIO.InstalledDevices, x => x.Name == "Renamed Copy");
			// Removing the copy leaves the device it was copied from in the list.
			Assert.Contains (XAPSystemIO.InstalledDevices, x => x.Name == "Renamed");
		}
	}
}
