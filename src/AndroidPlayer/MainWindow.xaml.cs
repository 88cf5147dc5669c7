/*
 * Hosts the emulator window. The constructor builds the device context, its controller, the GL
 * overlay drawn on the rectangle and the settings window. The Loaded handler loads the key maps,
 * then runs a manifest and version check alongside a background start-up that checks the host,
 * fixes networking, starts the VM and connects input and adb. Key presses go through three key
 * maps to become device key events, except Ctrl shortcuts, which rotate, zoom, press hardware keys
 * or take screenshots. Dropped APKs or flashable zips are installed on a worker thread while a
 * shared busy flag blocks further drops. Closing stops the VM in the background and then exits
 * with the recorded exit code, and Main allows only one running instance.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Security.Principal;
using System.Net.NetworkInformation;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace Xamarin.AndroidPlayer
{
	/// <summary>
	/// Interaction logic for XAPWindow.xaml
	/// </summary>
	public partial class MainWindow : System.Windows.Window
	{
		private const string ProductName = "Xamarin Android Player";

		/// <summary>
		/// Set only through SetBusyState on the UI thread and read by OnDrop, so a second drop is
		/// refused while an install is running.
		/// </summary>
		private bool deviceBusy = false;

		private XAPContext Context;
		private XAPContextController XAPController;
		private XAPGLOverlay GLOverlay;
		private XAPWindowSettings settingsWindow;

		/// <summary>
		/// Key maps from key name to adb keycode, filled in OnLoadMainWindow from embedded XML. The
		/// GB map covers Shift on en-GB, the plain map is the fallback, and the Ctrl map is tried
		/// first while Ctrl is held.
		/// </summary>
		private Dictionary<string, int> _keymapGB;
		private Dictionary<string, int> _keymap;
		private Dictionary<string, int> _keymapCtrl;

		/// <summary>
		/// Win32 MoveWindow works in pixel screen coordinates, so ResizeWindow passes its WPF sizes
		/// through DpiFriendly before calling it.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("user32.dll")]
		internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

		/// <summary>
		/// While true, every move or resize of this window re-docks the settings window beside it.
		/// </summary>
		public bool settingsWindowDocked = true;

		private string appName = Process.GetCurrentProcess().ProcessName;
		/// <summary>
		/// Names of keys currently held down. A key is added on its first press, not on repeats,
		/// and removed on release, so OnDeactivated can send key-up events for keys released after
		/// focus was lost.
		/// </summary>
		private List<string> pressedKeys = new List<string>();

		public MainWindow(XAPSystemIO.InstalledDeviceJSON device)
		{
			// Subscribed before anything else, so any later unhandled UI-thread exception is
			// logged and closes the window with exit code 1.
			System.Windows.Application.Current.DispatcherUnhandledException += new System.Windows.Threading.DispatcherUnhandledExceptionEventHandler(OnDispatcherUnhandledException);

			this.InitializeComponent();
			Logger.Log("{0} started at {1}", this.appName, DateTime.Now.ToString("g"));
			Logger.Log("VirtualBox version {0}", VBoxIO.VBoxManage(new string[] { "--version" }).StandardOutput);

			// Order matters: the controller needs the context, and the overlay and the settings
			// window both need the controller.
			this.Context = new XAPContext(device);
			this.XAPController = new XAPContextController(this.Context, Process.GetCurrentProcess().Id);
			this.GLOverlay = new XAPGLOverlay(rectangle, this.Context, this.XAPController);
            this.settingsWindow = new XAPWindowSettings(XAPController);
			this.GLOverlay.Activated += new EventHandler((sender, args) => {this.settingsWindow.Topmost = true;});
			this.GLOverlay.Deactivated += new EventHandler((sender, args) => {this.settingsWindow.Topmost = false;});
		}

		private void Window_LocationChanged(object sender, EventArgs e)
		{
			if (this.settingsWindowDocked)
			{ 
				this.setSideWindowPos();
            }
		}

		private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			Logger.Log(e.Exception.ToString());
			// Handled, so the app lives on until the VM is shut down and the process exits with 1.
			e.Handled = true;
			this.closeWindow(1);
		}

		public async void OnLoadMainWindow(object sender, EventArgs e)
		{
			Logger.Log("OnLoadMainWindow called.");

			this.Title = string.Format ("{0} - {1}", ProductName, this.Context.vmName);
			var EntryAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
			this.PreviewVersion.Text = string.Format ("(Build {0}.{1}.{2})", EntryAssemblyVersion.Major, EntryAssemblyVersion.Minor, EntryAssemblyVersion.Build);

			// Setting Owner puts the settings window into OwnedWindows, which setSideWindowPos
			// searches to find it.
			this.settingsWindow.Owner = this;
			this.settingsWindow.Show();
			
			this.settingsWindow.Ver.Content = string.Format("V {0}.{1}.{2}", EntryAssemblyVersion.Major, EntryAssemblyVersion.Minor, EntryAssemblyVersion.Build);

			// Load KeyMaps
			this._keymap = WinUtils.LoadKeyMapFromResource(this.GetType().Assembly, "WPFPlayer.data.keymap.xml");
			this._keymapGB = WinUtils.LoadKeyMapFromResource(this.GetType().Assembly, "WPFPlayer.data.keymapGB.xml");
			this._keymapCtrl = WinUtils.LoadKeyMapFromResource(this.GetType().Assembly, "WPFPlayer.data.keymapCtrl.xml");

			Logger.Log("Finished loading main window, starting background connect thread.");
			
			try
			{
				// The manifest refresh and BackgroundInitialize run at the same time. Awaiting
				// both brings any exception back to this UI method, where it is only logged.
				await System.Threading.Tasks.Task.WhenAll(System.Threading.Tasks.Task.Run(() => this.RefreshManifest()), this.BackgroundInitialize());
			}
			catch (Exception exception)
			{
				//Exception recieved from background thread and now in UI thread
				Logger.Log(exception.ToString());
			}
		}

		private void SetBusyState(bool busyState)
		{
			// Invoked through the Dispatcher because the install worker thread calls this, while
			// the cursor and the busy flag belong to the UI thread.
			this.Dispatcher.Invoke(new Action(delegate { Mouse.OverrideCursor = busyState ? Cursors.Wait : null; this.deviceBusy = busyState; }));
		}

		private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			if (this.settingsWindowDocked)
			{ 
				setSideWindowPos();
			}
		}

		public void setSideWindowPos()
		{
			// Calling this re-docks the settings window, even if it had been undocked.
			this.settingsWindowDocked = true;

			/* 
			 * This will locate the Settings Window on the UI thread, during
			 * window.LocationChanged and window.SizeChanged events.
			 */
			foreach ( Window window in OwnedWindows )
			{
				// Only the first owned settings window is moved; the loop breaks after it.
				if (window is XAPWindowSettings)
				{ 
					/*
					 * When the main window is maximized the settings window 
					 * will come unattached and get left behind. This will
					 * bind it to the left of the screen.
					*/
					if (WindowState == WindowState.Maximized)
					{
						window.Top = 50;
						window.Left = 10;
                    } 
					else
					{
						window.Top = this.Top;
						// Docks the settings window just past the right edge. For example, with
						// Left 100 and ActualWidth 400 it goes to Left 500 at the same Top.
						window.Left = this.Left + ActualWidth;
                    }
					
                    break;
                }
			}
		}

		private void RefreshManifest()
		{
			try
			{
				XAPSystemIO.DownloadManifest(); //always download latest manifest: this is required to check for the latest version.
				// Both steps sit in one try because this runs on a thread-pool task. Any failure,
				// such as a failed download, is logged and does not stop start-up.
				WinUtils.VersionCheck(XAPSystemIO.Manifest);
			}
			catch (Exception e)
			{
				Logger.Log(e.ToString());
			}
		}

		public void OnDrop(object sender, DragEventArgs e)
		{
			const string zipInstallWarning = "Installing a zip will cause the machine to shutdown. ";

			if (this.deviceBusy)
			{
				WinUtils.InformUser("Device Busy", "Device is currently busy.  Please wait before trying to install more files.", ProductName, false);
				return;
			}

			if (!e.Data.GetDataPresent(DataFormats.FileDrop, true)) return;

			var items = e.Data.GetData(DataFormats.FileDrop, true) as string[];
			// Only the first dropped file is used; any others are ignored.
			string filePath = items[0];

			if (!System.IO.File.Exists(filePath)) return;

			string fileName = System.IO.Path.GetFileName(filePath);
			Action installAction = null;
			// Zip installs keep the warning that the machine will shut down in front of the
			// question; the APK case clears it.
			var fileInstallPrompt = zipInstallWarning;

			switch (System.IO.Path.GetExtension(filePath).ToLower())
			{
				case ".apk":
				{
					fileInstallPrompt = "";
					installAction = () =>
					{
						string errorCodes = "";
						// ParseAdbError reads the install output and fills errorCodes, which
						// appear in the failure message.
						if (AdbIO.ParseAdbError(AdbIO.InstallApk(filePath, this.Context.Address), ref errorCodes))
						{
							WinUtils.InformUser("App Install", fileName + " has finished installing.", ProductName, false);
						}
						else
						{
							WinUtils.InformUser("App Install", String.Format("Installation of {0} has failed:{1}{2}", fileName, Environment.NewLine, errorCodes), ProductName, false);
						}
					};
					break;
				}
				case ".zip":
				{
					if (Utils.IsFlashableZip(filePath))
					{
						installAction = () =>
						{
							// The screen stays hidden through the flash and the reboot. It is
							// shown again only after ConnectInput has reconnected to the rebooted
							// VM.
							this.GLOverlay.HideScreen();
							Logger.Log("InstallZip");
							AdbIO.InstallZip(filePath, this.Context.Address);
							Logger.Log("reboot vm");
							
							this.XAPController.VMReboot();
							ConnectInput(() => { this.GLOverlay.ShowScreen(); });
						};
						break;
					}
					else
					{
						WinUtils.InformUser("Drag and Drop Installer", ".zip file cannot be installed!", ProductName, true);
						return;
					}
				}
				default:
				{
					WinUtils.InformUser("App Install", "File type not recognized: " + fileName, ProductName, false);
					return;
				}
			}

			string message = String.Format(fileInstallPrompt + "Would you like to install {0}?", fileName);
			bool canInstall = WinUtils.QuestionUser("App Install", message, ProductName);
			if (!canInstall)
			{
				return;
			}

			// The install runs off the UI thread so the window keeps responding. The busy flag is
			// set around it so drops made in the meantime are refused.
			var responseThread = new Thread(delegate()
				{
					this.SetBusyState(true);
					installAction();
					this.SetBusyState(false);
				});
			responseThread.Start();
			
			GLOverlay.UpdateRotation(false);
		}

		/// <summary>
		/// Check if a keystroke needs remapping and return the adb keycode specified.
		/// If ModifierKey has been remapped, perform a hash lookup using that ModifierKey
		/// if Culture is en-GB if ModifierKey has been remapped, perform hash lookup using
		/// en-GB ModifierKey otherwise perform hash lookup
		/// </summary>
		private int mapKey(string key)
		{
			// Zero means no mapping, so each later lookup runs only while no earlier one has
			// produced a keycode.
			int adbkey = 0;
			
			// ctrl keys are special
			if (WinUtils.ModKeyPressed(ModifierKeys.Control) && this._keymapCtrl.TryGetValue(key, out adbkey) && (adbkey != 0))
			{
				return adbkey;
			}

			// With Shift held on an en-GB culture, the GB map comes first. A key not in it leaves
			// adbkey at 0 and falls through to the plain map.
			if (WinUtils.ModKeyPressed(ModifierKeys.Shift) && Utils.GetCulture() == "en-GB")
			{
				this._keymapGB.TryGetValue(key, out adbkey);
			}

			if (adbkey == 0)
			{
				this._keymap.TryGetValue(key, out adbkey);
			}

			return adbkey;
		}

		private void XAP_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.DragMove();
		}
			
		public void KeyPressEvent(object sender, System.Windows.Input.KeyEventArgs e)
		{
			if (!e.IsRepeat)
			{	
				// When Alt is involved WPF reports Key.System and puts the real key in SystemKey,
				// so that value is used for both lookups and tracking.
				var actualkey = e.Key == Key.System ? e.SystemKey : e.Key;
				pressedKeys.Add(actualkey.ToString());
				
				// Ctrl shortcuts: S takes a screenshot, Left and Right rotate, Back, T, M and H
				// press hardware keys, and 1 to 4 zoom to 100, 75, 50 or 25 percent.
				var keyDic = new Dictionary<Key, Action>()
				{
					{Key.S, () => {this.settingsWindow.TakeScreenshot.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));}},
					{Key.Left, () => {this.XAPController.RotateAnticlockwise(this.ResizeWindow);}},
					{Key.Right, () => {this.XAPController.RotateClockwise(this.ResizeWindow);}},
					{Key.Back, () => {this.XAPController.UseHardwareKey("Back");}},
					{Key.T, () => {this.XAPController.UseHardwareKey("RecentApps");}},
					{Key.M, () => {this.XAPController.UseHardwareKey("Menu");}},
					{Key.H, () => {this.XAPController.UseHardwareKey("Home");}},
					{Key.D1, () => {this.ChangeZoomLevel(1f);}},
					{Key.D2, () => {this.ChangeZoomLevel(0.75f);}},
					{Key.D3, () => {this.ChangeZoomLevel(0.5f);}},
					{Key.D4, () => {this.ChangeZoomLevel(0.25f);}}
                };
					
				Action shortcut;
				// When Ctrl is held but the key is not a shortcut, it is still sent to the device,
				// and mapKey then tries the Ctrl key map first.
				if (WinUtils.ModKeyPressed(ModifierKeys.Control) && keyDic.TryGetValue(actualkey, out shortcut))
				{
					shortcut();
				}
				else
				{
					// With Caps Lock on, a key whose virtual-key code reads as a letter (A to Z
					// are 0x41 to 0x5A) is sent with LeftShift held, so the device types it in
					// capitals. KeyReleaseEvent releases both in reverse order.
					if (System.Windows.Input.Keyboard.IsKeyToggled(Key.CapsLock) && Char.IsAsciiLetterUpper((char)KeyInterop.VirtualKeyFromKey(actualkey)))
					{
						this.Context.InputConnector.sendKeyEvent(this.mapKey(Key.LeftShift.ToString()), true);
						this.Context.InputConnector.sendKeyEvent(this.mapKey(actualkey.ToString()), true);
					}
					else
					{
						this.Context.InputConnector.sendKeyEvent(this.mapKey(actualkey.ToString()), true);
					}
				}
			}
		}

		private void ChangeZoomLevel(float zoomLevel)
		{
			// Rotation swaps the device's sides. For example, a 1080×1920 device at zoom 0.5 gives
			// a 540×960 view, and 960×540 when rotated. The rectangle's margins are then added to
			// get the window size.
			float height = (this.Context.Rotated() ? this.XAPController.DeviceSize.Width : this.XAPController.DeviceSize.Height) * zoomLevel;
			float width = (this.Context.Rotated() ? this.XAPController.DeviceSize.Height : this.XAPController.DeviceSize.Width) * zoomLevel;
			this.Height = height + rectangle.Margin.Top + rectangle.Margin.Bottom;
			this.Width = width + rectangle.Margin.Left + rectangle.Margin.Right;
		}

		public void KeyReleaseEvent(object sender, KeyEventArgs e)
		{
			var actualkey = e.Key == Key.System ? e.SystemKey : e.Key;
			pressedKeys.Remove(actualkey.ToString());
			// Releasing Alt refreshes the overlay's rotation.
			if (actualkey == Key.LeftAlt || actualkey == Key.RightAlt)
			{
				GLOverlay.UpdateRotation(false);
			}
			
			if (System.Windows.Input.Keyboard.IsKeyToggled(Key.CapsLock) && Char.IsAsciiLetterUpper((char)KeyInterop.VirtualKeyFromKey(actualkey)))
			{
				// Workaround for bug when keyboard.capslock == true; and alpha-key is pressed
				this.Context.InputConnector.sendKeyEvent(this.mapKey(actualkey.ToString()), false);
				// Shift is released after the letter, the reverse of the press order in
				// KeyPressEvent.
				this.Context.InputConnector.sendKeyEvent(this.mapKey(Key.LeftShift.ToString()), false);
			}
			else
			{
				this.Context.InputConnector.sendKeyEvent(this.mapKey(actualkey.ToString()), false);
			}
		}
		
		protected override void OnDeactivated(EventArgs e)
		{
			base.OnDeactivated(e);

			// Every key still held when focus left gets a key-up on the device, and the list is
			// emptied, so the device doesn't go on seeing pressed keys.
			foreach (string keycode in this.pressedKeys)
			{
				this.Context.InputConnector.sendKeyEvent(mapKey(keycode), false);
			}

			this.pressedKeys.Clear();
		}

		void NetworkInit()
		{
			try
			{
				WinUtils.VerifyNetworking();
			}
			catch
			{
				// If networking can't be verified, the process exits with code 1 without going
				// through closeWindow.
				Environment.Exit(1);
			}

			var currentInterface = VBoxIO.GetVMProperty(this.Context.Device.UUID, "hostonlyadapter1");
			var correctInterface = XAPSystemIO.FindXamarinInterface().Name;

			// The VM's first host-only adapter is compared with the interface XAPSystemIO finds.
			// If they differ, the VM is switched to that interface.
			if (!currentInterface.Equals(correctInterface))
			{
				Logger.Log("Network is not correctly configured. Using {0}, should be {1}.", currentInterface, correctInterface);
				Logger.Log("Correct network config to {0}", correctInterface);
				XAPSystemIO.SetDeviceNetworkAdapter(this.Context.Device.UUID);
			}
		}

		void CheckForVirtualisation()
		{
			const string unsupportedVirtual = "User is running in virtual environment - warning user";
			const string supportedVirtualization = "User is not running virtual environment";
			const string checkingVirtual = "Verifying non-virtual environment";
			const string hyperVEnabledText = "Checking for Hyper-V";
			const string virtualWarning = "You are attempting to run Xamarin Android Player within a virtual machine. This is currently unsupported, and you may experience crashes";
			const string screenTitleText = "Unsupported Virtual Machine";
			Logger.Log(checkingVirtual);
			if (WinUtils.isVirtualizedHost())
			{
				Logger.Log(unsupportedVirtual);
				WinUtils.InformUser(screenTitleText, virtualWarning, ProductName, true);
			}
			else
			{
				Logger.Log(supportedVirtualization);
			}

			Logger.Log(hyperVEnabledText);
			if (WinUtils.hyperVEnabled())
			{
				Logger.Log("Hyper-V is enabled.");
				WinUtils.InformUser("Hyper-V", "Client Hyper-V is enabled on this system; this can result in decreased performance.  For maximum performance, please disable Hyper-V and reboot.", ProductName, false, "hyper-v-warning");
			}
			else
			{
				Logger.Log("Hyper-V is disabled.");
			}
		}

		/// <summary>
		/// Connects the input and adb to the device on a background thread, applies the post-boot properties
		/// and then runs onSuccess on the UI thread.
		/// </summary>
		void ConnectInput(Action onSuccess = null)
		{
			Logger.Log("Connecting inputs");

			// A dedicated thread runs these blocking steps in order: input connection, logging the
			// adb version, adb connect to port 5555, then the post-boot properties.
			new Thread(delegate ()
				{
					this.XAPController.InputConnect();

					Logger.Log(AdbIO.AdbCommand(null, new string[] { "version" }, int.MaxValue).StandardOutput); 
					AdbIO.AdbCommand(this.Context.Address, new string[] { "connect", this.Context.Address + ":5555" }, int.MaxValue);

					this.XAPController.PostBootSetProps();

					if (onSuccess != null)
					{
						// Dispatcher.Invoke runs the callback on the UI thread and waits for it to
						// finish.
						this.Dispatcher.Invoke(onSuccess);
					}
				}).Start();
        }

		async System.Threading.Tasks.Task BackgroundInitialize()
		{
			// Each host check runs on a thread-pool task so the UI stays responsive while it
			// works.
			await System.Threading.Tasks.Task.Run(() => this.CheckForVirtualisation());

			// Network setup runs only when the context has no address yet.
			if (string.IsNullOrEmpty(this.Context.Address))
			{
				await System.Threading.Tasks.Task.Run(() => this.NetworkInit());
			}

			try
			{
				// A VM with more than one core is not run under Hyper-V. With the user's consent
				// it is changed to one core before VMInit.
				if(VBoxIO.GetDeviceCoreCount(this.Context.Device.UUID) > 1 && WinUtils.hyperVEnabled())
				{
					var message = String.Format("{0} is a multi-core device, it can not be run with Hyper-V enabled.{1}{1}Do you want XAP to modify the device configuration to use a single core?{1}{1}",this.Context.vmName, Environment.NewLine);
					var modifyVM = WinUtils.QuestionUser("VMInit", message, ProductName);
					if (modifyVM)
					{
						VBoxIO.VBoxManage(new string[] { "modifyvm", this.Context.Device.UUID, "--cpus", "1" });
					}
					else
					{
						Logger.Log("Device {0} is multicore, Hyper-V is enabled and user declined core change",this.Context.vmName);
					}
				}
				
				// VMInit gets a callback so it can ask the user yes-or-no questions during
				// start-up.
				await this.XAPController.VMInit(question => WinUtils.QuestionUser("VM Init", question, ProductName));
			}
			catch (InitializationException e)
			{
				WinUtils.InformUser("Error", e.Message, ProductName, true);
				this.closeWindow(1);
				return;
			}


			// Once input and adb are connected, the GL overlay is initialised on the UI thread.
			this.ConnectInput(this.GLOverlay.GLInit);
			this.settingsWindow.setIP(this.Context.Address);
			// After boot, every change of window state, such as minimising or restoring, sends the
			// Power key to the device.
			this.StateChanged += (sender, args) => {
				if (this.XAPController.GetBootStatus())
				{
					this.XAPController.UseHardwareKey("Power");
				}
			};
		}

		public void ResizeWindow()
		{
			// A rotation difference that is an odd multiple of 90 degrees swaps the window's width
			// and height. For example, 90 minus 0 gives 1 and 270 minus 90 gives 2, so only the
			// first swaps. Maximized windows are left alone.
			if ((((this.GLOverlay.currentRot - this.Context.zRot) / 90) % 2 != 0) && this.WindowState != WindowState.Maximized)
			{
				// The swap moves the margin difference across axes. For example, with margins Top
				// 40, Bottom 10, Left 10 and Right 10 the offset is 30, so the new width is the
				// old height minus 30 and the new height is the old width plus 30.
				int horizontalOffset = (int)(this.rectangle.Margin.Top + this.rectangle.Margin.Bottom - (this.rectangle.Margin.Left + this.rectangle.Margin.Right));
				MoveWindow(
					(PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource).Handle, 
					(int)this.Left.DpiFriendly(), 
					(int)this.Top.DpiFriendly(), 
					(int)((this.Height).DpiFriendly() - horizontalOffset),
					(int)((this.Width).DpiFriendly() + horizontalOffset),
					true);
			}
			GLOverlay.UpdateRotation(false);
		}

		void shutDownVM()
		{
			Logger.Log("Shutting down VM");
			this.XAPController.StopDevice();
			// An adb disconnect is sent only when an address was set.
			if (Context.Address != null)
			{
				AdbIO.AdbCommand(this.Context.Address, new string[] { "disconnect", this.Context.Address + ":5555" }, int.MaxValue);
			}
		}

		public void closeWindow(int errorCode = 0)
		{
			// The exit code is stored first because BackgroundShutdown exits the process with
			// Environment.ExitCode.
			Environment.ExitCode = errorCode;
			// Invoking through the Dispatcher lets any thread close the window, including the
			// unhandled-exception and initialization-error paths.
			this.Dispatcher.Invoke(new Action(() => this.Close()));
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			// The VM shutdown runs on a new thread while the window finishes closing. That thread
			// then ends the process.
			new Thread(this.BackgroundShutdown).Start();
			base.OnClosing(e);
		}

		protected void BackgroundShutdown()
		{
			this.shutDownVM();
			// The process exits only after the VM has been stopped and adb disconnected.
			Environment.Exit(Environment.ExitCode);
		}

		[STAThread]
		public static void Main(string[] args)
		{
			var currentAssemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
			string appVersion = string.Format("{0}.{1}.{2}", currentAssemblyVersion.Major, currentAssemblyVersion.Minor, currentAssemblyVersion.Build);
			string apiKey = "YOUR_INSIGHTS_API_KEY";
			// The creation time of the support directory, formatted down to ten-thousandths of a
			// second, serves as the installation identifier for Insights.
			string installationIdentifier = new System.IO.DirectoryInfo(XAPSystemIO.SupportDirectory).CreationTimeUtc.ToString("yyyyMMddHHmmssffff"); // Reasonably unique
			Xamarin.Insights.Initialize (apiKey, appVersion, ProductName);
			Xamarin.Insights.Identify (installationIdentifier, null);

			WinUtils.CheckVBox();

			// The single-instance manager starts the app. When it can't start as the single
			// instance it throws CantStartSingleInstanceException, which is handled below.
			var appMan = new SingleInstanceManager(); //incoming order of args is unpredictable. 
			try
			{
				appMan.Run(args);
			}
			catch (Microsoft.VisualBasic.ApplicationServices.CantStartSingleInstanceException)
			{
				bool shutdown = false;
				const string message1 = "There may be an unresponsive copy of Xamarin Android Player running in the background.";
				const string message2 = "Do you want Xamarin Android Player to attempt to kill the unresponsive processes and attempt to start-up again?";
				bool killTheProcesses = WinUtils.QuestionUser("Unable to connect to existing instance", String.Format("{0}{1}{1}{2}", message1, Environment.NewLine, message2),ProductName);
				
				// If the user agrees, unresponsive copies are killed and start-up is tried once
				// more. A second failure, or a refusal, leads to the exit message.
				if (killTheProcesses)
				{
					WinUtils.KillUnresponsive();
					try
					{
						appMan.Run(args);
					}
					catch (Microsoft.VisualBasic.ApplicationServices.CantStartSingleInstanceException)
					{
						shutdown = true;
					}
				}
				else
				{
					shutdown = true;
				}

				if (shutdown)
				{
					WinUtils.InformUser("Unable to connect to existing instance", String.Format("{0}{1}{1}{2}","Please check Task Manager and close any running instances of Xamarin Android Player and then try again.", Environment.NewLine, "Xamarin Android Player will now exit."), ProductName, true);
					Environment.Exit(Environment.ExitCode);
				}
			}
		}
	}
}
