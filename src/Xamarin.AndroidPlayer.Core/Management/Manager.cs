/*
 * Builds the Device Manager's three lists from XAPSystemIO: installed devices, the cached
 * manifest's templates that are not installed, and the templates newer than an installed device.
 * An entry of the passed-in list that still stands is kept, so a running device keeps its state and
 * a download keeps its progress; the others are made fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.AndroidPlayer.Management
{
    public static class Manager
    {
        public static List<InstalledDevice> RefreshInstalledDevices(List<InstalledDevice> current)
        {
            var vms = VBoxIO.GetVMs();
            return XAPSystemIO.InstalledDevices.Select(x =>
                current.FirstOrDefault(c => c.UUID == x.UUID && c.Name == x.Name) ?? new InstalledDevice
                {
                    Name = x.Name,
                    Class = x.Class,
                    AndroidVersion = x.AndroidVersion,
                    ImageVersion = x.ImageVersion,
                    API = x.API,
                    UUID = x.UUID,
                    Location = x.Location,
                    // DeviceState names the same states as VBoxIO.VMState.
                    State = (DeviceState)Enum.Parse(typeof(DeviceState), (vms.FirstOrDefault(v => v.UUID == x.UUID)?.State ?? VBoxIO.VMState.Deleted).ToString())
                }).ToList();
        }

        public static List<DownloadableImage> RefreshDownloadableDevices(List<DownloadableImage> current)
        {
            var installed = XAPSystemIO.InstalledDevices;
            return Refresh(current, t => !installed.Any(d => IsOf(d, t)));
        }

        public static List<DownloadableImage> RefreshUpdateableDevices(List<DownloadableImage> current)
        {
            var installed = XAPSystemIO.InstalledDevices;
            return Refresh(current, t => installed.Any(d => IsOf(d, t) && d.ImageVersion < t.ImageVersion));
        }

        /// <summary>
        /// An installed device comes from a template of the same class, API and Android version.
        /// </summary>
        static bool IsOf(XAPSystemIO.InstalledDeviceJSON device, XAPSystemIO.DeviceTemplateJSON template)
        {
            return device.Class.Name == template.Class && device.API == template.API && device.AndroidVersion == template.AndroidVersion;
        }

        static List<DownloadableImage> Refresh(List<DownloadableImage> current, Func<XAPSystemIO.DeviceTemplateJSON, bool> wanted)
        {
            return XAPSystemIO.Manifest.Images.Where(wanted).Select(t =>
                current.FirstOrDefault(c => c.MD5 == t.MD5) ?? new DownloadableImage
                {
                    Name = t.Name,
                    Class = t.Class,
                    AndroidVersion = t.AndroidVersion,
                    ImageVersion = t.ImageVersion,
                    API = t.API,
                    Zipname = t.Zipname,
                    MD5 = t.MD5
                }).ToList();
        }
    }
}
