/*
 * Keeps the player's state in files under the roaming application-data folder and drives
 * VirtualBox through VBoxManage to build, copy, rename, reset and remove Android devices. The
 * static constructor starts a background thread that prunes image folders the manifest does not
 * list. When userdevices.json is absent, it converts the legacy device list into that file. It
 * then drops entries whose VM is gone and fills in missing folders. InstalledDevices is never
 * cached: each read parses the file again and each write rewrites it and the legacy list, so
 * callers read, transform and assign back the whole list.
 */
using NodaTime;
using System;
using System.Net;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Threading;
using Newtonsoft.Json.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json.Converters;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Xamarin.AndroidPlayer.Legacy;


namespace Xamarin.AndroidPlayer
{
	static public class XAPSystemIO
	{
		private const string DOWNLOAD_FOLDER = "incoming";
		private const string UPDATES_FOLDER = "updates";
		private const string VMSTORAGE_LIBRARY_FOLDER = "VMStorageLibrary";
		private const string IMAGE_LIBRARY_FOLDER = "VMImageLibrary";
		private const string MANIFEST_FILE = "manifest.json";
		private const string INSTALLED_DEVICE_FILE = "userdevices.json";
		/// <summary>
		/// Empty JSON array, read as the device list while the list file is missing; the file is
		/// written only when a list is assigned.
		/// </summary>
		private const string DEFAULT_INSTALLED_DEVICES = "[]";
		private const int IPC_BASE_PORT = 10000;
		/// <summary>
		/// Checked by VerifyDeviceName with a strict greater-than, so a name of exactly 200
		/// characters passes.
		/// </summary>
		public const int MAX_DEVICE_NAME_SIZE = 200;
		/// <summary>
		/// FindXamarinInterface compares each host-only interface's subnet against this address to
		/// pick the adapter for a device's first NIC.
		/// </summary>
		public static readonly VBoxIO.IPAddress XamarinHostIP = VBoxIO.IPAddress.Parse("10.71.34.1");

		/// <summary>
		/// Held around each single read or write of the device file, not across a read followed by
		/// a write.
		/// </summary>
		private static object InstalledDevicesLock = new object();
		private static string app_support_directory;

