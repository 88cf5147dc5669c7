/*
 * Takes one adapter ID from the command line and turns off DHCP and automatic addressing in that
 * adapter's TCP/IP interface key. It then scans the network class subkeys for the one whose
 * NetCfgInstanceId equals the ID and sets its *NdisDeviceType to 1. The matched subkey's numeric
 * name is kept in DeviceID, which FlipAdapter then uses to find the adapter through WMI and
 * restart it. Exit code 1 means the class key couldn't be opened, 2 means no match and 3 means
 * more than one match.
 */
using System;
using System.Security;
using Microsoft.Win32;
using System.Management;

namespace Xamarin.AndroidPlayer
{
		
	class SetRegistry
	{
		/// <summary>
		/// Stays -1 until SetNdisForKey finds a match; FlipAdapter's query uses whatever value it
		/// holds.
		/// </summary>
		static int DeviceID = -1;
		
		static void FlipAdapter()
		{
			string        wqlQuery   = "SELECT DeviceID, ProductName, Description, NetEnabled FROM Win32_NetworkAdapter WHERE DeviceID={0}";
			wqlQuery = string.Format (wqlQuery, DeviceID);
			Logger.Log("Sending query: {0}", wqlQuery);
			
			ObjectQuery   objectQuery   = new ObjectQuery(wqlQuery);
			
			ManagementObjectSearcher    searcher =    new ManagementObjectSearcher(objectQuery);
			ManagementObjectCollection   oReturnCollection = searcher.Get();
			foreach  (ManagementObject  oReturn  in  oReturnCollection)
			{
				Logger.Log ("ManagementObject found: {0}", oReturn.ToString ());
				// Disable followed by Enable restarts the adapter.
				oReturn.InvokeMethod("Disable", null);
				oReturn.InvokeMethod("Enable", null);
			}
		}
		
		static bool SetNdisForKey(string keyName, string adapterID)
		{
			RegistryKey key = null;
			
			try {
				key = Registry.LocalMachine.OpenSubKey (keyName, true);
			} catch (SecurityException) {
				Logger.Log ("Can't open subkey {0}", keyName);
				return false;
			}
			
			if (key == null)
			{
				Logger.Log ("Registry key doesn't exist: {0}", keyName);
				return false;
			}
			// Convert.ToString turns a missing value into a string that no real ID matches.
			var keyval = Convert.ToString (key.GetValue ("NetCfgInstanceId"));
			
			Logger.Log ("Trying to set NdisDeviceType for {0}", keyName);
			if (keyval == adapterID) 
			{
				Logger.Log ("Match on subkey {0}", keyName);
					
				var splits = keyName.Split('\\');
				// The last path segment is the subkey name, so a key ending in \0007 gives
				// DeviceID 7.
				DeviceID = Int32.Parse (splits[splits.Length -1]);
				key.SetValue ("*NdisDeviceType", 1, RegistryValueKind.DWord);
				key.Close ();
				return true;
			}
			key.Close ();
			return false;
		}
		
		public static void SetRegistryValues(string adapterID)
		{
			string adapterKey = string.Format (@"SYSTEM\CurrentControlSet\services\Tcpip\Parameters\Interfaces\{0}", adapterID);
			
			Logger.Log ("Attempting to write to {0}", adapterKey);
			
			var adapterRegKey = Registry.LocalMachine.OpenSubKey (adapterKey, true);
			
			// A missing interface key is only logged, and the run goes on to the class scan.
			if (adapterRegKey != null)
			{
				adapterRegKey.SetValue ("IPAutoconfigurationEnabled", 0, RegistryValueKind.DWord);
				adapterRegKey.SetValue ("EnableDHCP", 0, RegistryValueKind.DWord);
				adapterRegKey.Close ();
			}
			else
			{
				Logger.Log ("Can't find registry key {0}.", adapterKey);
			}
			string netCardKeyPath = @"{4D36E972-E325-11CE-BFC1-08002BE10318}";
			string parentKey = string.Format (@"SYSTEM\CurrentControlSet\Control\Class\{0}", netCardKeyPath);
			RegistryKey parent = Registry.LocalMachine.OpenSubKey (parentKey, true);

			int setValueCount = 0;

			if (parent != null)
			{
				Logger.Log ("Iterating subkeys of {0}", Convert.ToString (parent));
							
				foreach (var subkey in parent.GetSubKeyNames ())
				{
					var keyName = string.Format (@"{0}\{1}", parentKey, subkey); 
					if (SetNdisForKey (keyName, adapterID))
					{
						++setValueCount;
					}
				}
				parent.Close ();
			}
			else
			{
				Environment.Exit (1);
			}
			
			// The adapter is restarted only when exactly one subkey matched.
			if (setValueCount == 0)
			{
				Environment.Exit (2);
				
			}
			else if (setValueCount > 1)
			{
				Environment.Exit (3);
			}
			
			FlipAdapter ();
		}
		
		public static void Main (string [] args)
		{
			// Without exactly one argument, the usage text goes only to the log file and the
			// process returns without changing anything.
			if (args.Length != 1)
			{
				Logger.Log ("Usage: {0} <key name>", Environment.GetCommandLineArgs ()[0]);
				return;
			}
			SetRegistryValues (args [0]);
		}
	} //End of main class
}
