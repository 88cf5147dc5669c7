/*
 * Holds one emulated device's state: its installed-device record, an input connector sized to the
 * screen, and a string map of hardware details for display. Rotation is stored as degrees behind a
 * lock. A quarter-turn swaps the reported width and height in PresentedSize.
 */
using System.Drawing;
using System.Collections.Generic;

using NodaTime;

namespace Xamarin.AndroidPlayer
{
    public class XAPContext
    {
        public DeviceState                                      State;
        public XAPSystemIO.InstalledDeviceJSON                  Device;
        public AndroidInputConnector                            InputConnector;
        public Dictionary<string, string>                       DeviceInformation;
        public string                                           Address;
        /// <summary>
        /// Static, so every context shares one lock for rotation reads and writes.
        /// </summary>
        static readonly object                                  rotLock = new object();
        float                                                   zrot;
        public bool                                             opengl_enabled;
        public bool                                             MouseDownInGlWindow;
        public int                                              IpcPort;

        public XAPContext(XAPSystemIO.InstalledDeviceJSON device)
        {
            Device = device;
            // DeviceSize reads Device, so Device must be assigned first.
            InputConnector = new AndroidInputConnector(DeviceSize);
            LoadDeviceData();
        }

        public Size DeviceSize => new Size (Device.Class.HorizontalPixels, Device.Class.VerticalPixels);
        public Rectangle DeviceRect => new Rectangle (new Point (0, 0), DeviceSize);

        public float zRot
        {
            get
            {
                lock (rotLock) return zrot;
            }

            set
            {
                lock (rotLock) zrot = value;
            }
        }

        public bool Rotated ()
        {
            // Odd multiples of 90 count as rotated: 90 → 1, 270 → 3, -90 → -1, while 180 → 2 gives
            // 0. Any non-multiple, such as 45 → 0.5, also counts as rotated.
            return (zRot / 90.0f) % 2.0f != 0.0f;
        }

        public Size PresentedSize
        {
            get
            {
                if (!Rotated ())
                {
                    return DeviceSize;
                }
                // Height and width are swapped to give the on-screen size for a sideways device.
                return new Size (DeviceRect.Height, DeviceRect.Width);
            }
        }

        public string vmName => Device.Name;

        void LoadDeviceData()
        {
            // All values are stored as text. "ip" starts as a placeholder, and storage carries an
            // " MB" suffix.
            DeviceInformation = new Dictionary<string, string>
            {
                { "model", Device.Class.Name },
                { "android_version", Device.AndroidVersion },
                { "release_date", Device.Class.ReleaseDate.ToString() },
                { "version", Device.ImageVersion.ToString() },
                { "screen_size", string.Format ("{0}x{1}", Device.Class.HorizontalPixels, Device.Class.VerticalPixels) },
                { "screen_dpi", Device.Class.DPI.ToString() },
                { "ram_size", Device.Class.MemoryMB.ToString() },
                { "core_count", Device.Class.CPUs.ToString() },
                { "storage", Device.Class.InternalStorageMB.ToString() + " MB" },
                { "ip", "acquiring.." }
            };
        }
    }
}