		static XAPSystemIO()
		{
			app_support_directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "XamarinAndroidPlayer");
			// Creates the support folder before any file below is read or written; it does nothing
			// when the folder already exists.
			Directory.CreateDirectory(app_support_directory);
			// Deletes each image folder whose name has no 32-character alphanumeric run, or
			// matches no template MD5 in the manifest. Any failure, such as a missing library
			// folder or manifest, is only logged. The thread is a background thread, so it does
			// not keep the process alive.
			new Thread(() =>
			{
				try
				{
					(new DirectoryInfo(ImageLibrary))
						.EnumerateDirectories()
						.Where(x => !Regex.IsMatch(x.Name, @"[\dA-z]{32}") ||
							!Manifest.Images.Any(y => x.Name == y.MD5))
						.ToList()
						.ForEach(x => x.Delete(true));
				}
				catch (Exception e)
				{
					Logger.Log("Deletion of stale image directories and zip files failed: {0}", e.ToString());
				}
			})
			{ IsBackground = true }.Start();
			// Migration runs only when userdevices.json does not exist yet.
			if (!File.Exists(InstalledDevicesFile))
			{
				try
				{
					// Anonymous type members are read-only, so each step below replaces the whole
					// holder with the same shape.
					var oldData = new
					{
						deviceClasses = null as List<DeviceClassJSON>,
						vms = null as List<VBoxIO.VM>
					};
					try
					{
						// A fresh manifest gives the current classes; any failure is swallowed and
						// leaves deviceClasses null for the fallback below.
						DownloadManifest();
						oldData = new
						{
							deviceClasses = Manifest.DeviceClasses,
							vms = oldData.vms
						};
					}
					catch { }

					// Falls back to a manifest left on disk and maps legacy class fields (Dpi to
					// DPI, Image to Icon). The finally block deletes that file even when parsing
					// throws.
					if (File.Exists(ManifestFile) && oldData.deviceClasses == null)
					{
						try
						{
							dynamic root = JsonConvert.DeserializeObject(File.ReadAllText(ManifestFile));
							oldData = new
							{
								deviceClasses = ((List<Legacy.DeviceClassJSON>)ReadJSON(root["deviceclasses"].ToString(), typeof(List<Legacy.DeviceClassJSON>)))
								.Select(x => new DeviceClassJSON
									{
										Name = x.Name,
										ReleaseDate = x.ReleaseDate,
										HorizontalPixels = x.HorizontalPixels,
										VerticalPixels = x.VerticalPixels,
										DPI = x.Dpi,
										MemoryMB = x.MemoryMB,
										CPUs = x.CPUs,
										InternalStorageMB = x.InternalStorageMB,
										Icon = x.Image
									})
									.ToList(),
								vms = oldData.vms
							};
						}
						finally
						{
							File.Delete(ManifestFile);
						}
					}
					// The VM list is fetched once, so every legacy device is matched against the
					// same snapshot.
					oldData = new
					{
						deviceClasses = oldData.deviceClasses,
						vms = VBoxIO.GetVMs()
					};
					// A legacy device whose class name is missing makes First throw, and the catch
					// then leaves the new file unwritten. UUID stays null when no VM with that name
					// lives in the storage library.
					InstalledDevices = Legacy.LegacySystemIO.InstalledDevices.devices
						.Select(x => new InstalledDeviceJSON
							{
								Name = x.Name,
								Class = oldData.deviceClasses.First(i => i.Name == x.Class),
								AndroidVersion = x.AndroidVersion,
								ImageVersion = x.ImageVersion,
								API = x.API,
								UUID = oldData.vms
									.Where(y => y.Name == x.Name && Path.GetDirectoryName(y.Location) == VMStorageLibrary)
									.Select(y => y.UUID)
									.FirstOrDefault()
							})
						.ToList();
				}
				catch (Exception e)
				{
					// Nothing is written, so the legacy list is kept and the next start tries again.
					Logger.Log("Migration of the legacy device list failed: {0}", e.ToString());
					return;
				}
			}
			try
			{
				// Drops entries whose VM VirtualBox no longer reports, so the stored list follows
				// VMs deleted outside the player.
				InstalledDevices = InstalledDevices.Where(x => VBoxIO.VMExists(x.UUID)).ToList();
			}
			catch
			{
			}
			try
			{
				InstalledDevices = InstalledDevices
					.Select(x =>
						{
							// Only null locations are filled, for example entries produced by the
							// migration above; stored folders are kept.
							x.Location = x.Location ?? VBoxIO.VMFolder(x.UUID);
							return x;
						})
					.ToList();
			}
			catch
			{
			}
		}

		/// <summary>
		/// VersionConverter lets System.Version fields such as DevicePlayerJSON.Version read from
		/// strings like "1.2.3".
		/// </summary>
		public static object ReadJSON(string json, Type type)
		{
			return JsonConvert.DeserializeObject(
				json,
				type,
				new JsonConverter[] { new VersionConverter() }
			);
		}

		public static string DownloadFolder
		{
			get { return Path.Combine(SupportDirectory, DOWNLOAD_FOLDER); }
		}

		public static string UpdatesFolder
		{
			get { return Path.Combine(SupportDirectory, UPDATES_FOLDER); }
		}

		public static ManifestJSON Manifest
		{
			get
			{
				// Reads and parses the file on every access and throws if no manifest has been
				// downloaded.
				return (ManifestJSON)ReadJSON(File.ReadAllText(ManifestFile), typeof(ManifestJSON));
			}
		}

		public static string ManifestFile
		{
			get { return Path.Combine(SupportDirectory, MANIFEST_FILE); }
		}

		static string InstalledDevicesFile
		{
			get { return Path.Combine(SupportDirectory, INSTALLED_DEVICE_FILE); }
		}

