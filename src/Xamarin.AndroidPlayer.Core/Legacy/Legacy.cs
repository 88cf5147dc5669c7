/*
 * Maps the installed-device list and device-class records to JSON through Json.NET attributes.
 * LegacySystemIO loads and saves the installed-device list as indented JSON in the support
 * directory. Reads and writes share one lock, and a read that finds no file first writes one
 * holding an empty machine list.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Xamarin.AndroidPlayer.Legacy
{
	/// <summary>
	/// Installed device JSON
	/// </summary>
	public class InstalledDeviceJSON
	{
		/// <summary>
		/// Required.Always makes Json.NET reject a device object that lacks any of these keys or
		/// sets one to null.
		/// </summary>
		[JsonProperty(PropertyName = "name", Required = Required.Always)]
		public string Name { get; set; }
		[JsonProperty(PropertyName = "class", Required = Required.Always)]
		public string Class { get; set; }
		[JsonProperty(PropertyName = "version", Required = Required.Always)]
		public string AndroidVersion { get; set; }
		[JsonProperty(PropertyName = "imageversion", Required = Required.Always)]
		public int ImageVersion { get; set; }
		[JsonProperty(PropertyName = "api", Required = Required.Always)]
		public int API { get; set; }
	}

	/// <summary>
	/// Installed device list JSON
	/// </summary>
	public class InstalledDeviceListJSON
	{
		/// <summary>
		/// The list is stored under the machines key.
		/// </summary>
		[JsonProperty(PropertyName = "machines", Required = Required.Always)]
		public List<InstalledDeviceJSON> devices { get; set; }
	}

	/// <summary>
	/// Device class JSON
	/// </summary>
	public class DeviceClassJSON
	{
		[JsonProperty(PropertyName = "Name", Required = Required.Always)]
		public string Name { get; set; }
		[JsonProperty(PropertyName = "ReleaseDate", Required = Required.Always)]
		public int ReleaseDate { get; set; }
		[JsonProperty(PropertyName = "HorizontalPixels", Required = Required.Always)]
		public int HorizontalPixels { get; set; }
		[JsonProperty(PropertyName = "VerticalPixels", Required = Required.Always)]
		public int VerticalPixels { get; set; }
		[JsonProperty(PropertyName = "dpi", Required = Required.Always)]
		public int Dpi { get; set; }
		[JsonProperty(PropertyName = "MemoryMB", Required = Required.Always)]
		public int MemoryMB { get; set; }
		[JsonProperty(PropertyName = "CPUs", Required = Required.Always)]
		public int CPUs { get; set; }
		[JsonProperty(PropertyName = "InternalStorageMB", Required = Required.Always)]
		public int InternalStorageMB { get; set; }
		[JsonProperty(PropertyName = "Image", Required = Required.Always)]
		public string Image { get; set; }
	}

	/// <summary>
	/// XamarinAndroidPlayer basic file/json stuff
	/// </summary>
	public static class LegacySystemIO
	{
		private const string INSTALLED_DEVICE_FILE = "installeddevices.json";
		/// <summary>
		/// The empty machine list written when the file does not exist yet.
		/// </summary>
		const string DEFAULT_INSTALLED_DEVICES = "{'machines':[]}";

		static object InstalledDevicesLock = new object();
		public static string InstalledDevicesFile { get { return Path.Combine(XAPSystemIO.SupportDirectory, INSTALLED_DEVICE_FILE); } }
		public static InstalledDeviceListJSON InstalledDevices
		{
			get
			{
				// C# lock is reentrant, so the setter call below takes the same lock on this
				// thread without blocking. Each get reads the file again and returns a new object,
				// so changes to it are kept only when assigned back through the setter.
				lock (InstalledDevicesLock)
				{
					if (!File.Exists(InstalledDevicesFile))
						InstalledDevices = (InstalledDeviceListJSON)XAPSystemIO.ReadJSON(DEFAULT_INSTALLED_DEVICES, typeof(InstalledDeviceListJSON));

					return (InstalledDeviceListJSON)XAPSystemIO.ReadJSON(File.ReadAllText(InstalledDevicesFile), typeof(InstalledDeviceListJSON));
				}
			}
			set
			{
				lock (InstalledDevicesLock)
				{
					// The whole file is replaced with the serialized list; nothing is merged with
					// what was there.
					File.WriteAllText(InstalledDevicesFile, JsonConvert.SerializeObject(value, Formatting.Indented));
				}
			}
		}
	}
}
