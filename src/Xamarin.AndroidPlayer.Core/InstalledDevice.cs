/*
 * Represents one installed device, tracks its lifecycle state for data binding, and starts or
 * stops it. StartDevice launches the player binary for the device's Name and caches the process
 * id. StopDevice closes that process, looking the id up through XAPSystemIO when none is cached,
 * and then powers off the VirtualBox machine identified by UUID. State moves through Starting and
 * Running, or Stopping and Off, and each change raises PropertyChanged so bound views refresh.
 */
using System.Diagnostics;
using Newtonsoft.Json;

namespace Xamarin.AndroidPlayer
{
    public class InstalledDevice : XAPSystemIO.InstalledDeviceJSON, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Every assignment raises PropertyChanged, even when the new value equals the old one;
        /// JsonIgnore keeps it out of the JSON the base type maps.
        /// </summary>
        [JsonIgnoreAttribute]
        public DeviceState State
        {
            get
            {
                return _state;
            }
            set
            {
                _state = value;
                NotifyPropertyChanged("State");
            }

        }

        /// <summary>
        /// Id of the launched player process; null until StartDevice runs, and null again after
        /// StopDevice clears it.
        /// </summary>
        int? pid = null;

        DeviceState _state;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        void NotifyPropertyChanged(string propertyName)
        {

            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        public void StartDevice(int? port = null)
        {

            State = DeviceState.Starting;

            // Disposing the Process only releases the handle, so the launched program keeps
            // running, and its Id is read before disposal.
            using (Process proc = new Process())
            {
                proc.StartInfo = CLI.ProcessStartInfoAsInvoker(AppInfo.PlayerBinary, "--name", Name);
                proc.Start();
                pid = proc.Id;
            }
            // Running is set as soon as the process has started, not when the device has finished
            // booting.
            State = DeviceState.Running;

        }

        public void StopDevice()
        {

            State = DeviceState.Stopping;

            try
            {
                // Falls back to the id stored by XAPSystemIO when this instance did not launch the
                // device itself.
                pid = pid ?? XAPSystemIO.GetDevicePID(this);
                if (null != pid)
                {
                    using (Process proc = Process.GetProcessById((int)pid))
                    {
                        // The id is only acted on if it still belongs to the player executable, so
                        // an unrelated process that now has the same id is left alone.
                        if (proc.MainModule.ModuleName == "AndroidPlayer.exe")
                        {
                            // CloseMainWindow asks for a normal shutdown; Kill is used only when
                            // the close message could not be sent.
                            if (!proc.CloseMainWindow())
                            {
                                proc.Kill();
                            }
                            proc.WaitForExit();
                        }

                    }
                    // Cleared whether or not the process matched; an exception before this point
                    // is swallowed and leaves the cached id in place.
                    pid = null;
                    XAPSystemIO.ClearDevicePID(this);
                }

            }
            catch
            {
            }


            try
            {
                string vmState = VBoxIO.GetVMProperty(UUID, "VMState");

                // A VM that is already off or stopping is left as it is.
                if (vmState != "poweroff" && vmState != "stopping")
                {
                    // Wait until a starting VM has booted completely
                    while (!VBoxIO.VMIsRunning(UUID) && VBoxIO.GetVMDeviceState(UUID) == VBoxIO.VMState.Starting);
                    VBoxIO.StopVM(UUID);


                }

            }
            catch
            {
                //We may get a VirtualBoxException here saying that the VM is not accessible. 
                //This will occur if getting VMState after the VM had stopped.

            }

            // Reached even when either block above failed, so the state always ends as Off.
            State = DeviceState.Off;

        }

    }

}