		/// <summary>
		/// Each get returns a new list from disk, so changing its items has no effect until the
		/// list is assigned back.
		/// </summary>
		public static List<InstalledDeviceJSON> InstalledDevices
		{
			get
			{
				lock (InstalledDevicesLock)
				{
					// A missing file is not written here, so a legacy list that could not be migrated
					// is not overwritten with an empty one.
					if (!File.Exists(InstalledDevicesFile))
						return (List<InstalledDeviceJSON>)ReadJSON(DEFAULT_INSTALLED_DEVICES, typeof(List<InstalledDeviceJSON>));
					return (List<InstalledDeviceJSON>)ReadJSON(File.ReadAllText(InstalledDevicesFile), typeof(List<InstalledDeviceJSON>));
				}
			}
			set
			{
				lock (InstalledDevicesLock)
				{
					File.WriteAllText(InstalledDevicesFile, JsonConvert.SerializeObject(value, Formatting.Indented));
				}
				// Mirrors the list into the legacy format outside the lock, keeping only the class
				// name and dropping UUID and Location.
				Legacy.LegacySystemIO.InstalledDevices = new Legacy.InstalledDeviceListJSON()
				{
					devices = value.Select(x => new Legacy.InstalledDeviceJSON()
					{
						Name = x.Name,
						Class = x.Class.Name,
						API = x.API,
						AndroidVersion = x.AndroidVersion,
						ImageVersion = x.ImageVersion
					})
						.ToList()
				};
			}
		}

		public static string SupportDirectory
		{
			get { return app_support_directory; }
		}

		public static string ImageLibrary
		{
			get { return Path.Combine(SupportDirectory, IMAGE_LIBRARY_FOLDER); }
		}

		public static FileInfo GetVMZip(DeviceTemplateJSON device)
		{
			// Images are cached in a folder named after the template's MD5. Returns null when that
			// folder is absent, and also when it holds no zip, because LastOrDefault returns null
			// on an empty sequence.
			var d = new DirectoryInfo(Path.Combine(ImageLibrary, device.MD5));
			if (!d.Exists)
				return null; //not found
			// Picks the largest zip; of a 10 MB and a 2 GB file, the 2 GB one is returned.
			return d.EnumerateFiles("*.zip")
				.OrderBy(x => x.Length)
				.LastOrDefault();
		}

		public static string VMStorageLibrary
		{
			get { return Path.Combine(SupportDirectory, VMSTORAGE_LIBRARY_FOLDER); }
		}

		public static VMStorage GetVMDisks(string vmFolder)
		{
			// Only builds the three disk paths; no files are created here.
			return new VMStorage
			{
				SystemDisk = Path.Combine(vmFolder, "system.vdi"),
				DataDisk = Path.Combine(vmFolder, "data.vdi"),
				SDCard = Path.Combine(vmFolder, "sdcard.vdi"),
			};
		}

		public static int IpcBasePort
		{
			get { return IPC_BASE_PORT; }
		}

		static void IDEAttachCommand(string vmUUID, int port, int device, string medium, bool setUUID = true)
		{
			// sethduuid gives the image a new random UUID before attaching. This keeps disks
			// extracted from the same zip for several devices from sharing one UUID. It is skipped
			// for "none" and when setUUID is false.
			if (medium != "none" && setUUID)
			{
				VBoxIO.VBoxManage(new string[] { "internalcommands", "sethduuid", medium });
			}

			var vboxinput = new string[] { "storageattach", vmUUID, "--storagectl", "IDE", "--port", port.ToString(), "--device", device.ToString(), "--type", "hdd", "--medium", medium };
			try
			{
				VBoxIO.VBoxManage(vboxinput);
			}
			catch (UUIDClashException ex)
			{
				Logger.Log("Failed to attach storage to the VM. Trying to remove it from the media database...");
				// Pulls the clashing UUID out of the error text, closes that medium and retries
				// the attach once; a second failure propagates.
				var r = new Regex(@"UUID \{([0-9a-f\-]+)\} already exists");
				var m = r.Match(ex.ToString());
				if (m.Success)
				{
					var uuid = m.Groups[1].ToString();
					Logger.Log("UUID found: {0}. Attempting to close it.", uuid);
					VBoxIO.VBoxManage(new[] { "closemedium", "disk", uuid });
					Logger.Log("Removal seemed successful. Trying again to add the disk");
					VBoxIO.VBoxManage(vboxinput);
				}
				else
				{
					Logger.Log("Couldn't extract the UUID from the VirtualBox error message");
					throw new XAPSystemIOException(String.Format("A UUID blocks installation of {0} and it can't be removed from the media database. Try removing it manually.", medium));
				}
			}
		}

		public static bool DeviceExists(string name)
		{
			// Exact, case-sensitive comparison against the names in the stored list.
			return InstalledDevices.FirstOrDefault(x => x.Name == name) != null;
		}

