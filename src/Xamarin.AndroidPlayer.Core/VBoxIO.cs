/*
 * Wraps the VBoxManage command-line tool. Queries and actions build an argument array and pass it
 * to VBoxManage, which locates the tool, retries on COM server start failures, and turns error
 * output into a typed VirtualBoxException chosen from errorRegexes. Query methods hand the output
 * to ParseVBoxManageOutput with a multiline regex. A Parse*Match helper then maps its capture
 * groups by index into Disk, HostOnlyInterface, DHCPServer or VM objects. Checks such as VMExists,
 * GetVMDeviceState and GetVMDiskState re-run a full listing on each call and filter it by UUID.
 * The cached tool path is the only value that changes between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;

namespace Xamarin.AndroidPlayer
{
	public static class VBoxIO
	{
		/// <summary>
		/// Full path of the tool, filled by the first VBoxManage call and reused afterwards; it
		/// stays null while FindVBoxManageCommand keeps failing, so the search is repeated until it
		/// succeeds once.
		/// </summary>
		static string VBoxManageCommand = null;

		/// <summary>
		/// Subclass of System.Net.IPAddress that adds byte-wise operators; Parse re-wraps the
		/// framework's result so the operators below apply to parsed addresses.
		/// </summary>
		public class IPAddress : System.Net.IPAddress
		{
			public IPAddress (byte[] bytes) : base (bytes)
			{
			}

			public static bool operator < (IPAddress a, IPAddress b) {
				return a.GetAddressBytes ().Zip (b.GetAddressBytes (), (x, y) => x.CompareTo (y)).FirstOrDefault (c => c != 0) < 0;
			}

			public static bool operator > (IPAddress a, IPAddress b) {
				return b < a;
			}

			public static IPAddress operator & (IPAddress a, IPAddress b) {
				return new IPAddress (Enumerable.Range (0, a.GetAddressBytes ().Length).Select (i => (byte) ( a.GetAddressBytes()[i] & b.GetAddressBytes()[i])).ToArray());
			}

			public static IPAddress Parse (string ipString)
			{
				return new IPAddress (System.Net.IPAddress.Parse(ipString).GetAddressBytes());
			}
		}

		/// <summary>
		/// One block of 'list -l hdds' output; most fields are the trimmed text of a DiskRegex
		/// group, AutoReset and Encryption become flags, and InUseBy carries only the name and UUID
		/// of the machine using the disk.
		/// </summary>
		public class Disk {
			public string UUID,
						  ParentUUID;

			public string State,
						  Type;

			public bool AutoReset;

			public string Location,
						  StorageFormat,
						  FormatVariant,
						  Capacity,
						  Size;

			public bool Encryption;

			public VM InUseBy;
			public string[] ChildUUIDs;
		}

		/// <summary>
		/// One block of 'list hostonlyifs' output, filled by ParseHostOnlyIFMatch; IPV6Address is
		/// null when the tool prints no IPv6 address.
		/// </summary>
		public class HostOnlyInterface {
			public string Name,
						  GUID;

			public bool DHCP;

			public IPAddress IPAddress,
							 NetworkMask,
							 IPV6Address;
			public int IPV6NetworkMaskPrefixLength;

			public string HardwareAddress,
						  MediumType,
						  Status,
						  VBoxNetworkName;
		}

		/// <summary>
		/// One block of 'list dhcpservers' output, filled by ParseDHCPMatch; Enabled is true only
		/// for the exact text 'Yes'.
		/// </summary>
		public class DHCPServer {
			public string NetworkName;

			public IPAddress IP,
							 NetworkMask,
							 LowerIP,
							 UpperIP;

			public bool Enabled;
		}

		/// <summary>
		/// Machine read from a listing; Location is the folder holding its settings file, not the
		/// file itself, and State is the coarse value from StateParse. The disk parser fills only
		/// Name and UUID.
		/// </summary>
		public class VM {
			public string Name,
						  UUID,
						  Location;

			public VMState State;
		}

		/// <summary>
		/// Searches VBOX_INSTALL_PATH, then VBOX_MSI_INSTALL_PATH, then each PATH entry. Each
		/// executable name is tried in every directory before moving to the next name, so
		/// 'VBoxManage.exe' in any directory wins over 'vboxmanage' in an earlier one. Returns the
		/// first existing file's full path, or logs and throws VirtualBoxException.
		/// </summary>
		public static string FindVBoxManageCommand ()
		{
			char sep = Path.PathSeparator;
			string maybePath = Environment.GetEnvironmentVariable ("PATH");
			string installPath = Environment.GetEnvironmentVariable ("VBOX_INSTALL_PATH");
			string msiInstallPath = Environment.GetEnvironmentVariable ("VBOX_MSI_INSTALL_PATH");

			List<string> pathsToSearch = new List<string> ();
			if (installPath != null)
				pathsToSearch.Add (installPath);
			if (msiInstallPath != null)
				pathsToSearch.Add (msiInstallPath);

			pathsToSearch.AddRange (maybePath.Split (sep));

			string[] executableNames = new string[] {
				"VBoxManage.exe",
				"vboxmanage",
				"VBoxManage"
			};

			foreach (string executableName in executableNames) {
				foreach (string directory in pathsToSearch) {
					string maybeExe = Path.Combine (directory, executableName);
					if (File.Exists (maybeExe)) {
						return maybeExe;
					}
				}
			}

			Logger.Log ("I can't find VBoxManage anywhere; it should on the path, in a 'VirtualBox' directory relative to this executable, or in %VBOX_INSTALL_PATH%.");

			throw new VirtualBoxException ("Unable to locate VirtualBox Management tools.");
		}

		/// <summary>
		/// Tried in array order against the full result text, and the first matching pattern
		/// decides the exception type, so more specific patterns must come before broader ones.
		/// Each type must derive from VirtualBoxException and have a single-string constructor,
		/// because VBoxManage builds it with Activator.CreateInstance and casts it.
		/// </summary>
		static ExceptionRecogniser[] errorRegexes = new ExceptionRecogniser[] {
			new ExceptionRecogniser(
				"Invalid machine state: PoweredOff|Machine '.*' is not currently running",
				typeof(AlreadyOffException)
			),
			new ExceptionRecogniser(
				"Cannot delete the current state of the running machine",
				typeof(SnapshotInvalidStateException)
			),
			new ExceptionRecogniser(
				"No storage device attached to device",
				typeof(NoStorageAttachedException)
			),
			new ExceptionRecogniser(
				"The host network interface with the given name could not be found",
				typeof(NoSuchAdapterException)
			),
			new ExceptionRecogniser(
				"Storage controller named .* already exists",
				typeof(ControllerExistsException)
			),
			new ExceptionRecogniser(
				"Cannot register the hard disk .* because a hard disk .* with UUID .* already exists",
				typeof(UUIDClashException)
			),
			new ExceptionRecogniser(
				"terminated unexpectedly",
				typeof(GenericStartupException)
			),
			new ExceptionRecogniser(
				"Failed to create the host-only adapter",
				typeof(HostOnlyIFCreationException)
			),
			new ExceptionRecogniser(
				"Time out or interruption while waiting for a notification",
				typeof(VBoxManageTimeoutException)
			),
			new ExceptionRecogniser(
				"Could not find a registered machine named",
				typeof(MachineNotFoundException)
			),
			new ExceptionRecogniser(
				"Machine settings file '.*' already exists",
				typeof(InvalidMachineNameException)
			),
			new ExceptionRecogniser(
				"Could not (?:create|rename) (?:a|the) (?:settings file|directory) '.*'",
				typeof(InvalidMachineNameException)
			),
			new ExceptionRecogniser(
				"The object is not ready",
				typeof(InvalidMachineDiskStateException)
			),
			new ExceptionRecogniser(
				"VT-x is disabled in the BIOS",
				typeof(VTxException)
			),
			new ExceptionRecogniser(
				"VBoxManage: error: Runtime error opening .* for reading: -102",
				typeof(InaccessibleMachineException)
			),
			new ExceptionRecogniser(
				"ExitCode: -1073741502",
				typeof(DLLInitialisationException)
			),
			new ExceptionRecogniser(
				"code E_ACCESSDENIED",
				typeof(AccessDeniedException)
			)
		};

		/// <summary>
		/// Runs the tool and returns its result, or throws. If exception names the type a
		/// recognised error maps to, that error is only logged and the result is returned, which
		/// lets GetVMs parse output from a failed run. Unrecognised failures always throw a plain
		/// VirtualBoxException.
		/// </summary>
		public static ProcessResult VBoxManage (string[] arguments, Type exception = null)
		{
			VBoxManageCommand = VBoxManageCommand ?? FindVBoxManageCommand ();
			ProcessResult result = new ProcessResult ();

			// Only variable names that start with neither DYLD_ nor LD_ are handed to CLI.Run.
			IEnumerable<string> filteredVars = Environment.GetEnvironmentVariables ().Keys.Cast<string> ().Where (k =>
				!k.StartsWith ("DYLD_") && !k.StartsWith ("LD_"));

			int i;
			// Up to three attempts, sleeping one second after each run whose standard error names
			// CO_E_SERVER_EXEC_FAILURE. If the second attempt is clean, the loop breaks with i =
			// 1; only three failing runs leave i at 3.
			for (i = 0; i < 3; i++) {
				result = CLI.Run (VBoxManageCommand, arguments, filteredVars,
					timeout: int.MaxValue);
				Regex COMError = new Regex ("CO_E_SERVER_EXEC_FAILURE");
				if (!COMError.Match (result.StandardError).Success) {
					break;
				}
				Thread.Sleep (1000);
			}

			if (i == 3) {
				throw new VirtualBoxException ("VirtualBox COM error repeated 3 times");
			}

			// A run counts as failed on a non-zero exit code, or when standard error contains
			// 'VBoxManage: error:' or 'VBoxManage.exe: error:' even with exit code 0.
			Regex regex = new Regex ("VBoxManage(\\.exe)?: error:");

			if (result.ExitCode != 0 || regex.Match (result.StandardError).Success) {
				string message = "VBoxManage command failed.";

				string logMessage = message + string.Format (" This was the command:{0}'{1} {2}'{0}{3}",
							Environment.NewLine,
							VBoxManageCommand,
							CLI.ConstructCommandLine (arguments),
							result.ToString ());

				Logger.Log (logMessage);

				// Matched against the whole result.ToString() text, the same text that was just
				// logged, not standard error alone.
				ExceptionRecogniser recognised = errorRegexes.FirstOrDefault (x =>
					new Regex (x.regex).Match (result.ToString ()).Success);

				if (recognised != null) {
					Logger.Log ("Error recognised as {0}", recognised.type.Name);
					// The message names only the subcommand, arguments[0]; the full command line
					// goes into Data["command"].
					VirtualBoxException recognisedEx = (VirtualBoxException) Activator.CreateInstance ( recognised.type, message + " " + arguments[0] );
					recognisedEx.Data ["command"] = CLI.ConstructCommandLine (arguments);
					recognisedEx.Data ["result"] = result.ToString(); 
					// Exact type comparison, so a subclass of the suppressed type would still be
					// thrown.
					if (!recognisedEx.GetType ().Equals (exception))
						throw recognisedEx;
					else {
						Logger.Log ("Not throwing exception of type {0}", recognisedEx.GetType ().ToString ());
					}
				} else {
					Logger.Log ("Error message not recognised as any standard type");
					VirtualBoxException ex = new VirtualBoxException (message + " See log for further details.");
					ex.Data ["command"] = CLI.ConstructCommandLine (arguments);
					ex.Data ["result"] = result.ToString();
					throw ex;
				}
			}

			return result;
		}

		/// <summary>
		/// Runs the command, passing exception on to VBoxManage, and maps each regex match in
		/// standard output through handler in output order; no match gives an empty list. Multiline
		/// mode makes ^ anchor at every line start, which VMRegex relies on.
		/// </summary>
		public static List<T> ParseVBoxManageOutput<T> (string[] args, string regex, Func<Match, T> handler, Type exception = null)
		{
			ProcessResult results = VBoxManage (args, exception);

			Match[] matches = Regex.Matches (results.StandardOutput, regex, RegexOptions.Multiline).Cast<Match> ().ToArray ();

			return matches.Select<Match, T> (x => {
				return handler (x);
			}).ToList ();
		}

		public static List<string> SimpleVBoxManageOutputParse (string[] args, string regex)
		{
			// Returns the trimmed first capture group of every match; e.g. the pattern "Interface
			// '(.*)' was successfully created" yields the new adapter's name.
			return ParseVBoxManageOutput (args, regex, x => x.Groups [1].Value.Trim (), null);
		}

		/// <summary>
		/// Pairs a pattern string with the exception type it selects; the pattern is compiled anew
		/// on every check.
		/// </summary>
		private class ExceptionRecogniser
		{
			public string regex;
			public Type type;

			public ExceptionRecogniser (string _regex, Type _type)
			{
				regex = _regex;
				type = _type;
			}
		}

		/// <summary>
		/// Matches one disk block as consecutive lines, and groups 1 to 14 map in order to
		/// ParseDiskMatch's indices. The Auto-Reset and Encryption lines are optional and leave
		/// their groups empty when absent; the child UUID list is captured only when present. A
		/// block matches only if its in-use part has a name followed by '(UUID: ' and a
		/// 36-character UUID.
		/// </summary>
		static string DiskRegex = "UUID:\\s+(.*)\\nParent UUID:\\s+(.*)\\nState:\\s+(.*)\\nType:\\s+(.*)\\n(?:Auto-Reset:\\s+(.*)\\n)?Location:\\s+(.*)\\nStorage format:\\s+(.*)\\nFormat variant:\\s+(.*)\\nCapacity:\\s+(.*)\\nSize on disk:\\s+(.*)\\n(?:Encryption:\\s+(.*)\\n)?In use by VMs:\\s+(.*?)\\s\\(UUID:\\s([a-f\\d-]{36})\\)(?:.*\\sChild UUIDs:((?:\\s+[a-z\\d-]{36})+))?";

		public enum DiskState
		{
			Unlocked,
			Locked
		}

		/// <summary>
		/// values[0] is the whole match, so field indices start at 1. A missing Auto-Reset or
		/// Encryption line gives an empty group, and AutoReset or Encryption false. The child list
		/// is trimmed before splitting, so leading whitespace adds no empty first entry, while an
		/// empty list yields one empty string.
		/// </summary>
		static Disk ParseDiskMatch (Match match)
		{
			List<string> values = match.Groups.Cast<Group> ().Select (y => y.Value.Trim ()).ToList ();

			return new Disk {
				UUID = values [1],
				ParentUUID = values [2],
				State = values [3],
				Type = values [4],
				AutoReset = values [5] == "On",
				Location = values [6],
				StorageFormat = values [7],
				FormatVariant = values [8],
				Capacity = values [9],
				Size = values [10],
				Encryption = values [11] != "disabled" && values [11] != "",
				InUseBy = new VM {
					Name = values [12],
					UUID = values [13]
				},
				ChildUUIDs = Regex.Split (values [14], "\\s+")
			};
		}

		public static List<Disk> GetDisks ()
		{
			string[] args = new string[] { "list", "-l", "hdds" };
			return ParseVBoxManageOutput (args, DiskRegex, ParseDiskMatch);
		}

		/// <summary>
		/// Base disks, those with Parent UUID 'base', used by the given machine; each call runs a
		/// full disk listing.
		/// </summary>
		public static List<Disk> RegisteredDiscImages (string vmUUID)
		{
			return GetDisks ().Where (x => x.ParentUUID == "base" && x.InUseBy.UUID == vmUUID).ToList ();
		}

		/// <summary>
		/// Field names of 'list hostonlyifs' in output order. The list builds HostOnlyRegex and
		/// also fixes the group indices ParseHostOnlyIFMatch reads, so reordering or inserting an
		/// entry shifts every later index.
		/// </summary>
		static readonly List<string> hostOnlyIFProperties = new List<string> {
				"Name",
				"GUID",
				"DHCP",
				"IPAddress",
				"NetworkMask",
				"IPV6Address",
				"IPV6NetworkMaskPrefixLength",
				"HardwareAddress",
				"MediumType",
				"Status",
				"VBoxNetworkName"
		};

		/// <summary>
		/// Joins one "name:\s+(.*)" piece per property with newlines; e.g. the first two give
		/// "Name:\s+(.*)\nGUID:\s+(.*)". The properties must therefore appear on consecutive lines
		/// in this order.
		/// </summary>
		static string HostOnlyRegex = hostOnlyIFProperties.Select (x => x + ":\\s+(.*)").Aggregate ((x, y) => x + "\n" + y);

		/// <summary>
		/// IPV6Address stays null when its group is empty. The prefix length goes through
		/// Convert.ToInt32, which throws FormatException on non-numeric text.
		/// </summary>
		static HostOnlyInterface ParseHostOnlyIFMatch (Match match)
		{
			List<string> values = match.Groups.Cast<Group> ().Select (y => y.Value.Trim ()).ToList ();

			return new HostOnlyInterface {
				Name = values [1],
				GUID = values [2],
				DHCP = values [3] == "Enabled",
				IPAddress = IPAddress.Parse (values [4]),
				NetworkMask = IPAddress.Parse (values [5]),
				IPV6Address = values [6] == "" ? null : IPAddress.Parse (values [6]),
				IPV6NetworkMaskPrefixLength = Convert.ToInt32 (values [7]),
				HardwareAddress = values [8],
				MediumType = values [9],
				Status = values [10],
				VBoxNetworkName = values [11]
			};
		}

		/// <summary>
		/// Same scheme as hostOnlyIFProperties: the order fixes both DHCPRegex and ParseDHCPMatch's
		/// indices, and names must match the output's case.
		/// </summary>
		static readonly List<string> dhcpIFProperties = new List<string> {
				"NetworkName",
				"IP",
				"NetworkMask",
				"lowerIPAddress",
				"upperIPAddress",
				"Enabled"
		};

		static string DHCPRegex = dhcpIFProperties.Select (x => x + ":\\s+(.*)").Aggregate ((x, y) => x + "\n" + y);

		/// <summary>
		/// IPAddress.Parse throws FormatException on malformed text, so one bad block fails the
		/// whole GetDHCPs call.
		/// </summary>
		static DHCPServer ParseDHCPMatch (Match match)
		{
			List<string> values = match.Groups.Cast<Group> ().Select (y => y.Value.Trim ()).ToList ();

			return new DHCPServer {
				NetworkName = values [1],
				IP = IPAddress.Parse (values [2]),
				NetworkMask = IPAddress.Parse (values [3]),
				LowerIP = IPAddress.Parse (values [4]),
				UpperIP = IPAddress.Parse (values [5]),
				Enabled = values [6] == "Yes"
			};
		}

		public static List<HostOnlyInterface> GetHostOnlyIFs ()
		{
			string[] args = new string[] { "list", "hostonlyifs" };
			return ParseVBoxManageOutput (args, HostOnlyRegex, ParseHostOnlyIFMatch);
		}

		public static List<DHCPServer> GetDHCPs ()
		{
			string[] args = new string[] { "list", "dhcpservers" };
			return ParseVBoxManageOutput (args, DHCPRegex, ParseDHCPMatch);
		}

		/// <summary>
		/// Adds and enables a DHCP server on the named host-only interface, handing out lowerIP to
		/// upperIP; failures surface as exceptions from VBoxManage.
		/// </summary>
		public static void AddDHCPServer (string name, IPAddress ip, IPAddress netmask, IPAddress lowerIP, IPAddress upperIP)
		{
			string[] args = new string[] {
				"dhcpserver",
				"add",
				"--ifname",
				name,
				"--ip",
				ip.ToString (),
				"--netmask",
				netmask.ToString (),
				"--lowerip",
				lowerIP.ToString (),
				"--upperip",
				upperIP.ToString (),
				"--enable"
			};

			VBoxManage (args);
		}

		/// <summary>
		/// Creates an adapter, takes its name from the success message, and re-lists interfaces to
		/// return the full record. Enumerable.First throws InvalidOperationException if the message
		/// or the listed adapter is missing.
		/// </summary>
		public static HostOnlyInterface CreateHostOnlyIF ()
		{
			List<string> names = SimpleVBoxManageOutputParse (new string[] { "hostonlyif", "create" },
					"Interface '(.*)' was successfully created");
			string name = names.First ();
			return GetHostOnlyIFs ().First (x => x.Name == name);
		}

		/// <summary>
		/// Maps the tool's state text to the coarse VMState; both 'poweroff' and 'powered off' map
		/// to Off. Only the off, running, starting and stopping texts fall outside Error and Busy,
		/// and text not listed becomes Error in ParseVMMatch.
		/// </summary>
		static readonly Dictionary<string, VMState> StateParse = new Dictionary<string, VMState> {
			{ "poweroff", VMState.Off },
			{ "powered off", VMState.Off },
			{ "saved", VMState.Error },
			{ "aborted", VMState.Error },
			{ "teleported", VMState.Error },
			{ "running", VMState.Running},
			{ "paused", VMState.Error },
			{ "gurumeditation", VMState.Error },
			{ "livesnapshotting", VMState.Error },
			{ "teleporting", VMState.Error },
			{ "starting", VMState.Starting },
			{ "stopping", VMState.Stopping },
			{ "restoring", VMState.Busy },
			{ "teleportingpausedvm", VMState.Error },
			{ "teleportingin", VMState.Error },
			{ "restoringsnapshot", VMState.Busy },
			{ "deletingsnapshot", VMState.Busy },
			{ "settingup", VMState.Busy },
			{ "unknown", VMState.Error }
		};

		/// <summary>
		/// Anchors 'Name:' at a line start, lazily skips to a 'UUID:' line followed by 'Config
		/// file:', then to 'State:', and captures up to the first '('. E.g. 'State: running (since
		/// ...)' captures 'running ', which ParseVMMatch trims.
		/// </summary>
		static readonly string VMRegex = "^Name:\\s+(.*)[\\s\\S]+?UUID:\\s+(.*)\\nConfig file:\\s+(.*)[\\s\\S]+?State:\\s+([^\\(]+)";

		/// <summary>
		/// The trimmed state text is looked up in StateParse, falling back to Error.
		/// </summary>
		static VM ParseVMMatch (Match match)
		{
			List<string> values = match.Groups.Cast<Group> ().Select (y => y.Value.Trim ()).ToList ();

			VMState result;

			return new VM {
				Name = values [1],
				UUID = values [2],
				Location = Path.GetDirectoryName (values [3]),
				State = StateParse.TryGetValue (values [4], out result) ? result : VMState.Error
			};
		}

		/// <summary>
		/// Passes InaccessibleMachineException so that an inaccessible machine does not abort the
		/// listing; the output is still parsed.
		/// </summary>
		public static List<VM> GetVMs ()
		{
			string[] args = new string[] { "list", "-l", "vms" };
			return ParseVBoxManageOutput (args, VMRegex, ParseVMMatch, typeof(InaccessibleMachineException));
		}

		public static bool VMExists (string vmUUID)
		{
			return GetVMs ().FirstOrDefault (x => x.UUID == vmUUID) != null;
		}

		/// <summary>
		/// True when the machine-readable name property reads '&lt;inaccessible&gt;'.
		/// </summary>
		public static bool IsVMInaccessible (string vmUUID)
		{
			return GetVMProperty (vmUUID, "name") == "<inaccessible>";
		}

		/// <summary>
		/// Unlike GetVMs, nothing is suppressed here, so an inaccessible-machine error throws.
		/// </summary>
		public static List<VM> GetRunningVMs ()
		{
			string[] args = new string[] { "list", "-l", "runningvms" };
			return ParseVBoxManageOutput (args, VMRegex, ParseVMMatch);
		}

		public enum VMState
		{
			Off,
			Starting,
			Running,
			Stopping,
			Busy,
			Deleted,
			Error
		}

		/// <summary>
		/// A UUID missing from the full listing is reported as Deleted.
		/// </summary>
		public static VMState GetVMDeviceState (string vmUUID)
		{
			VM match = GetVMs ().FirstOrDefault (x => x.UUID == vmUUID);
			if (match != null) {
				return match.State;
			}
			return VMState.Deleted;
		}

		/// <summary>
		/// Locked if any base disk of the machine has 'locked' in its state text (case-sensitive),
		/// e.g. 'locked write'; a machine with no such disks is Unlocked.
		/// </summary>
		public static DiskState GetVMDiskState (string vmUUID)
		{
			var disks = RegisteredDiscImages (vmUUID);
			if (disks.Any (x => x.State.Contains ("locked"))) 
				return DiskState.Locked;
			return DiskState.Unlocked;
		}

		public static bool VMIsRunning (string vmUUID)
		{
			return GetRunningVMs ().FirstOrDefault (x => x.UUID == vmUUID) != null;
		}

		public static string[] FilteredVMInfo (string vmUUID, string regexString)
		{
			return SimpleVBoxManageOutputParse (new string[] { "showvminfo", vmUUID, "--machinereadable" }, regexString).ToArray ();
		}

		public static string[] FilteredHostInfo (string regexString)
		{
			return SimpleVBoxManageOutputParse (new string[] { "list", "hostinfo" }, regexString).ToArray ();
		}

		/// <summary>
		/// Builds a pattern such as cpus"?=\"?([^"]+)"?\s over --machinereadable output, so both
		/// cpus=2 and name="x" forms match. Returns the first capture, or an empty string when
		/// nothing matches.
		/// </summary>
		public static string GetVMProperty (string vmUUID, string propertyName)
		{
			string[] results = FilteredVMInfo (vmUUID, propertyName + "\"?=\"?([^\"]+)\"?\\s");
			if (results.Length < 1) {
				return string.Empty;
			}
			return results [0];
		}

		public static string VMFolder (string vmUUID)
		{
			string maybePath = GetVMProperty (vmUUID, "CfgFile");
			return Path.GetDirectoryName (maybePath);
		}

		/// <summary>
		/// Reads the first 'Processor online count' number from the host info listing.
		/// </summary>
		public static int GetHostCoreCount ()
		{
			int result = 1;
			int.TryParse (FilteredHostInfo ("Processor online count: *([0-9-]+)") [0], out result);
			return result;
		}

		/// <summary>
		/// A missing or non-numeric cpus value, including the empty string GetVMProperty returns
		/// when nothing matches, falls back to 1 core.
		/// </summary>
		public static int GetDeviceCoreCount (string vmUUID)
		{
			int result;
			if (!int.TryParse (GetVMProperty (vmUUID, "cpus"), out result)) {
				return 1;
			}
			return result;
		}

		/// <summary>
		/// Ends VirtualBox's COM server; the next VBoxManage call starts a fresh one.
		/// </summary>
		public static void RestartVBox ()
		{
			foreach (var p in System.Diagnostics.Process.GetProcessesByName ("VBoxSVC")) {
				p.Kill ();
				p.WaitForExit ();
			}
		}

		/// <summary>
		/// Starts the machine without a window; errors such as VT-x being disabled come back as
		/// their mapped types, here VTxException.
		/// </summary>
		public static void StartVM (string vmUUID)
		{
			VBoxManage (new string[] {
				"startvm",
				vmUUID,
				"--type",
				"headless"
			});
		}

		/// <summary>
		/// Hard power-off; if the machine is already off, the tool's error maps through the first
		/// recogniser to AlreadyOffException, which callers can catch separately.
		/// </summary>
		public static void StopVM (string vmUUID)
		{
			VBoxManage (new string[] {
				"controlvm",
				vmUUID,
				"poweroff"
			});
		}
	}
}
