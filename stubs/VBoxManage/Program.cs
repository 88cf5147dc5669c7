/*
 * STAND-IN for VirtualBox's VBoxManage, which is not on this machine. It answers only the
 * commands and output lines that VBoxIO and XAPSystemIO parse, and keeps real state (machines,
 * disks, snapshots, host-only interfaces, DHCP servers, guest properties) in state.json under
 * VBOX_USER_HOME (else ~/.VirtualBox). No machine runs: startvm only marks the machine running
 * and sets the guest's IP property to VBOX_STUB_GUEST_IP (default 127.0.0.1, this machine).
 * Errors go to standard error as "VBoxManage: error: ..." with exit code 1, as the real tool does.
 */
using System.Text.Json;

/// <summary>
/// Machines, disks, snapshots, host-only interfaces and DHCP servers are only records in one JSON
/// file, which each run reads and rewrites under an exclusive lock. No virtual machine is ever
/// booted and no disk image is ever read, so output carries only what these records hold, unlike
/// VirtualBox, which reports live machine and medium data.
/// </summary>
class Machine
{
	public string Name { get; set; }
	public string UUID { get; set; }
	public string CfgFile { get; set; }
	public string State { get; set; } = "poweroff";
	public Dictionary<string, string> Settings { get; set; } = new ();
	public Dictionary<string, string> Properties { get; set; } = new ();
	public Dictionary<string, string> Attached { get; set; } = new ();
	public Dictionary<string, string> Snapshots { get; set; } = new ();
}

class HostOnlyIF
{
	public string Name { get; set; }
	public string IP { get; set; }
	public string Mask { get; set; }
}

class DHCP
{
	public string NetworkName { get; set; }
	public string IP { get; set; }
	public string Mask { get; set; }
	public string Lower { get; set; }
	public string Upper { get; set; }
	public bool Enabled { get; set; }
}

class State
{
	public List<Machine> Machines { get; set; } = new ();
	public Dictionary<string, string> Disks { get; set; } = new ();
	public Dictionary<string, string> DiskUUIDs { get; set; } = new ();
	public List<HostOnlyIF> HostOnlyIFs { get; set; } = new ();
	public List<DHCP> DHCPs { get; set; } = new ();
}

class VBoxError : Exception
{
	public VBoxError (string message) : base (message) { }
}