		public static void VerifyDeviceName(string vmName)
		{
			if (DeviceExists(vmName))
				throw new InvalidMachineNameException(String.Format("A device name of {0} already exists, please try again.", vmName));
			if (vmName.Length > MAX_DEVICE_NAME_SIZE)
				throw new InvalidMachineNameException(String.Format("A device name of {0} is longer than {1} characters, please try again.", vmName, MAX_DEVICE_NAME_SIZE));
			// Counts characters that match the allowed set. For "Nexus 5 (2)", all 11 of 11 match
			// and the name passes. For "a/b", only 2 of 3 match and the name is rejected.
			var r = new Regex(@"[\w\d.\(\) -]");
			var matches = r.Matches(vmName);
			if (matches.Count != vmName.Length)
				throw new InvalidMachineNameException(String.Format("A device name of {0} is not valid. Name can only contain alphanumeric characters together with dashes, periods, underscores, spaces and/or parentheses with a maximum length of {1}, please try again.", vmName, MAX_DEVICE_NAME_SIZE));
			// Only a name of exactly one space is caught here; longer names made only of spaces
			// reach VirtualBox.
			if (vmName.Equals(" ", StringComparison.Ordinal))
				throw new InvalidMachineNameException(String.Format("Can't rename device {0}. Name can't be a space and must contain alphanumeric characters with dashes, periods, underscores, spaces and/or parentheses, please try again.", vmName));
			// Check to see if VirtualBox will accept it
			try
			{
				// Creates, registers and then deletes a real VM to test the name. Exceptions other
				// than InvalidMachineNameException propagate unchanged.
				var vm = CreateVM(vmName);
				VBoxIO.VBoxManage(new[] { "unregistervm", vm.UUID, "--delete" });
			}
			catch (InvalidMachineNameException ex)
			{
				throw new InvalidMachineNameException(String.Format("Tried to create device with name {0} but name is not valid", vmName), ex);
			}
		}

		public static bool VerifyDevice(InstalledDeviceJSON device)
		{
			var images = new[] { "system.vdi", "data.vdi", "sdcard.vdi" };
			// True when every registered disk path ends with one of the three names. A device with
			// no registered disks also returns true, because All on an empty sequence is true.
			return VBoxIO.RegisteredDiscImages(device.UUID)
				.All(x => images.Any(y => x.Location.EndsWith(y)));
		}

		public static IPAddress WaitForDeviceIP(InstalledDeviceJSON device)
		{
			try
			{
				// guestproperty wait blocks until the guest sets the property; only a
				// FormatException from IPAddress.Parse is wrapped.
				return IPAddress.Parse(VBoxIO.SimpleVBoxManageOutputParse(
					new [] { "guestproperty", "wait", device.UUID, "androvm_ip_management" },
					@"value: ((?:\d{1,3}.){3}\d{1,3})"
				).First());
			}
			catch (FormatException error)
			{
				throw new XAPSystemIOException("Failed to parse device IP address: " + error.Message, error);
			}
		}

		static VBoxIO.VM CreateVM(string name)
		{
			// Takes the UUID and settings-file path from createvm output; Location is the settings
			// file's folder. First throws if the output does not match.
			return VBoxIO.ParseVBoxManageOutput(
				new [] { "createvm", "--name", name, "--basefolder", VMStorageLibrary, "--ostype", "Linux", "--register" },
				@"\nUUID:\s([a-f\d-]{36})\s+Settings file:\s'(.*)'",
				m => new VBoxIO.VM { Name = name, UUID = m.Groups[1].Value, Location = Path.GetDirectoryName(m.Groups[2].Value) }
			).First();
		}

