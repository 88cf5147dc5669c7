/*
 * Paths of two executables expected in the running assembly's folder, computed once when the class
 * is first used.
 */
namespace Xamarin.AndroidPlayer
{
	public static class AppInfo
	{
		public static string PlayerBinary = System.IO.Path.Combine (System.IO.Path.GetDirectoryName (System.Reflection.Assembly.GetExecutingAssembly ().Location), "AndroidPlayer.exe");
		public static string SetNetworkRegistryValuesBinary = System.IO.Path.Combine (System.IO.Path.GetDirectoryName (System.Reflection.Assembly.GetExecutingAssembly ().Location), "setNetworkRegistryValues.exe");
	}
}
