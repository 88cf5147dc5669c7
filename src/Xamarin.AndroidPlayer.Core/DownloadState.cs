namespace Xamarin.AndroidPlayer
{
    /// <summary>
    /// States a device download can be in, including paused, installing and error.
    /// </summary>
    public enum DownloadState
    {
        Stopped,
        Downloading,
        Paused,
        Installing,
        Error
    }
}