		public static InstalledDeviceJSON CreateDevice(DeviceTemplateJSON type, DeviceClassJSON c, string vmName, string zipPath = null)
		{
			var INITIAL_AUDIO_DRIVER = "dsound";
			if (DeviceExists(vmName))
				throw new XAPSystemIOException(string.Format("Tried to create device {0} but a device with that name already exists", vmName));
			var vm = CreateVM(vmName);
			var vmDisk = GetVMDisks(vm.Location);
			// An explicit zipPath overrides the cached image for this template.
			var zip = zipPath != null ? new FileInfo(zipPath) : GetVMZip(type);
			ExtractImageZip(zip, vmDisk);
			// Sets the remaining hardware settings after the disks are extracted, taking the CPU
			// count from TrimCores and the memory size from the class.
			VBoxIO.VBoxManage(new[] { "modifyvm", vm.UUID, "--cpus", TrimCores(c.CPUs).ToString() });
			VBoxIO.VBoxManage(new[] { "modifyvm", vm.UUID, "--memory", c.MemoryMB.ToString() });
			VBoxIO.VBoxManage(new[] { "modifyvm", vm.UUID, "--ioapic", "on" });
			VBoxIO.VBoxManage(new[] { "modifyvm", vm.UUID, "--rtcuseutc", "on" });
			// Configure sdcard
			VBoxIO.VBoxManage(new[] { "storagectl", vm.UUID, "--name", "IDE", "--add", "ide", "--controller", "PIIX4" });
			// Only system and data come from the zip; the sdcard is a new empty disk of
			// InternalStorageMB megabytes.
			VBoxIO.VBoxManage(new[] { "createhd", "--filename", vmDisk.SDCard, "--size", c.InternalStorageMB.ToString() });
			IDEAttachCommand(vm.UUID, 0, 0, vmDisk.SystemDisk);
			IDEAttachCommand(vm.UUID, 0, 1, vmDisk.DataDisk);
			// Primary master takes the system disk, primary slave takes data, and secondary master
			// takes the new sdcard, which keeps the UUID createhd gave it.
			IDEAttachCommand(vm.UUID, 1, 0, vmDisk.SDCard, false);
			// Start NIC one (netN is N-1!), host-only adaptor for ADB/IPC
			VBoxIO.VBoxManage(new[] { "modifyvm", vm.UUID, "--nic1", "hostonly", "--nictype1", "virtio" });
			var iface = FindXamarinInterface();
			// With no matching interface, the host-only adapter name stays unset;
			// SetDeviceNetworkAdapter can set it later.
			if (iface != null)
				VBoxIO.VBoxManage(new[] { "modifyvm", vm.UUID, "--hostonlyadapter1", iface.Name });
			// NIC two, NAT
			VBoxIO.VBoxManage(new[] { "modifyvm", vm.UUID, "--nic2", "nat", "--nictype2", "virtio" });
			// Audio driver
			VBoxIO.VBoxManage(new[] { "modifyvm", vm.UUID, "--audio", INITIAL_AUDIO_DRIVER });
			// Set host properties
			VBoxIO.VBoxManage(new[] { "guestproperty", "set", vm.UUID, "xap_vm_name", vm.Name });
			VBoxIO.VBoxManage(new[] { "guestproperty", "set", vm.UUID, "vbox_dpi", c.DPI.ToString() });
			// The snapshot is taken after all settings, so FactoryReset returns to this configured
			// state.
			VBoxIO.VBoxManage(new[] { "snapshot", vm.UUID, "take", "factory" });
			var dev = new InstalledDeviceJSON
			{
				Name = vmName,
				Class = c,
				AndroidVersion = type.AndroidVersion,
				API = type.API,
				ImageVersion = type.ImageVersion,
				UUID = vm.UUID,
				Location = vm.Location
			};
			// The device is listed only after every VirtualBox step has succeeded.
			InstalledDevices = InstalledDevices
				.Concat(new List<InstalledDeviceJSON> { dev })
				.ToList();
			return dev;
		}

		public static void SetDeviceNetworkAdapter(string vmUUID)
		{
			VBoxIO.VBoxManage(new[] { "modifyvm", vmUUID, "--hostonlyadapter1", FindXamarinInterface().Name });
		}

		public static VBoxIO.HostOnlyInterface FindXamarinInterface()
		{
			return VBoxIO.GetHostOnlyIFs()
				.FirstOrDefault(i => (i.IPAddress & i.NetworkMask).Equals(XamarinHostIP & i.NetworkMask));
		}

