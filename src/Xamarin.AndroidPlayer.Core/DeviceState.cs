namespace Xamarin.AndroidPlayer
{
    /// <summary>
    /// Device lifecycle states from Off through Running to Deleted, plus Busy and Error.
    /// </summary>
    public enum DeviceState {
        Off,
        Starting,
        Running,
        Stopping,
        Error,
        Busy,
        Deleted
    }
}