static class Program
{
	static string Home = Environment.GetEnvironmentVariable ("VBOX_USER_HOME") ?? Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.UserProfile), ".VirtualBox");
	static string StateFile => Path.Combine (Home, "state.json");
	static string[] a;

	static int Main (string[] args)
	{
		a = args;
		Directory.CreateDirectory (Home);
		try {
			// Unlike VirtualBox, which waits for the property to change, this returns as soon as
			// the named property holds any value, even one set before the call, polling every 100
			// ms.
			if (args [0] == "guestproperty" && args [1] == "wait") {
				while (true) {
					string value = null;
					Locked (s => Find (s, args [2]).Properties.TryGetValue (args [3], out value));
					if (value != null) {
						Console.WriteLine ("Name: {0}, value: {1}, flags: ", args [3], value);
						return 0;
					}
					Thread.Sleep (100);
				}
			}
			Locked (Run);
			return 0;
		} catch (VBoxError e) {
			Console.Error.WriteLine ("VBoxManage: error: " + e.Message);
			return 1;
		}
	}

	/// Runs f on the state read under an exclusive lock of the state file, then writes it back.
	static void Locked (Action<State> f)
	{
		for (;;) {
			try {
				using var fs = new FileStream (StateFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
				var s = fs.Length == 0 ? new State () : JsonSerializer.Deserialize<State> (fs);
				f (s);
				fs.SetLength (0);
				JsonSerializer.Serialize (fs, s, new JsonSerializerOptions { WriteIndented = true });
				return;
			} catch (IOException) {
				Thread.Sleep (20);
			}
		}
	}

	static string Opt (string name, string fallback = null)
	{
		int i = Array.IndexOf (a, name);
		return i >= 0 && i + 1 < a.Length ? a [i + 1] : fallback;
	}

	static Machine Find (State s, string id)
	{
		return s.Machines.FirstOrDefault (m => m.UUID == id || m.Name == id)
			?? throw new VBoxError (string.Format ("Could not find a registered machine named '{0}'", id));
	}

	static string NewUUID () => Guid.NewGuid ().ToString ();

	static void RegisterDisk (State s, string path, string uuid)
	{
		var other = s.Disks.FirstOrDefault (d => d.Value == uuid && d.Key != path);
		if (other.Key != null)
			throw new VBoxError (string.Format ("Cannot register the hard disk '{0}' {{{1}}} because a hard disk '{2}' with UUID {{{1}}} already exists", path, uuid, other.Key));
		s.Disks [path] = uuid;
	}

	static void Run (State s)
	{
		switch (a [0]) {
		case "--version":
			// A fixed version string, not the version of an installed VirtualBox.
			Console.WriteLine ("7.0.0_STUBr0");
			break;
		case "list":
			List (s, a [a.Length - 1]);
			break;
		case "showvminfo":
			var vm = Find (s, a [1]);
			Console.WriteLine ("name=\"{0}\"\nCfgFile=\"{1}\"", vm.Name, vm.CfgFile);
			foreach (var kv in vm.Settings)
				Console.WriteLine ("{0}=\"{1}\"", kv.Key, kv.Value);
			// The change time shown is the state file's last write, not when this machine's state
			// changed; list vms does the same.
			Console.WriteLine ("VMState=\"{0}\"\nVMStateChangeTime=\"{1:o}\"", vm.State, File.GetLastWriteTimeUtc (StateFile));
			break;
		case "createvm":
			CreateVM (s, Opt ("--name"), Opt ("--basefolder"));
			break;
		case "unregistervm":
			vm = Find (s, a [1]);
			if (vm.State == "running")
				throw new VBoxError ("The object is not ready");
			s.Machines.Remove (vm);
			if (a.Contains ("--delete")) {
				foreach (var disk in vm.Attached.Values.Concat (vm.Snapshots.Values).ToList ()) {
					s.Disks.Remove (disk);
					File.Delete (disk);
				}
				File.Delete (vm.CfgFile);
				// As VirtualBox does, the machine's folders go too once nothing else is in them.
				var dir = Path.GetDirectoryName (vm.CfgFile);
				foreach (var d in Directory.GetDirectories (dir, "*", SearchOption.AllDirectories).Reverse ().Append (dir))
					if (!Directory.EnumerateFileSystemEntries (d).Any ())
						Directory.Delete (d);
			}
			break;
		case "modifyvm":
			vm = Find (s, a [1]);
			for (int i = 2; i + 1 < a.Length; i += 2) {
				if (a [i] == "--name")
					Rename (s, vm, a [i + 1]);
				else
					vm.Settings [a [i].TrimStart ('-')] = a [i + 1];
			}
			break;
		case "storagectl":
			vm = Find (s, a [1]);
			if (vm.Settings.ContainsKey ("storagecontroller-" + Opt ("--name")))
				throw new VBoxError (string.Format ("Storage controller named '{0}' already exists", Opt ("--name")));
			vm.Settings ["storagecontroller-" + Opt ("--name")] = Opt ("--add");
			break;
		case "createhd":
			var file = Path.GetFullPath (Opt ("--filename"));
			if (File.Exists (file))
				throw new VBoxError (string.Format ("Could not create the medium storage unit '{0}'", file));
			using (var f = File.Create (file))
				f.SetLength (Math.Min (long.Parse (Opt ("--size")), 16) * 1024);
			var id = NewUUID ();
			RegisterDisk (s, file, id);
			Console.WriteLine ("Medium created. UUID: " + id);
			break;
		case "internalcommands":
			file = Path.GetFullPath (a [2]);
			if (!File.Exists (file))
				throw new VBoxError (string.Format ("Cannot open '{0}'", file));
			s.DiskUUIDs [file] = NewUUID ();
			Console.WriteLine ("UUID changed to: " + s.DiskUUIDs [file]);
			break;
		case "storageattach":
			vm = Find (s, a [1]);
			var slot = Opt ("--storagectl") + "-" + Opt ("--port") + "-" + Opt ("--device");
			file = Opt ("--medium");
			if (file == "none") {
				if (!vm.Attached.Remove (slot))
					throw new VBoxError ("No storage device attached to device slot " + slot);
				break;
			}
			file = Path.GetFullPath (file);
			if (!File.Exists (file))
				throw new VBoxError (string.Format ("Could not find file for the medium '{0}'", file));
			if (!s.Disks.ContainsKey (file))
				RegisterDisk (s, file, s.DiskUUIDs.GetValueOrDefault (file) ?? NewUUID ());
			vm.Attached [slot] = file;
			break;
		case "closemedium":
			var path = s.Disks.FirstOrDefault (d => d.Value == a [2] || d.Key == a [2]).Key
				?? throw new VBoxError ("Could not find file for the medium '" + a [2] + "'");
			s.Disks.Remove (path);
			break;
		case "guestproperty":
			vm = Find (s, a [2]);
			if (a [1] == "set")
				vm.Properties [a [3]] = a [4];
			else if (a [1] == "unset")
				vm.Properties.Remove (a [3]);
			else
				Console.WriteLine (vm.Properties.TryGetValue (a [3], out var value) ? "Value: " + value : "No value set!");
			break;
		case "snapshot":
			Snapshot (s, Find (s, a [1]));
			break;
		case "clonevm":
			Clone (s, Find (s, a [1]));
			break;
		case "startvm":
			vm = Find (s, a [1]);
			if (vm.State == "running")
				throw new VBoxError (string.Format ("The machine '{0}' is already locked for a session (or being unlocked)", vm.Name));
			if (!vm.Attached.Any ())
				throw new VBoxError (string.Format ("The VM session was closed before any attempt to power it on: '{0}' terminated unexpectedly", vm.Name));
			vm.State = "running";
			vm.Properties ["androvm_ip_management"] = Environment.GetEnvironmentVariable ("VBOX_STUB_GUEST_IP") ?? "127.0.0.1";
			Console.WriteLine ("VM \"{0}\" has been successfully started.", vm.Name);
			break;
		case "controlvm":
			vm = Find (s, a [1]);
			if (vm.State != "running")
				throw new VBoxError (string.Format ("Machine '{0}' is not currently running", vm.Name));
			vm.State = "poweroff";
			vm.Properties.Remove ("androvm_ip_management");
			break;
		case "hostonlyif":
			HostOnly (s);
			break;
		case "dhcpserver":
			Dhcp (s);
			break;
		default:
			throw new VBoxError ("Unknown command '" + a [0] + "'");
		}
	}

	static Machine CreateVM (State s, string name, string baseFolder)
	{
		var cfg = Path.Combine (Path.GetFullPath (baseFolder), name, name + ".vbox");
		if (File.Exists (cfg) || s.Machines.Any (m => m.CfgFile == cfg))
			throw new VBoxError (string.Format ("Machine settings file '{0}' already exists", cfg));
		try {
			if (name.IndexOfAny (Path.GetInvalidFileNameChars ()) >= 0 || name.Trim () == "")
				throw new IOException ();
			Directory.CreateDirectory (Path.GetDirectoryName (cfg));
			File.WriteAllText (cfg, name);
		} catch (IOException) {
			throw new VBoxError (string.Format ("Could not create the settings file '{0}'", cfg));
		}
		var vm = new Machine { Name = name, UUID = NewUUID (), CfgFile = cfg };
		if (a.Contains ("--register"))
			s.Machines.Add (vm);
		Console.WriteLine ("Virtual machine '{0}' is created and registered.\nUUID: {1}\nSettings file: '{2}'", name, vm.UUID, cfg);
		return vm;
	}

	/// Renames the machine, and its folder and settings file with it, as VirtualBox does.
	static void Rename (State s, Machine vm, string name)
	{
		var oldDir = Path.GetDirectoryName (vm.CfgFile);
		var newDir = Path.Combine (Path.GetDirectoryName (oldDir), name);
		if (Directory.Exists (newDir))
			throw new VBoxError (string.Format ("Could not rename the directory '{0}' to '{1}'", oldDir, newDir));
		Directory.Move (oldDir, newDir);
		File.Move (Path.Combine (newDir, vm.Name + ".vbox"), Path.Combine (newDir, name + ".vbox"));
		string Moved (string p) => p.StartsWith (oldDir + Path.DirectorySeparatorChar) ? newDir + p.Substring (oldDir.Length) : p;
		foreach (var key in s.Disks.Keys.ToList ().Where (k => Moved (k) != k)) {
			s.Disks [Moved (key)] = s.Disks [key];
			s.Disks.Remove (key);
		}
		foreach (var m in new [] { vm.Attached, vm.Snapshots })
			foreach (var key in m.Keys.ToList ())
				m [key] = Moved (m [key]);
		vm.Name = name;
		vm.CfgFile = Path.Combine (newDir, name + ".vbox");
	}

	/// A snapshot keeps a copy of each attached disk beside the settings file, under the
	/// snapshot's name; restore copies them back.
	static void Snapshot (State s, Machine vm)
	{
		var name = a [3];
		var dir = Path.Combine (Path.GetDirectoryName (vm.CfgFile), "Snapshots", name);
		if (a [2] == "take") {
			Directory.CreateDirectory (dir);
			foreach (var kv in vm.Attached) {
				// Where VirtualBox makes differencing images, each take copies the whole attached
				// file, and the UUID printed after it is random and kept nowhere.
				var copy = Path.Combine (dir, kv.Key + "-" + Path.GetFileName (kv.Value));
				File.Copy (kv.Value, copy, true);
				vm.Snapshots [name + "|" + kv.Key] = copy;
			}
			Console.WriteLine ("Snapshot taken. UUID: " + NewUUID ());
		} else if (a [2] == "restore") {
			if (vm.State == "running")
				throw new VBoxError ("Cannot delete the current state of the running machine (machine state: Running)");
			var copies = vm.Snapshots.Where (kv => kv.Key.StartsWith (name + "|")).ToList ();
			if (!copies.Any ())
				throw new VBoxError (string.Format ("Could not find a snapshot named '{0}'", name));
			foreach (var kv in copies)
				File.Copy (kv.Value, vm.Attached [kv.Key.Substring (name.Length + 1)], true);
			Console.WriteLine ("Restoring snapshot '{0}'", name);
		}
	}

	static void Clone (State s, Machine from)
	{
		if (from.State == "running")
			throw new VBoxError ("The object is not ready");
		var vm = CreateVM (s, Opt ("--name"), Opt ("--basefolder"));
		var dir = Path.GetDirectoryName (vm.CfgFile);
		vm.Settings = new Dictionary<string, string> (from.Settings);
		vm.Properties = new Dictionary<string, string> (from.Properties);
		foreach (var kv in from.Attached) {
			vm.Attached [kv.Key] = Path.Combine (dir, Path.GetFileName (kv.Value));
			File.Copy (kv.Value, vm.Attached [kv.Key]);
			RegisterDisk (s, vm.Attached [kv.Key], NewUUID ());
		}
		if (Opt ("--mode") == "all")
			foreach (var kv in from.Snapshots) {
				vm.Snapshots [kv.Key] = dir + kv.Value.Substring (Path.GetDirectoryName (from.CfgFile).Length);
				Directory.CreateDirectory (Path.GetDirectoryName (vm.Snapshots [kv.Key]));
				File.Copy (kv.Value, vm.Snapshots [kv.Key]);
			}
	}

	static void HostOnly (State s)
	{
		if (a [1] == "create") {
			int n = 0;
			while (s.HostOnlyIFs.Any (i => i.Name == "vboxnet" + n))
				n++;
			s.HostOnlyIFs.Add (new HostOnlyIF { Name = "vboxnet" + n, IP = "192.168." + (56 + n) + ".1", Mask = "255.255.255.0" });
			Console.WriteLine ("Interface 'vboxnet{0}' was successfully created", n);
			return;
		}
		var iface = s.HostOnlyIFs.FirstOrDefault (i => i.Name == a [2])
			?? throw new VBoxError ("The host network interface with the given name could not be found");
		if (a [1] == "ipconfig") {
			iface.IP = Opt ("--ip");
			iface.Mask = Opt ("--netmask", "255.255.255.0");
		} else if (a [1] == "remove") {
			s.HostOnlyIFs.Remove (iface);
		}
	}

	static void Dhcp (State s)
	{
		var net = Opt ("--netname") ?? "HostInterfaceNetworking-" + Opt ("--ifname");
		var server = s.DHCPs.FirstOrDefault (d => d.NetworkName == net);
		if (a [1] == "add") {
			if (server != null)
				throw new VBoxError (string.Format ("DHCP server already exists for network '{0}'", net));
			s.DHCPs.Add (server = new DHCP { NetworkName = net });
		} else if (server == null) {
			throw new VBoxError (string.Format ("DHCP server does not exist for network '{0}'", net));
		} else if (a [1] == "remove") {
			s.DHCPs.Remove (server);
			return;
		}
		server.IP = Opt ("--ip", server.IP);
		server.Mask = Opt ("--netmask", server.Mask);
		server.Lower = Opt ("--lowerip", server.Lower);
		server.Upper = Opt ("--upperip", server.Upper);
		server.Enabled = a.Contains ("--enable") || server.Enabled && !a.Contains ("--disable");
	}

	static void List (State s, string what)
	{
		switch (what) {
		case "vms":
		case "runningvms":
			foreach (var vm in s.Machines.Where (m => what == "vms" || m.State == "running"))
				Console.WriteLine ("Name:            {0}\nGroups:          /\nUUID:            {1}\nConfig file:     {2}\nState:           {3} (since {4:o})\n",
					vm.Name, vm.UUID, vm.CfgFile, vm.State == "poweroff" ? "powered off" : vm.State, File.GetLastWriteTimeUtc (StateFile));
			break;
		case "hdds":
			foreach (var d in s.Disks) {
				var user = s.Machines.FirstOrDefault (m => m.Attached.ContainsValue (d.Key));
				// Capacity and size on disk are both the file's length in whole MiB, so a disk
				// made by createhd shows 0 MBytes, unlike VirtualBox, which reports the capacity
				// given at creation.
				var size = File.Exists (d.Key) ? new FileInfo (d.Key).Length : 0;
				Console.WriteLine ("UUID:           {0}\nParent UUID:    base\nState:          {1}\nType:           normal (base)\nLocation:       {2}\nStorage format: VDI\nFormat variant: dynamic default\nCapacity:       {3} MBytes\nSize on disk:   {3} MBytes\nEncryption:     disabled\nIn use by VMs:  {4}\n",
					d.Value, File.Exists (d.Key) ? (user?.State == "running" ? "locked write" : "created") : "inaccessible", d.Key, size / 1048576,
					user == null ? "" : string.Format ("{0} (UUID: {1})", user.Name, user.UUID));
			}
			break;
		case "hostonlyifs":
			foreach (var i in s.HostOnlyIFs)
				Console.WriteLine ("Name:            {0}\nGUID:            {1}\nDHCP:            {2}\nIPAddress:       {3}\nNetworkMask:     {4}\nIPV6Address:     \nIPV6NetworkMaskPrefixLength: 0\nHardwareAddress: 0a:00:27:00:00:{5:x2}\nMediumType:      Ethernet\nStatus:          Up\nVBoxNetworkName: HostInterfaceNetworking-{0}\n",
					i.Name, new Guid (System.Security.Cryptography.MD5.HashData (System.Text.Encoding.UTF8.GetBytes (i.Name))),
					s.DHCPs.Any (d => d.NetworkName == "HostInterfaceNetworking-" + i.Name && d.Enabled) ? "Enabled" : "Disabled",
					i.IP, i.Mask, s.HostOnlyIFs.IndexOf (i));
			break;
		case "dhcpservers":
			foreach (var d in s.DHCPs)
				Console.WriteLine ("NetworkName:    {0}\nIP:             {1}\nNetworkMask:    {2}\nlowerIPAddress: {3}\nupperIPAddress: {4}\nEnabled:        {5}\n",
					d.NetworkName, d.IP, d.Mask, d.Lower, d.Upper, d.Enabled ? "Yes" : "No");
			break;
		case "hostinfo":
			// Only the processor counts are printed, where VirtualBox lists much more about the
			// host.
			Console.WriteLine ("Host Information:\n\nProcessor online count: {0}\nProcessor count: {0}", Environment.ProcessorCount);
			break;
		default:
			throw new VBoxError ("Unknown list '" + what + "'");
		}
	}
}