		public static void DuplicateDevice(InstalledDeviceJSON fromDevice, string toDeviceName)
		{
			if (DeviceExists(toDeviceName))
				throw new XAPSystemIOException(string.Format("Tried to create device {0} but it already exists", toDeviceName));
			if (VBoxIO.VMIsRunning(fromDevice.UUID))
				throw new XAPSystemIOException(string.Format("Can't duplicate a running device, please stop {0} and try again", fromDevice.Name));
			// Mode all copies snapshots too, so the clone keeps its "factory" snapshot;
			// keepdisknames preserves the system/data/sdcard file names that VerifyDevice checks.
			VBoxIO.VBoxManage(new[] { "clonevm", fromDevice.UUID, "--name", toDeviceName, "--basefolder", VMStorageLibrary, "--register", "--options", "keepdisknames", "--mode", "all" });
			// The clone is found by name and storage folder, because clonevm output is not parsed.
			var vm = VBoxIO.GetVMs().First(x => x.Name == toDeviceName && Path.GetDirectoryName(x.Location) == VMStorageLibrary);
			InstalledDevices = InstalledDevices
				.Concat(
					new List<InstalledDeviceJSON> {
						fromDevice.FreshCopy(toDeviceName, vm.UUID, vm.Location)
				})
				.ToList();
		}

		public static void FactoryReset(InstalledDeviceJSON device)
		{
			try
			{
				// Restores the snapshot that CreateDevice takes after configuring a device.
				VBoxIO.VBoxManage(new[] { "snapshot", device.UUID, "restore", "factory" });
			}
			catch (SnapshotInvalidStateException)
			{
				throw new XAPSystemIOException(string.Format("Can't factory reset a running device, please stop {0} before retrying.", device.Name));
			}
			catch (Exception)
			{
				throw new XAPSystemIOException("Unable to factory reset " + device.Name + ".  Delete and recreate the device to replicate the behaviour.");
			}
		}

		public static void RenameDevice(InstalledDeviceJSON fromDevice, string toDeviceName)
		{

			// The name and running checks come before VerifyDeviceName, which creates and deletes
			// a temporary VM.
			if (DeviceExists(toDeviceName))
				throw new InvalidMachineNameException(string.Format("Tried to rename device {0} to {1} but {1} already exists", fromDevice.Name, toDeviceName));
			if (VBoxIO.VMIsRunning(fromDevice.UUID))
				throw new InvalidMachineNameException(string.Format("Can't rename a running device, please stop {0} and try again", fromDevice.Name));
			VerifyDeviceName(toDeviceName);
			try
			{
				VBoxIO.VBoxManage(new[] { "modifyvm", fromDevice.UUID, "--name", toDeviceName });
			}
			catch (Exception ex)
			{
				throw new XAPSystemIOException(String.Format("Can't rename device {0}. VBoxManage error: {1}", fromDevice.Name, ex.Message));
			}
			VBoxIO.VBoxManage(new[] { "guestproperty", "set", fromDevice.UUID, "xap_vm_name", toDeviceName });
			// The old entry is removed by name and the renamed copy is appended, so the device
			// moves to the end of the list. Location is read back from VirtualBox rather than
			// copied.
			InstalledDevices = InstalledDevices
				.Where(x => x.Name != fromDevice.Name)
				.Concat(new List<InstalledDeviceJSON> { fromDevice.FreshCopy(toDeviceName, fromDevice.UUID, VBoxIO.VMFolder(fromDevice.UUID)) })
				.ToList();
		}

		public static int? GetDevicePID(InstalledDeviceJSON device)
		{
			// VBoxManage errors leave this empty, and output without "Value:" (no PID stored) both
			// yield null; Convert.ToInt32 still throws on a non-numeric value.
			string output = "";
			try
			{
				output = VBoxIO.VBoxManage(new[] { "guestproperty", "get", device.UUID, "xap_pid" }).StandardOutput;
			}
			catch { }
			Match m = Regex.Match(output, @"Value: (.*)");
			if (!m.Success)
				return null;
			return Convert.ToInt32(m.Groups[1].Value);
		}

		public static bool SetDevicePID(InstalledDeviceJSON device, int pid)
		{
			try
			{
				// Success means the result converts to int 0; any exception gives false.
				return (int)VBoxIO.VBoxManage(new[] { "guestproperty", "set", device.UUID, "xap_pid", pid.ToString() }) == 0;
			}
			catch
			{
				return false;
			}
		}

		public static void ClearDevicePID(InstalledDeviceJSON device)
		{
			try
			{
				VBoxIO.VBoxManage(new[] { "guestproperty", "unset", device.UUID, "xap_pid" });
			}
			catch { }
		}

