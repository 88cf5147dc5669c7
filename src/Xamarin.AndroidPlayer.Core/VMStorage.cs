namespace Xamarin.AndroidPlayer
{
    /// <summary>
    /// Groups three strings for a virtual machine's system disk, data disk and SD card.
    /// </summary>
    public struct VMStorage {
        public string SystemDisk;
        public string DataDisk;
        public string SDCard;
    }
}
