/*
 * Brings up the host-only network an emulator VM relies on. SetupHostOnlyNetworking reuses the
 * existing adapter only if it already has the expected host IP, or creates one. Creation is tried
 * up to three times; after a failed attempt it restarts VirtualBox and accepts the single adapter
 * that appeared since the initial snapshot. ConfigureHostOnlyIF then sets the adapter's address
 * through VBoxManage and tries to turn off Windows autoconfiguration with elevated tools. Finally
 * it removes unsuitable DHCP servers and either enables a suitable one or creates a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using static Xamarin.AndroidPlayer.VBoxIO;

namespace Xamarin.AndroidPlayer
{
	using NI = System.Net.NetworkInformation;

	class HostOnlyNetworkMaker
	{
		static bool IsDHCPServerSuitable (DHCPServer s)
		{
			bool suitable;

			if (s.IP != XAPSystemIO.XamarinHostIP)
			{
				if (s.IP < s.LowerIP || s.IP > s.UpperIP)
				{
					/* Check whether the network addresses are the same */
					suitable = (s.IP & s.NetworkMask).Equals (XAPSystemIO.XamarinHostIP & s.NetworkMask);
				}
				else
				{
					suitable = false;
				}
			}
			else
			{
				suitable = false;
			}
			return suitable;
		}

		static void ConfigureHostOnlyIF (HostOnlyInterface i)
		{
			try
			{
				/* Set the IPv4 adress and mask for the host-only network. */
				VBoxManage (new string[] { "hostonlyif", "ipconfig", i.Name, "--ip", XAPSystemIO.XamarinHostIP.ToString (), "--netmask", "255.255.255.0" }, null);
			}
			catch (NoSuchAdapterException)
			{
				throw new VirtualBoxException ("VirtualBox's host-only networking system is not working correctly. Try rebooting your machine and restarting Xamarin Android Player.");
			}

			Logger.Log ("Disabling IP Autoconfiguration");

			try
			{
				var adapters = NI.NetworkInterface.GetAllNetworkInterfaces ().ToList ();
				// The .NET adapter is matched by comparing its Description with the VirtualBox
				// interface name.
				var nic = adapters.FirstOrDefault (x => x.Description == i.Name);
				if (nic == null)
				{
					// Thrown to the catch below, which logs it, so the DHCP setup still runs.
					throw new Exception (string.Format ("There are no NICs called {0} in NetworkInterface.GetAllNetworkInterfaces.", i.Name));
				}

				Logger.Log ("Attempting to disable IP autoconfiguration on adapter {0}, known in the registry as {1}", i.Name, nic.Id);
				var result = CLI.RunElevated (AppInfo.SetNetworkRegistryValuesBinary, new string[] { nic.Id }, int.MaxValue);
				if (result != 0)
				{
					// This exception is caught just below, so the netsh step is skipped and the
					// failure is only logged.
					throw new Exception (string.Format ("Failed to set registry values for host-only network: Code {0}", result));
				}
				CLI.RunElevated ("netsh", new string[] { "interface", "ip", "set", "address", nic.Name, "static", XAPSystemIO.XamarinHostIP.ToString (), "mask", "255.255.255.0" }, int.MaxValue);
			}
			catch (Exception e)
			{
				// Failures are logged and not rethrown, so DHCP configuration still runs.
				Logger.Log ("Disabling IP autoconf failed: " + e.ToString ());
			}


			/* Configure the server */
			List<DHCPServer> namedServers = GetDHCPs ().Where (x => x.NetworkName != null).ToList ();
			// Only servers on this interface's VirtualBox network are kept. When that network name
			// is null, servers whose name contains the adapter name are kept instead.
			List<DHCPServer> sameNetwork = namedServers.Where (x => x.NetworkName.Equals (i.VBoxNetworkName) || i.VBoxNetworkName == null && x.NetworkName.Contains (i.Name)).ToList ();
			Logger.Log ("DHCPs on '{0}' - '{1}'", i.VBoxNetworkName, i.Name);
			List<DHCPServer> unsuitableServers = sameNetwork.Where (x => !IsDHCPServerSuitable (x)).ToList ();

			/* Remove unsuitable DHCP servers*/
			unsuitableServers.ForEach (x => VBoxManage (new string[] { "dhcpserver", "remove", "--netname", x.NetworkName }, null));

			/* Search a suitable DHCP server */
			DHCPServer suitableServer = sameNetwork.FirstOrDefault (x => IsDHCPServerSuitable (x));
			// Enabling is addressed by interface name (--ifname), not by the found server's
			// network name.
			if (suitableServer != null)
			{
				/* Enable Disabled DHCP server */
				VBoxManage (new string[] { "dhcpserver", "modify", "--ifname", i.Name, "--enable" }, null);
			}
			else
			{
				/* Create the DHCP server */
				Logger.Log ("No suitable DHCP server exists, creating a new one.");
				AddDHCPServer (i.Name, IPAddress.Parse ("10.71.34.2"), IPAddress.Parse ("255.255.255.0"), IPAddress.Parse ("10.71.34.101"), IPAddress.Parse ("10.71.34.199"));
			}
		}
	
		public static void SetupHostOnlyNetworking ()
		{
			// Look for an existing matching host-only interface.
			HostOnlyInterface hostOnlyInterface = XAPSystemIO.FindXamarinInterface ();

			// If it exists, but is not using the IP address we want, we have a problem to resolve.
			if (hostOnlyInterface != null && !hostOnlyInterface.IPAddress.Equals (XAPSystemIO.XamarinHostIP))
			{	
				Logger.Log ("There is an existing interface using the subnet we want to use, but on a different address.");
				throw new Exception("Subnet in use.");
			}

			// Remember existing interfaces so we can search them later if necessary due to VBox bugs.
			var interfacesBefore = VBoxIO.GetHostOnlyIFs ();

			// Create a host-only interface
			int retries;
			// Runs only when no adapter was found, for at most three attempts.
			for (retries = 0; hostOnlyInterface == null && retries < 3; retries ++)
			{
				try
				{
					hostOnlyInterface = VBoxIO.CreateHostOnlyIF ();
					Logger.Log ("New interface {0} has been set up as the host-only adapter.", hostOnlyInterface.Name);
				}
				catch (HostOnlyIFCreationException)
				{
					// VirtualBox may have created the adapter despite the error. So it is
					// restarted, and the interface list is diffed by name against the earlier
					// snapshot.
					VBoxIO.RestartVBox ();
					System.Threading.Thread.Sleep (1000);
					WinUtils.CheckVBox ();

					var interfacesAfter = VBoxIO.GetHostOnlyIFs ();
					var candidates = interfacesAfter.Where (t => !interfacesBefore.Any (y => t.Name == y.Name));
					// Need exactly one new device.
					hostOnlyInterface = (candidates.Count () == 1) ? candidates.FirstOrDefault () : null;
				}
			}

			// Reached after three failed attempts, or when each retry left zero or several new
			// adapters.
			if (hostOnlyInterface == null)
			{
				Logger.Log ("Could not create adapter");
				throw new Exception("No suitable adapter.");
			}

			ConfigureHostOnlyIF (hostOnlyInterface);
			Logger.Log ("Interface {0} is suitable for Android devices.", hostOnlyInterface.Name);
		}
	}
}
