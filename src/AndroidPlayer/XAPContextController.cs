/*
 * Drives one emulated device from power-on to shutdown. VMInit boots the virtual machine, retrying
 * on failure, and waits for its network address, which it stores in the shared XAPContext. Every
 * later call depends on that address: GLInit, InputConnect, hardware keys, rotation, screenshots,
 * reboot and the GPS, battery and time-zone setters all go through adb or the input connector.
 * After boot, PostBootSetProps pushes the initial name, zone, GPS and battery values. A
 * deviceBooted flag, set once by PollBootStatus, gates rotation updates to the guest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NodaTime.TimeZones;

namespace Xamarin.AndroidPlayer {
	public class XAPContextController {
		/// <summary>
		/// The loop in VMInit runs from 0 through this value inclusive, so it makes up to three
		/// start attempts.
		/// </summary>
		const int MAX_ATTEMPTS = 2;

		/// <summary>
		/// Maps button names to the key codes given to the input connector; UseHardwareKey ignores
		/// names that are not in this map.
		/// </summary>
		public Dictionary<string, int> HardwareButtons = new Dictionary<string, int> {
			{"Back", 1},
			{"Menu", 59},
			{"Home", 102},
			{"VolumeDown", 114},
			{"VolumeUp", 115},
			{"Power", 116},
			{"RecentApps", 221},
			{"Search", 127},
		};
		/// <summary>
		/// Rotation indexes (zRot / 90) ordered so that Next turns clockwise and Previous turns
		/// anticlockwise; the ends have no neighbour, so a turn past them does nothing.
		/// </summary>
		private LinkedList<int> RotationConstants = new LinkedList<int> (new int[] { 1, 0, 3 } );


		public Size DeviceSize {
			get {
				return Context.DeviceSize;
			}
		}

		public XAPContext Context;

		/// <summary>
		/// Starts false and is set to true only by PollBootStatus once the guest reports
		/// sys.boot_completed as 1; nothing resets it.
		/// </summary>
		private bool deviceBooted;

		/// <summary>
		/// Registers the host process id on the device; a failure is only logged, so construction
		/// still succeeds.
		/// </summary>
		public XAPContextController (XAPContext context, int pid)
		{
			Context = context;
			Context.MouseDownInGlWindow = false;

			if (!XAPSystemIO.SetDevicePID (Context.Device, pid)) {
				Logger.Log ("Failed to set PID of '{0}' on device '{1}'", pid, context.vmName);
			}
		}

		/// <summary>
		/// Undoes the PID registration from the constructor when the controller is collected.
		/// </summary>
		~XAPContextController ()
		{
			XAPSystemIO.ClearDevicePID (Context.Device);
		}

		public Dictionary<string, float> GetGPSValues ()
		{
			if (Context != null) {
				return XAPSystemIO.GetGPSSettings (Context.Device, defaultGPSValues);
			} else {
				return defaultGPSValues;
			}
		}

		public async Task VMInit (Func<string, bool> queryDialog)
		{
			// A GenericStartupException aborts at once. After a VT-x refusal the next pass
			// retries, with one CPU if the user agreed. Any other exception is retried until the
			// final pass, which rethrows it as an InitializationException.
			for (var i = 0; i <= MAX_ATTEMPTS; ++i) {
				try {
					await Task.Run (() => StartDevice ());
					break;
				} catch (GenericStartupException) {
					Logger.Log ("E_FAIL on attempt {0}; asking user to reboot.", i + 1);
					throw new InitializationException ("Failed to start the virtual machine. This usually indicates you have just installed " +
					                                   "virtualbox and need to reboot your computer.");
				} catch (VTxException) {
					var msg = string.Format ("{0} is a multi-core device, it can not be run with VT-x disabled.{1}{1}" +
					                         "Do you want XAP to modify the device configuration to use a single core?{1}{1}", Context.vmName, Environment.NewLine);
					if (queryDialog (msg)) {
						VBoxIO.VBoxManage (new[] {"modifyvm", Context.Device.UUID, "--cpus", "1"});
					} else {
						Logger.Log ("Device {0} is multicore, VT-x is disabled and user declined core change", Context.vmName);
					}
				} catch (Exception ex) {
					Logger.Log ("Couldn't start VM on attempt {0} due to {1};", i + 1, ex.GetType ().Name);

					if (i == MAX_ATTEMPTS) {
						Logger.Log ("Unable to start the VM; exception follows: {0}", ex.ToString ());
						throw new InitializationException (string.Format ("Failed to initialize device {0}.{1}{1}{2}", Context.vmName, Environment.NewLine, ex.Message));
					}
				}
			}

			/* Cannot use WaitForIP method here because it uses GetVMSessionProperty
			 * which throws a VirtualBoxException if the session is not found */
			var getContextAddress = Task.Run (() => XAPSystemIO.WaitForDeviceIP (Context.Device).ToString ());
			// Races the address lookup against a 30 second delay. When the address wins, the token
			// cancels the pending delay. On timeout, declining stops the VM and exits the process;
			// agreeing waits on the lookup with no further limit.
			using (var cts = new CancellationTokenSource ()) {
				if (await Task.WhenAny (getContextAddress, Task.Delay (TimeSpan.FromSeconds (30), cts.Token)) == getContextAddress) {
					cts.Cancel ();
				} else {
					var msg = string.Format ("Timeout reached when trying to connect to {0}.{1}{1}" +
					                         "Do you wish to continue waiting?", Context.vmName, Environment.NewLine);
					if (!queryDialog (msg)) {
						await Task.Run (() => StopDevice ());
						Environment.Exit (1);
					}
				}
			}
			Context.Address = await getContextAddress;
			Logger.Log (string.Format ("Address is {0}", Context.Address));
		}

		/// <summary>
		/// Runs on a worker thread from VMInit. It stops any VM that is not powered off so the
		/// start begins from a clean state.
		/// </summary>
		void StartDevice ()
		{
			if (VBoxIO.GetVMProperty (Context.Device.UUID, "VMState") != "poweroff") {
				this.StopDevice ();
			}

			if (!XAPSystemIO.VerifyDevice (Context.Device)) {
				throw new VirtualBoxException (Context.vmName + " is incorrectly configured and cannot start.");
			}

			Logger.Log ("Starting machine: {0}", Context.vmName);

			Context.State = DeviceState.Starting;
			try {
				// Sets the guest clock to UTC and records the VM name as a guest property before
				// the machine starts.
				VBoxIO.VBoxManage (new [] { "modifyvm", Context.vmName, "--rtcuseutc", "on" });
				VBoxIO.VBoxManage (new [] { "guestproperty", "set", Context.Device.UUID, "xap_vm_name", Context.vmName });
				VBoxIO.StartVM (Context.Device.UUID);
				Context.State = DeviceState.Running;
			} catch {
				/* I doubt this will actually succeed in stopping a VM
				* that failed to start, but worth trying. */
				try {
					this.StopDevice ();
				} catch {
				}
				// Rethrows the original start failure, not any error from the cleanup stop, so
				// VMInit can tell the exception types apart.
				throw;
			}
		}

		public void GLInit ()
		{
			int result = 0;
			Context.opengl_enabled = false;
			// Derives a sibling log file, e.g. a LogPath of C:\logs\xap.log gives
			// C:\logs\xap_opengl.log.
			var glLogPath = Path.Combine (Path.GetDirectoryName (Logger.LogPath), Path.GetFileNameWithoutExtension (Logger.LogPath)) + "_opengl.log";

			Logger.Log ("Initialize renderer...");
			try {
				result = GL.initLibrary (glLogPath);
			} catch (DllNotFoundException e) {
				throw new DllNotFoundException ("An OpenGL DLL is missing: " + e);
			} 

			Logger.Log (string.Format ("Initialized Renderer: result {0}", result));
			if (result == 0) {
				throw new ApplicationException ("Failed to initialize OpenGL libraries.");
			}

			var model = new StringBuilder (256);
			// prepare the gl parameters:
			result = GL.initOpenGLRenderer (this.DeviceSize.Width, this.DeviceSize.Height, model, 256);
			if (result == 0) {
				throw new ApplicationException ("Failed to initialize OpenGL renderer process. This may occur " +
				                                "if your video drivers do not support OpenGL 2.0, you " +
				                                "are running in a virtual machine or under a Remote Desktop session." +
				                                Environment.NewLine +
				                                "Please check that your GL drivers are up-to-date and functioning " +
				                                "correctly, and reboot the computer.");
			}

			// Polls once a second for OPENGL_AVAILABLE=1. After 20 sleeps the budget falls from
			// 20000 to 0 and the method throws, so the wait lasts about 20 seconds at most.
			int waitTime = 20000;
			int waitStep = 1000;
			// Wait until the OpenGL server is up, or if something is wrong, end.
			while (Environment.GetEnvironmentVariable ("OPENGL_AVAILABLE") != "1" && waitTime > 0) {
				// Wait for 1 second.
				System.Threading.Thread.Sleep (waitStep);
				waitTime -= waitStep;

				if (waitTime == 0) {
					throw new ApplicationException ("OpenGL server is unreachable.  Please check that Xamarin Android Player is allowed through your firewall on public networks.");
				}
			}

			// Set only after every step has succeeded; it was cleared at the start, so any
			// exception leaves it false.
			Context.opengl_enabled = true;
		}

		/// <summary>
		/// Needs Context.Address from VMInit and retries every 500 ms until the connection
		/// succeeds, with no limit.
		/// </summary>
		public void InputConnect ()
		{
			Context.InputConnector.setAddress (Context.Address);
			while (!Context.InputConnector.connect ()) {
				System.Threading.Thread.Sleep (500);
			}
		}

		/// <summary>
		/// A full key tap: a press followed by a release of the same code.
		/// </summary>
		public void UseHardwareKey (string name)
		{
			UseHardwareKey (name, true);
			UseHardwareKey (name, false);
		}

		public void UseHardwareKey (string name, bool pressed)
		{
			int code;
			if (this.HardwareButtons.TryGetValue (name, out code))
				Context.InputConnector.sendKeyEvent (code, pressed);
		}

		public string TakeScreenshot (string filePath, Action notify = null)
		{
			// Finds the first unused index, e.g. if "Dev Screenshot 1.png" already exists in
			// filePath, index ends at 2.
			int index = 0;
			while (true) {
				index++;

				var attempt = Path.Combine (filePath, string.Format ("{0} Screenshot {1}.png", Context.vmName, index));
				if (!File.Exists (attempt)) {
					break;
				}
			}

			string filename = string.Format ("{0} Screenshot {1}.png", Context.vmName, index);
			// The capture is written under /data on the guest, pulled into filePath, then deleted
			// from the guest.
			ThreadStart action = delegate {
				AdbIO.ExecuteShellCommand (Context.Address, "screencap", "-p", string.Format ("/data/{0}", filename));
				AdbIO.AdbCommand (Context.Address, new [] { "pull", string.Format ("/data/{0}", filename), filePath });
				AdbIO.ExecuteShellCommand (Context.Address, "rm", string.Format ("/data/{0}", filename));
			};

			new Thread (action).Start ();

			// Returns right after the thread starts, so the file may not exist yet when the caller
			// receives the path.
			return Path.Combine (filePath, filename);
		}

		public void PollBootStatus (bool initialCheck = false, Action initialFunction = null)
		{
			// Polls the boot status of the device and executes an action if true

			if (initialCheck && !deviceBooted && AdbIO.GetProp (Context.Address, "sys.boot_completed").CompareTo ("1") == 0) {
				deviceBooted = true;
			}
			if (deviceBooted && initialFunction != null)
				initialFunction.Invoke ();
		}

		public bool GetBootStatus ()
		{
			return deviceBooted;
		}

		/// <summary>
		/// zRot and the window resize apply at once, even before boot. The guest setting is pushed
		/// only if boot was seen or initialCheck requests polling.
		/// </summary>
		public void Rotate (int rotation, Action ResizeWindow = null, bool initialCheck = false)
		{
			Context.zRot = rotation * 90;

			if (ResizeWindow != null)
				ResizeWindow.Invoke ();
			if (!GetBootStatus () && !initialCheck) {
				return;
			}

			// The background thread polls once a second until boot is detected, then writes
			// user_rotation. For example, rotation 3 gives zRot 270, and 270 / 90f writes value 3.
			var rotationThread = new Thread ((ThreadStart)delegate {
				Action function = null;
				do {
					if (function == null)
						function = () => AdbIO.ExecuteShellCommand (Context.Address, "content", "insert", "--uri", "content://settings/system", "--bind", "name:s:user_rotation", "--bind", string.Format ("value:i:{0}", Context.zRot / 90f));
					PollBootStatus (initialCheck, function);
					if (!GetBootStatus ())
						Thread.Sleep (1000);
					} while(!GetBootStatus ());
				});
			rotationThread.Start ();
			Logger.Log ("Rotation changed to {0}", Context.zRot);
		}

		public void RotateClockwise (Action ResizeWindow)
		{
			// Starting from zRot 0, Find(0).Next is 3, so the view rotates to 270; at index 3
			// there is no Next and nothing changes.
			var thisNode = this.RotationConstants.Find ((int)Context.zRot / 90);
			var nextNode = thisNode.Next;

			if (nextNode != null)
				this.Rotate (nextNode.Value, ResizeWindow);
		}

		public void RotateAnticlockwise (Action ResizeWindow)
		{
			// Starting from zRot 0, Find(0).Previous is 1, so the view rotates to 90; at index 1
			// there is no Previous.
			var thisNode = this.RotationConstants.Find ((int)Context.zRot / 90);
			var prevNode = thisNode.Previous;

			if (prevNode != null)
				this.Rotate (prevNode.Value, ResizeWindow);
		}

		public void VMReboot ()
		{
			// Attempt reboot normally
			var rebootTask = Task.Run (() => {
				AdbIO.ExecuteShellCommand (Context.Address, "reboot");
			});

			// It may fail if it somehow can't quit fast enough
			// Waiting for the task ensures that the process has ended
			// However it shouldn't take more than a few seconds so it will timeout after 5
			Task.WhenAny (rebootTask, Task.Delay (5000)).Wait ();
			AdbIO.AdbCommand (null, new [] { "disconnect", Context.Address + ":5555" });
		}

		public void StopDevice ()
		{
			string state = VBoxIO.GetVMProperty (Context.Device.UUID, "VMState");

			// The state is Stopping while the stop is attempted and Off afterwards, even if the
			// stop failed and was only logged.
			Context.State = DeviceState.Stopping;

			// Check for living VMs
			if (state != "poweroff" && state != "stopping") {
				// Waits while VirtualBox reports the machine as starting, so the stop request goes
				// to a running machine; a saved, aborted or paused one is not waited for.
				do {
				} while (!VBoxIO.VMIsRunning(Context.Device.UUID) && VBoxIO.GetVMDeviceState(Context.Device.UUID) == VBoxIO.VMState.Starting);

				try {		
					// Disconnect input just before stopping
					Context.InputConnector.Disconnect();
					VBoxIO.StopVM (Context.Device.UUID);
				} catch (Exception e) {
					// If the machine is already off, ignore
					if (!(e is AlreadyOffException)) {
						Logger.Log ("Failed to stop vm: {0}", e.ToString ());
					}
				}
			}
			Context.State = DeviceState.Off;
		}

		/// <summary>
		/// Each string is built with the current culture's decimal separator so that float.Parse,
		/// which also uses the current culture, reads it correctly; e.g. with a comma separator the
		/// text is "37,7977".
		/// </summary>
		public static Dictionary<string, float> defaultGPSValues = new Dictionary<string, float> {
			{"gpsLat", float.Parse(string.Format("37{0}7977", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))},
			{"gpsLong", float.Parse(string.Format("-122{0}402", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))},
			{"gpsAlt", float.Parse(string.Format("7{0}345", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))},
			{"gpsCom", float.Parse(string.Format("359{0}99", CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator))},
			{"gpsAcc", float.Parse("5")}};

		/// <summary>
		/// Reads the stored GPS values, or the defaults when none are found or there is no context,
		/// and pushes each one to the guest.
		/// </summary>
		public void SetGPSDefaults ()
		{
			var GPSValues = GetGPSValues ();
			SetLatitude (GPSValues ["gpsLat"]);
			SetLongitude (GPSValues ["gpsLong"]);
			SetAltitude (GPSValues ["gpsAlt"]);
			SetBearing (GPSValues ["gpsCom"]);
			SetAccuracy (GPSValues ["gpsAcc"]);
		}

		/// <summary>
		/// Each GPS setter turns on the GPS status, writes the value with invariant formatting (a
		/// dot decimal) and mirrors it into a VM guest property. Failures from the mirror call are
		/// ignored.
		/// </summary>
		public void SetLatitude (float gpsLat)
		{
			AdbIO.SetProp (Context.Address, "xapd.gps.status", "enabled");
			AdbIO.SetProp (Context.Address, "xapd.gps.latitude", gpsLat.ToString (CultureInfo.InvariantCulture));

			try {
				VBoxIO.VBoxManage (new [] { "guestproperty", "set", Context.Device.UUID, "gpsLat", gpsLat.ToString (CultureInfo.InvariantCulture) });
			} catch {
			}
		}

		public void SetLongitude (float gpsLong)
		{
			AdbIO.SetProp (Context.Address, "xapd.gps.status", "enabled");
			AdbIO.SetProp (Context.Address, "xapd.gps.longitude", gpsLong.ToString (CultureInfo.InvariantCulture));

			try {
				VBoxIO.VBoxManage (new [] { "guestproperty", "set", Context.Device.UUID, "gpsLong", gpsLong.ToString (CultureInfo.InvariantCulture) });
			} catch {
			}
		}

		public void SetAltitude (float gpsAlt)
		{
			AdbIO.SetProp (Context.Address, "xapd.gps.status", "enabled");
			AdbIO.SetProp (Context.Address, "xapd.gps.altitude", gpsAlt.ToString (CultureInfo.InvariantCulture));

			try {
				VBoxIO.VBoxManage (new [] { "guestproperty", "set", Context.Device.UUID, "gpsAlt", gpsAlt.ToString (CultureInfo.InvariantCulture) });
			} catch {
			}
		}

		public void SetAccuracy (float gpsAcc)
		{
			AdbIO.SetProp (Context.Address, "xapd.gps.status", "enabled");
			AdbIO.SetProp (Context.Address, "xapd.gps.accuracy", gpsAcc.ToString (CultureInfo.InvariantCulture));
            
			try {
				VBoxIO.VBoxManage (new [] { "guestproperty", "set", Context.Device.UUID, "gpsAcc", gpsAcc.ToString (CultureInfo.InvariantCulture) });
			} catch {
			}
		}

		public void SetBearing (float gpsCom)
		{
			AdbIO.SetProp (Context.Address, "xapd.gps.status", "enabled");
			AdbIO.SetProp (Context.Address, "xapd.gps.bearing", gpsCom.ToString (CultureInfo.InvariantCulture));

			try {
				VBoxIO.VBoxManage (new [] { "guestproperty", "set", Context.Device.UUID, "gpsCom", gpsCom.ToString (CultureInfo.InvariantCulture) });
			} catch {
			}
		}

		/// <summary>
		/// The full-charge value equals SetBatteryLevel(100): 100 × 500000 = 50000000, so the level
		/// reads as completely full.
		/// </summary>
		public void SetBatteryDefaults ()
		{
			AdbIO.SetProp (Context.Address, "xapd.battery.full", "50000000");
			this.SetChargeState (1);
			this.SetBatteryLevel (100);
		}

		/// <summary>
		/// Switches the battery to manual mode first so the AC value set here is used.
		/// </summary>
		public void SetChargeState (int chargeState)
		{
			AdbIO.SetProp (Context.Address, "xapd.battery.mode", "manual");
			AdbIO.SetProp (Context.Address, "xapd.ac.online", chargeState.ToString ());
		}

		public void SetBatteryLevel (int chargeLevel)
		{
			// Scales a percentage to the units used by xapd.battery.full, e.g. 50 becomes
			// 25000000, half of 50000000.
			chargeLevel *= 500000; // Some magic number I was given to make it work
			AdbIO.SetProp (Context.Address, "xapd.battery.mode", "manual");
			AdbIO.SetProp (Context.Address, "xapd.battery.level", chargeLevel.ToString ());
		}

		public string GetDeviceData (string key)
		{
			string hardwareParameter = "No Data";
			// TryGetValue sets the out value to null on a miss, so the fallback text has to be
			// assigned again.
			if (!Context.DeviceInformation.TryGetValue (key, out hardwareParameter))
				hardwareParameter = "No Data";
			return hardwareParameter;
		}

		// SetProps unique to the VM
		public void PostBootSetProps ()
		{
			SetxapdName ();
			SetTimeZone ();
			SetGPSDefaults ();
			SetBatteryDefaults ();
		}

		public void SetxapdName ()
		{
			AdbIO.SetProp (Context.Address, "xapd.name", Context.vmName, true);
		}

		public void SetTimeZone ()
		{
			try {
				// Maps the host's Windows zone to its TZDB id and then to the canonical id. Any
				// failure is logged and leaves the guest zone unchanged.
				var current = TimeZoneInfo.FindSystemTimeZoneById (TimeZoneInfo.Local.Id);
				var mapping = TzdbDateTimeZoneSource.Default.WindowsToTzdbIds [current.Id];
				AdbIO.SetProp (Context.Address, "persist.sys.timezone", TzdbDateTimeZoneSource.Default.CanonicalIdMap [mapping]);
			} catch (Exception e) {
				Logger.Log (e.ToString ());
			}
		}
	}

	/// <summary>
	/// Thrown by VMInit with text meant for the user when the VM cannot be started.
	/// </summary>
	public class InitializationException : Exception {
		public InitializationException ()
		{
		}

		public InitializationException (string message) : base (message)
		{
		}

		public InitializationException (string message, Exception e) : base (message, e)
		{
		}
	}
}
