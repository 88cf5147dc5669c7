/*
 * Code-behind for the main window: it fills three list boxes (installed, updateable and
 * downloadable devices) from Manager refreshes and routes button and context-menu clicks to
 * XAPSystemIO and VBoxIO operations. A download starts in OnDownloadClick, which raises a locked
 * counter and hooks DownloadCompleted to OnDownloadComplete. That method checks host-only
 * networking, asks for a device name through CreateDevice, lowers the counter and refreshes the
 * lists. The counter is read when the window closes, to warn about unfinished downloads.
 */
#pragma warning disable CS0234
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using Xamarin.AndroidPlayer.Management;
#pragma warning restore CS0234

namespace Xamarin.AndroidPlayer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// The getter returns a new empty list when the view or its ItemsSource is null, so callers
        /// can hand it to Manager without a null check; the cast relies on ItemsSource being set
        /// only through this setter.
        /// </summary>
        private List<InstalledDevice> DevicesInstalled
        {
            get
            {
                if (DevicesInstalledView == null || DevicesInstalledView.ItemsSource == null) return new List<InstalledDevice>();
                else return (List<InstalledDevice>)DevicesInstalledView.ItemsSource;
            }
            set
            {
                DevicesInstalledView.ItemsSource = value;
            }
        }
        /// <summary>
        /// Same empty-list fallback as DevicesInstalled, for the downloadable catalogue entries.
        /// </summary>
        private List<DownloadableImage> DevicesDownloadable
        {
            get
            {
                if (DevicesDownloadableView == null || DevicesDownloadableView.ItemsSource == null) return new List<DownloadableImage>();
                else return (List<DownloadableImage>)DevicesDownloadableView.ItemsSource;
            }
            set
            {
                DevicesDownloadableView.ItemsSource = value;
            }
        }
        /// <summary>
        /// Same empty-list fallback, for entries the Manager reports as updateable.
        /// </summary>
        private List<DownloadableImage> DevicesUpdateable
        {
            get
            {
                if (DevicesUpdateableView == null || DevicesUpdateableView.ItemsSource == null) return new List<DownloadableImage>();
                else return (List<DownloadableImage>)DevicesUpdateableView.ItemsSource;
            }
            set
            {
                DevicesUpdateableView.ItemsSource = value;
            }
        }

        /// <summary>
        /// The details window is built on first access of Value; OnDetailsClick swaps in a fresh
        /// Lazy when the current window reports it is not loaded.
        /// </summary>
        private Lazy<DeviceInfo> deviceInfo = new Lazy<DeviceInfo>();
        /// <summary>
        /// Number of downloads started fresh and not yet finished or failed; changed only under
        /// DownloadsInProgressLock, because completion handlers and ConfigureAwait(false)
        /// continuations can run off the UI thread.
        /// </summary>
        private uint DownloadsInProgress;
        private readonly object DownloadsInProgressLock = new object();

        public MainWindow()
        {
            Logger.Log("--- Device Manager started");
            // Asks VBoxManage for its version and logs its standard output before the window is
            // built.
            Logger.Log("VirtualBox version {0}", VBoxIO.VBoxManage(new string[] { "--version" }).StandardOutput);
            InitializeComponent();
            // The Refresh button reacts on mouse press through the preview event, and
            // RefreshManifest runs synchronously on the UI thread.
            DevRefresh.PreviewMouseLeftButtonDown += (object obj, MouseButtonEventArgs args) => RefreshManifest();
            // Fills My Devices before the window shows; the manifest download waits until the
            // Loaded event.
            UpdateInstalledView();
        }

        private void WindowLoaded(object sender, RoutedEventArgs e)
        {
            RefreshManifest();
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // With a count of 1 the prompt reads "A download is in progress"; with more it reads
            // "Downloads are". Choosing anything but OK sets Cancel and keeps the window open.
            if (DownloadsInProgress > 0)
            {
                bool okpressed = WinUtils.QuestionUser("Download(s) in Progress", $"{( DownloadsInProgress == 1 ? "A download is" : "Downloads are")} in progress. Are you sure you want to quit?",
                    "Xamarin Android Player", AlertUserDialogButton.OKCancel);
                e.Cancel = !okpressed;
            }

        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void MinButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void ErrorMessage(Exception e, string message, string title = "Error")
        {
            // Logs the title, the message and the exception text, which is left empty when e is
            // null, then shows the message in a dialog.
            Logger.Log($"{title} : {message}{Environment.NewLine}{(e != null ? e.ToString() : string.Empty)}");
            WinUtils.InformUser(title, message, "Error");
        }

        private async void OnBugReportClick(object sender, RoutedEventArgs e)
        {
            var menuItem = (MenuItem)sender;
            // The menu item stays disabled while the report is generated on the thread pool, so a
            // second click cannot start another report.
            menuItem.IsEnabled = false;

            try
            {
                var file = await Task.Run(() => BugTool.GenerateBugReport());
                WinUtils.InformUser("Bug Report Generated", $"{file} has been saved.", "Xamarin Android Player");
            }
            catch (Exception ex)
            {
                ErrorMessage(ex, "Failed to generate the bug report.");
            }
            menuItem.IsEnabled = true;
            
        }

        private void OnDropdownClick(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            // Finds the context menu named "cm" through the name scope of the row's Grid. It gives
            // the menu the row's device as DataContext, so the menu handlers can cast
            // item.DataContext to InstalledDevice.
            var contextmenu = (ContextMenu)((FrameworkElement)button.Parent).FindName("cm");
            contextmenu.IsOpen = true;
            contextmenu.DataContext = button.DataContext;
        }

        private void OnDetailsClick(object sender, RoutedEventArgs e)
        {
            var item = (MenuItem)sender;
            var device = (InstalledDevice)item.DataContext;
            // Replaces a details window that was shown and is no longer loaded, so Show gets a live
            // window instead of a closed one.
            if (deviceInfo.IsValueCreated && !deviceInfo.Value.IsLoaded) deviceInfo = new Lazy<DeviceInfo>();
            deviceInfo.Value.Show(device);
        }

        private void OnPlayClick(object sender, RoutedEventArgs e)
        {
            // The button's DataContext is the InstalledDevice of its list row in the item
            // template.
            var device = (InstalledDevice)((Button)sender).DataContext;
            device.StartDevice();
        }

        private void UpdateInstalledView()
        {
            // Dispatcher.Invoke lets download-completion code call this off the UI thread. Manager
            // gets the current list, or an empty one, and its result becomes the new ItemsSource.
            Dispatcher.Invoke(() => DevicesInstalled = Manager.RefreshInstalledDevices(DevicesInstalled));
        }

        private void UpdateManifestView()
        {
            // Installed devices are refreshed first; the two catalogue lists follow in one
            // dispatcher call.
            UpdateInstalledView();
            Dispatcher.Invoke(() =>
            {
                DevicesDownloadable = Manager.RefreshDownloadableDevices(DevicesDownloadable);
                DevicesUpdateable = Manager.RefreshUpdateableDevices(DevicesUpdateable);
            });
        }

        private async Task OnDownloadComplete(DownloadableImage device)
        {
            try
            {
                // If the networking check fails for any reason, it becomes NoSuchAdapterException
                // and no device is created. The counter is not lowered here; the caller's catch
                // handles that.
                WinUtils.VerifyNetworking();
            }
            catch
            {
                throw new NoSuchAdapterException($"No suitable host-only networks found, unable to create {device.Name}.");
            }

            // Returns normally if the naming dialog is cancelled. The state still becomes Stopped
            // and the counter still drops.
            await CreateDevice(device);
            device.DownloadState = DownloadState.Stopped;

            bool lockTaken = false;
            try
            {
                Monitor.Enter(DownloadsInProgressLock, ref lockTaken);
                --DownloadsInProgress;
            }
            finally
            {
                if (lockTaken) Monitor.Exit(DownloadsInProgressLock);
            }
            UpdateManifestView();
        }

        private async Task CreateDevice(DownloadableImage device)
        {
            // Invoke<Task> runs the async lambda on the UI thread so the modal dialog can be
            // shown. Awaiting the Task it returns makes the caller resume only after creation
            // finishes.
            await Dispatcher.Invoke<Task>(async () => {
                var createUIDialog = new VMCreateDialog { Title = "New Device", Owner = Application.Current.MainWindow, DesiredMachineName = device.Name };
                if (createUIDialog.ShowDialog() ?? false)
                {
                    try
                    {
                        // The name is checked before the state becomes Installing. Only
                        // XAPSystemIOException is rewrapped here, with the device name prefixed
                        // and the original kept as inner exception.
                        XAPSystemIO.VerifyDeviceName(createUIDialog.DesiredMachineName);
                        var nextText = createUIDialog.DesiredMachineName;
                        device.DownloadState = DownloadState.Installing;


                        // First throws InvalidOperationException when no manifest device class has
                        // a name equal to device.Class.
                        var deviceClass = XAPSystemIO.Manifest.DeviceClasses.First(x => x.Name == device.Class);
                        // Runs the creation on the thread pool so the UI thread keeps pumping
                        // while the disk work runs.
                        await Task.Run(() => XAPSystemIO.CreateDevice(device, deviceClass, nextText));
                    }
                    catch (XAPSystemIOException xiox)
                    {
                        throw new XAPSystemIOException($"Creation of {device.Name} failed. {xiox.Message}", xiox);
                    }
                }
            });
        }

        private void RefreshManifest()
        {
            try
            {
                // If the manifest download throws, the views and version check are skipped. The
                // exception is only logged, so the lists keep their previous contents.
                XAPSystemIO.DownloadManifest();
                UpdateManifestView();
                WinUtils.VersionCheck(XAPSystemIO.Manifest);
            }
            catch(Exception ex) {
                Logger.Log(ex.ToString());
            }
        }


        private void OnDuplicateClick(object sender, RoutedEventArgs args)
        {
            var item = (MenuItem)sender;
            var device = (InstalledDevice)item.DataContext;
            // For example, a device named "Pixel" offers "Pixel Copy".
            var nextText = $"{device.Name} Copy";
            bool shouldContinue = true;
            // After an XAPSystemIOException the dialog reopens with the name the user last typed.
            // Success breaks out and cancel ends the loop; other exception types propagate.
            while (shouldContinue)
            {
                var createUIDialog = new VMCreateDialog { Title = "New Device Name", Owner = Application.Current.MainWindow };
                createUIDialog.MachineNameBox.Text = nextText;
                if (createUIDialog.ShowDialog() ?? false)
                {
                    try
                    {
                        XAPSystemIO.DuplicateDevice(device, createUIDialog.DesiredMachineName);
                    }
                    catch (XAPSystemIOException e)
                    {
                        ErrorMessage(e, e.Message);
                        nextText = createUIDialog.DesiredMachineName;
                        continue;
                    }
                    break;
                }
                else
                {
                    shouldContinue = false;
                }
            }
            // Runs whether the duplicate succeeded or the dialog was cancelled.
            UpdateManifestView();
        }

        private void OnRenameClick(object sender, RoutedEventArgs args)
        {
            var item = (MenuItem)sender;
            var device = (InstalledDevice)item.DataContext;
            var nextText = device.Name;
            bool shouldContinue = true;
            // Same retry loop as duplicate, but only VirtualBoxException reopens the dialog, and
            // the lists refresh only after a successful rename.
            while (shouldContinue)
            {
                var createUIDialog = new VMCreateDialog { Title = "New Device Name", Owner = Application.Current.MainWindow };
                createUIDialog.MachineNameBox.Text = nextText;
                if (createUIDialog.ShowDialog() ?? false)
                {
                    try
                    {
                        XAPSystemIO.RenameDevice(device, createUIDialog.DesiredMachineName);
                        UpdateManifestView();
                    }
                    catch (VirtualBoxException e)
                    {
                        ErrorMessage(e, e.Message);
                        nextText = createUIDialog.DesiredMachineName;
                        continue;
                    }
                    break;
                }
                else
                {
                    shouldContinue = false;
                }
            }
        }

        private void OnDeleteClick(object sender, RoutedEventArgs args)
        {
            var item = (MenuItem)sender;
            var device = (InstalledDevice)item.DataContext;
            bool isRunning;
            try
            {
                // If the running check itself fails, the delete is abandoned, as if the device
                // were running.
                isRunning = VBoxIO.VMIsRunning(device.UUID);
            }
            catch (Exception e)
            {
                ErrorMessage(e, "Failed to list running devices, assuming device is running.");
                return;
            }

            if (isRunning)
            {
                Logger.Log("Attempted to delete device while running.");
                ErrorMessage(null, "The device is still running, please shut it down and try again.");
                return;
            }
            try
            {
                // Removal goes by display name, while the running check above used the UUID.
                XAPSystemIO.RemoveNamedDevice(device.Name);
                UpdateManifestView();
            }
            catch (Exception e)
            {
                ErrorMessage(e, "There was an error while deleting the machine image. VirtualBox state may be invalid." + 
                    Environment.NewLine + "Please reboot the computer and try again.");
            }
        }

        private void OnFactoryResetClick(object sender, RoutedEventArgs args)
        {
            var item = (MenuItem)sender;
            var device = (InstalledDevice)item.DataContext;
            // Resetting is refused while the device runs, or when the running check fails, as the
            // delete does. After the confirmation, only XAPSystemIOException is caught, and the
            // lists are not refreshed.
            bool isRunning;
            try
            {
                isRunning = VBoxIO.VMIsRunning(device.UUID);
            }
            catch (Exception e)
            {
                ErrorMessage(e, "Failed to list running devices, assuming device is running.");
                return;
            }
            if (isRunning)
            {
                WinUtils.InformUser("Running Device", $"Can't factory reset a running device, please stop {device.Name} before retrying.", "Xamarin Android Player");
                return;
            }
            bool okpressed = WinUtils.QuestionUser("Factory Reset Confirmation", "A factory reset will delete any data/applications installed on the device.\nAre you sure you want to factory reset this device?",
                "Xamarin Android Player", AlertUserDialogButton.OKCancel);
            if (!okpressed) return;
            try
            {
                XAPSystemIO.FactoryReset(device);
                WinUtils.InformUser("Factory Reset Successful", "The device was successfully reset to factory settings.", "Xamarin Android Player");
            }
            catch (XAPSystemIOException xiox)
            {
                ErrorMessage(xiox, xiox.Message);
            }
        }

        private async void OnDownloadClick(object sender, RoutedEventArgs e)
        {
            var button = (Button)sender;
            var device = (DownloadableImage)button.DataContext;
            try
            {
                // The same button toggles: Downloading pauses, Paused resumes, and any other state
                // (including Error or Stopped) starts fresh. Only a fresh start raises the
                // counter.
                if (device.DownloadState == DownloadState.Downloading)
                {
                    device.DownloadState = DownloadState.Paused;
                    device.Download.Pause();
                }
                else if (device.DownloadState == DownloadState.Paused)
                {
                    device.DownloadState = DownloadState.Downloading;
                    // ConfigureAwait(false) lets the code after this await run off the UI thread,
                    // which is why the error dialog below goes through Dispatcher.Invoke.
                    await device.Download.Run().ConfigureAwait(false);
                }
                else
                {
                    Logger.Log($"Beginning download of {device.Name}.");
                    bool lockTaken = false;
                    try
                    {
                        Monitor.Enter(DownloadsInProgressLock, ref lockTaken);
                        ++DownloadsInProgress;
                    }
                    finally
                    {
                        if (lockTaken) Monitor.Exit(DownloadsInProgressLock);
                    }

                    // The completion handler is attached only when the downloader's lazy value is
                    // first created, so a later fresh start of the same image adds no second
                    // handler. The creation and subscription run on the thread pool.
                    if (!device.download.IsValueCreated)
                    {
                        await Task.Run(() =>
                        {
                            device.download.Value.DownloadCompleted += async () =>
                            {
                                await OnDownloadComplete(device).ConfigureAwait(false);
                            };
                        });
                    }

                    FileInfo file = XAPSystemIO.GetVMZip(device);
                    // A zip already on disk with exactly the expected size skips the download. If
                    // DownloadSize is 1000, a 1000-byte file goes straight to creation, while a
                    // 999-byte file is downloaded again.
                    if (file != null && file.Exists && file.Length == device.Download.DownloadSize)
                    {
                        
                        // Fills the progress bar, whose Maximum is bound to DownloadSize.
                        device.DownloadProgress = device.DownloadSize;
                        try
                        {
                            await OnDownloadComplete(device);
                        }
                        catch (InvalidMachineNameException ex)
                        {
                            // A bad machine name marks the image Error, lowers the counter and
                            // tells the user; other failures fall through to the outer catch,
                            // which does the same with a generic error.
                            device.DownloadState = DownloadState.Error;
                            lockTaken = false;
                            try
                            {
                                Monitor.Enter(DownloadsInProgressLock, ref lockTaken);
                                --DownloadsInProgress;
                            }
                            finally
                            {
                                if (lockTaken) Monitor.Exit(DownloadsInProgressLock);
                            }
                            WinUtils.InformUser("File Name Invalid", ex.Message, "Xamarin Android Player");
                        }
                    }
                    else {
                        device.DownloadState = DownloadState.Downloading;
                        // From here, completion comes through the DownloadCompleted handler
                        // attached above.
                        await device.Download.Run().ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including pause and resume, marks the image Error and lowers the
                // counter. The message is shown through the dispatcher because this may run off
                // the UI thread.
                device.DownloadState = DownloadState.Error;
                bool errorLockTaken = false;
                try
                {
                    Monitor.Enter(DownloadsInProgressLock, ref errorLockTaken);
                    --DownloadsInProgress;
                }
                finally
                {
                    if (errorLockTaken) Monitor.Exit(DownloadsInProgressLock);
                }
                Dispatcher.Invoke(() => ErrorMessage(ex, ex.Message));
            }
        }
    }
}
