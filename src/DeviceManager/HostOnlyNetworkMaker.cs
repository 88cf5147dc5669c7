/*
 * Makes sure a VirtualBox host-only interface exists with the expected host address and a DHCP
 * server for that subnet. SetupHostOnlyNetworking reuses the interface found by XAPSystemIO or
 * creates one, restarting VirtualBox after a failed attempt, and then calls ConfigureHostOnlyIF.
 * That method sets the interface address through VBoxManage and keeps a static address on the
 * matching Windows NIC through elevated commands. It then removes the DHCP servers on that network
 * that fail IsDHCPServerSuitable, and enables a remaining suitable one or adds a new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace Xamarin.AndroidPlayer
{
    class HostOnlyNetworkMaker
    {



        static bool IsDHCPServerSuitable(VBoxIO.DHCPServer s)
        {
            if (s.IP != XAPSystemIO.XamarinHostIP && (s.IP < s.LowerIP || s.IP > s.UpperIP))
            {

                return (s.IP & s.NetworkMask).Equals(XAPSystemIO.XamarinHostIP & s.NetworkMask);
            }
            return false;
        }

        static void ConfigureHostOnlyIF(VBoxIO.HostOnlyInterface i)
        {

            try
            {
                // The /24 mask here matches the netsh call and the DHCP server created below.
                VBoxIO.VBoxManage(new string[] { "hostonlyif", "ipconfig", i.Name, "--ip", XAPSystemIO.XamarinHostIP.ToString(), "--netmask", "255.255.255.0" }, null);
            }
            catch (NoSuchAdapterException)
            {
                throw new VirtualBoxException("VirtualBox's host-only networking system is not working correctly. Try rebooting your machine and restarting Xamarin Android Player.");
            }

            Logger.Log("Disabling IP Autoconfiguration");
            try
            {
                // Windows NICs are matched by Description, which must equal the VirtualBox
                // interface name exactly.
                NetworkInterface nic = NetworkInterface.GetAllNetworkInterfaces().ToList().FirstOrDefault(x => x.Description == i.Name);
                if (nic == null)
                {
                    // Thrown to the catch below, which logs it, so the DHCP server step still runs.
                    throw new Exception(String.Format("There are no NICs called {0} in NetworkInterface.GetAllNetworkInterfaces.", i.Name));
                }
                Logger.Log("Attempting to disable IP autoconfiguration on adapter {0}, known in the registry as {1}", i.Name, nic.Id);
                int code = CLI.RunElevated(AppInfo.SetNetworkRegistryValuesBinary, new string[] { nic.Id }, int.MaxValue);
                // A non-zero code goes to the catch below, so it is only logged and setup
                // continues; the netsh exit code is not checked.
                if (code != 0) throw new Exception(String.Format("Failed to set registry values for host-only network: Code {0}", code));
                CLI.RunElevated("netsh", new string[] { "interface", "ip", "set", "address", nic.Name, "static", XAPSystemIO.XamarinHostIP.ToString(), "mask", "255.255.255.0" }, int.MaxValue);
            }
            catch (Exception e)
            {
                Logger.Log("Disabling IP autoconf failed: " + e);
            }



            // Servers without a network name are dropped first, so the Equals and Contains calls
            // below never see null.
            List<VBoxIO.DHCPServer> namedServers = VBoxIO.GetDHCPs().Where(x => x.NetworkName != null).ToList();
            // Matches by VirtualBox network name or, when the interface has none, by any server
            // whose network name contains the interface name.
            List<VBoxIO.DHCPServer> sameNetwork = namedServers.Where(x => x.NetworkName.Equals(i.VBoxNetworkName) || (i.VBoxNetworkName == null && x.NetworkName.Contains(i.Name))).ToList();
            Logger.Log("DHCPs on '{0}' - '{1}'", i.VBoxNetworkName, i.Name);
            List<VBoxIO.DHCPServer> unsuitableServers = sameNetwork.Where(x => !IsDHCPServerSuitable(x)).ToList();

            // Unsuitable servers are removed before one is chosen; the search below picks only
            // suitable ones, so it never returns a removed server.
            unsuitableServers.ForEach(x => VBoxIO.VBoxManage(new string[] { "dhcpserver", "remove", "--netname", x.NetworkName }, null));
            VBoxIO.DHCPServer suitableServer = sameNetwork.FirstOrDefault(x => IsDHCPServerSuitable(x));
            if (suitableServer != null)
            {
                // Enables the server by interface name rather than by the chosen server's network
                // name.
                VBoxIO.VBoxManage(new string[] { "dhcpserver", "modify", "--ifname", i.Name, "--enable" }, null);

                return;
            }
            Logger.Log("No suitable DHCP server exists, creating a new one.");
            // These fixed addresses fit the /24 mask set on the interface above.
            VBoxIO.AddDHCPServer(i.Name, VBoxIO.IPAddress.Parse("10.71.34.2"), VBoxIO.IPAddress.Parse("255.255.255.0"), VBoxIO.IPAddress.Parse("10.71.34.101"), VBoxIO.IPAddress.Parse("10.71.34.199"));
        }

        public static void SetupHostOnlyNetworking()
        {
            VBoxIO.HostOnlyInterface hostOnlyIF = XAPSystemIO.FindXamarinInterface();
            // An interface found with a different address is not changed; setup stops instead.
            if (hostOnlyIF != null && !hostOnlyIF.IPAddress.Equals(XAPSystemIO.XamarinHostIP))
            {
                Logger.Log("There is an existing interface using the subnet we want to use, but on a different address.");
                throw new Exception("Subnet in use.");
            }
            // The list is taken once, before any attempt, so interfaces added by earlier failed
            // tries also count as new in later ones.
            List<VBoxIO.HostOnlyInterface> interfaces = VBoxIO.GetHostOnlyIFs();

            // At most three creation attempts, and none when an interface already exists.
            for (int tries = 0; hostOnlyIF == null && tries < 3; tries++)
            {
                try
                {
                    hostOnlyIF = VBoxIO.CreateHostOnlyIF();
                    Logger.Log("New interface {0} has been set up as the host-only adapter.", hostOnlyIF.Name);
                }
                catch (HostOnlyIFCreationException)//Wild hack. This is because there is some retardedness when making a new interface on the first install of VBox, that requires a restart of vbox to fix. Yuck!
                {
                    VBoxIO.RestartVBox();
                    // The one-second pause gives the restarted VirtualBox time before
                    // WinUtils.CheckVBox and the interface listing run.
                    Thread.Sleep(1000);
                    WinUtils.CheckVBox();
                    List<VBoxIO.HostOnlyInterface> interfacesAfter = VBoxIO.GetHostOnlyIFs();
                    var newInterfaces = interfacesAfter.Where(t => !interfaces.Any(y => t.Name == y.Name));

                    // Accepted only when exactly one new interface appeared; none or several leave
                    // hostOnlyIF null, so the loop tries again.
                    hostOnlyIF = (newInterfaces.Count() == 1) ? newInterfaces.FirstOrDefault() : null;

                }
            }


            if (hostOnlyIF == null)
            {
                Logger.Log("Could not create adapter");
                throw new Exception("No suitable adapter.");
            }
            ConfigureHostOnlyIF(hostOnlyIF);
            Logger.Log("Interface {0} is suitable for Android devices.", hostOnlyIF.Name);

        }
    }
}