		public static int TrimCores(int cores)
		{
			// A request is kept only up to half the host's cores. On an 8-core host, 4 stays 4 and
			// 5 becomes 1; on a 1-core host any positive request becomes 1.
			if (cores <= (VBoxIO.GetHostCoreCount() / 2))
				return cores;
			return 1;
		}

		public static Dictionary<string, float> GetGPSSettings(InstalledDeviceJSON device, Dictionary<string, float> GPSDefaults)
		{
			var retDictionary = new Dictionary<string, float>();
			string output = "";
			try
			{
				foreach (KeyValuePair<string, float> item in GPSDefaults)
				{
					// Each key is queried separately; a parsed value such as "Value: 37.5"
					// replaces the default, and a missing or unparsable one keeps it.
					output = VBoxIO.VBoxManage(new[] { "guestproperty", "get", device.UUID, item.Key }).StandardOutput;
					Match m = Regex.Match(output, @"Value: (.*)");
					float result;
					if (m.Success && Single.TryParse(m.Groups[1].Value, out result))
						retDictionary.Add(item.Key, result);
					else
						retDictionary.Add(item.Key, item.Value);
				}
			}
			catch
			{
				// Any exception discards the partial results and returns the caller's own defaults
				// dictionary.
				return GPSDefaults;
			}
			return retDictionary;
		}

		public static void RemoveNamedDevice(string deviceName)
		{
			VBoxIO.VM target = (VBoxIO.VM)InstalledDevices.FirstOrDefault(x => x.Name == deviceName);
			// If the device doesn't exist in the VM list, look for it in VirtualBox to pick up legacy devices.
			target = target ?? VBoxIO.GetVMs().FirstOrDefault(x => x.Name == deviceName && Path.GetDirectoryName(x.Location) == VMStorageLibrary);
			if (target == null)
				throw new InvalidOperationException(
					string.Format("Cannot delete device {0} as it does not belong to Xamarin Android Player.", deviceName)
				);
			var deviceUUID = target.UUID;
			var deviceFolder = target.Location;
			// Unregistering is tried up to three times, one second apart, while VirtualBox reports
			// the disk busy; the third failure throws.
			for (var i = 0; i < 3; i++)
			{
				try
				{
					if (VBoxIO.VMExists(deviceUUID))
						VBoxIO.VBoxManage(new[] { "unregistervm", deviceUUID, "--delete" });
				}
				catch (InvalidMachineDiskStateException)
				{
					if (i == 2) // Failure after 3 tries
						throw new VirtualBoxException(String.Format("Cannot delete device {0}", deviceName));
					Thread.Sleep(1000); // Wait a second to see if the disk frees up
					continue;
				}
				break;
			}
			// Folder removal is best effort, covering files VirtualBox did not delete.
			if (Directory.Exists(deviceFolder))
			{
				try
				{
					Directory.Delete(deviceFolder, true);
				}
				catch { }
			}
			// The list is filtered by UUID, so the entry goes even if another device shares the
			// name.
			InstalledDevices = InstalledDevices
				.Where(x => x.UUID != deviceUUID)
				.ToList();
		}

		public static void DownloadManifest()
		{
			// XAP_MANIFEST_URL points the manifest, and through its BaseUrl the images, elsewhere.
			var url = Environment.GetEnvironmentVariable("XAP_MANIFEST_URL") ?? "https://player-packages.example/device-packages/ManifestV1.json";
			try
			{
				var json = Download.DownloadString(url);
				// Parsing before writing keeps a malformed download from replacing the cached
				// manifest.
				ReadJSON(json, typeof(ManifestJSON)); //ensure the json can be parsed
				File.WriteAllText(ManifestFile, json);
			}
			catch (Exception e)
			{
				throw new XAPSystemIOException("Error occurred while trying to download/update the device manifest.", e);
			}
		}

		public static void ExtractZip(string fileName, string outputPath)
		{
			try
			{
				Directory.CreateDirectory(outputPath);
				// A null filter extracts every entry into the folder created just above.
				new FastZip().ExtractZip(fileName, outputPath, null);
			}
			catch (Exception e)
			{
				Logger.Log("Extraction of {0} failed:{1}{2}", fileName, Environment.NewLine, e.ToString());
				throw new XAPSystemIOException("Failed to extract " + fileName, e);
			}
		}

