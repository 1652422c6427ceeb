using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace IL.Common
{
    public static class NetHelper
    {
        /// <summary>This host's first IPv4 address, or "" when it has none.</summary>
        public static string GetIP()
        {
            IPAddress address = Dns.GetHostAddresses(Dns.GetHostName()).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            return address == null ? string.Empty : address.ToString();
        }

        /// <summary>The MAC address of the first working network card that is not loopback, or "".</summary>
        public static string GetMacAddress()
        {
            NetworkInterface card = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback);
            return card == null ? string.Empty : string.Join("-", card.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
        }
    }
}