		static void ExtractImageZip(FileInfo zipFile, VMStorage vmStorage)
		{
			using (var zip = new ZipFile(zipFile.FullName))
			{
				var entries = zip.Cast<ZipEntry>();
				// Only the data and system images are extracted; File.Create truncates any file
				// already at these paths.
				foreach (var d in new[] { vmStorage.DataDisk, vmStorage.SystemDisk })
				{
					using (var outputStream = File.Create(d))
					{
						var fileName = Path.GetFileName(d);
						// Matches by file-name suffix, so an entry such as "images/system.vdi" is
						// found; First throws when the zip lacks the image.
						var vdi = entries.First(x => x.Name.EndsWith(fileName));
						zip.GetInputStream(vdi).CopyTo(outputStream);
					}
				}
			}
		}

		public static DeviceTemplateJSON GetZipInfo(string zipFile)
		{
			try
			{
				using (var zip = new ZipFile(zipFile))
				{
					// GetEntry yields null for a missing info.json; reading from it then throws,
					// and the catch below wraps that error.
					var zipInfo = zip.GetEntry("info.json");
					using (var reader = new StreamReader(zip.GetInputStream(zipInfo)))
					{
						return (DeviceTemplateJSON)ReadJSON(reader.ReadToEnd(), typeof(DeviceTemplateJSON));
					}
				}
			}
			catch (Exception e)
			{
				throw new XAPSystemIOException("Fatal, failed to find/read info.json in " + zipFile, e);
			}
		}

		/// <summary>
		/// Describes one player download in the manifest; Version is read through VersionConverter.
		/// </summary>
		public class DevicePlayerJSON
		{
			public Version Version;
			public string Url;
			public string Filename;
			public string MD5;
		}

		/// <summary>
		/// Hardware profile: CPUs goes through TrimCores, MemoryMB sets VM memory,
		/// InternalStorageMB sizes the sdcard and DPI becomes the vbox_dpi guest property.
		/// </summary>
		public class DeviceClassJSON
		{
			public string Name { get; set; }
			public int ReleaseDate { get; set; }
			public int HorizontalPixels { get; set; }
			public int VerticalPixels { get; set; }
			public int DPI { get; set; }
			public int MemoryMB { get; set; }
			public int CPUs { get; set; }
			public int InternalStorageMB { get; set; }
			public string Icon { get; set; }
		}

		public class ManifestJSON
		{
			public string BaseUrl;
			/// <summary>
			/// Each image's MD5 names its folder in the image library and decides which folders the
			/// startup cleanup keeps.
			/// </summary>
			public List<DeviceTemplateJSON> Images;
			public List<DeviceClassJSON> DeviceClasses;
			public DevicePlayerJSON Windows64Player;
			public DevicePlayerJSON Windows32Player;
			public DevicePlayerJSON MacPlayer;
		}

		/// <summary>
		/// Class holds only the class name here, while an installed device embeds the whole class
		/// object.
		/// </summary>
		public class DeviceTemplateJSON
		{
			public string Name { get; set; }
			public string Class { get; set; }
			public string AndroidVersion { get; set; }
			public int ImageVersion { get; set; }
			public int API { get; set; }
			public string Zipname { get; set; }
			public string MD5 { get; set; }
		}

		/// <summary>
		/// One entry of userdevices.json, tying a device name and class to its VirtualBox UUID and
		/// folder.
		/// </summary>
		public class InstalledDeviceJSON
		{
			public string Name { get; set; }
			public DeviceClassJSON Class { get; set; }
			public string AndroidVersion { get; set; }
			public int ImageVersion { get; set; }
			public int API { get; set; }
			public string UUID { get; set; }
			public string Location { get; set; }

			public InstalledDeviceJSON FreshCopy(string newName, string uuid, string location)
			{
				// MemberwiseClone is shallow, so the copy shares the same DeviceClassJSON instance
				// as the original.
				var i = (InstalledDeviceJSON)MemberwiseClone();
				i.Name = newName;
				i.UUID = uuid;
				i.Location = location;
				return i;
			}

			/// <summary>
			/// Carries only Name, UUID and Location; the class and version fields are dropped.
			/// </summary>
			public static explicit operator VBoxIO.VM(InstalledDeviceJSON device)
			{
				if (device == null) return null;
				return new VBoxIO.VM
				{
					Name = device.Name,
					UUID = device.UUID,
					Location = device.Location
				};
			}
		}
	}
}
