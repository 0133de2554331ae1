// Stand-in for the Crestron SDK (Crestron.SimplSharp): the control system's Ethernet adapters.
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
  public static class CrestronEthernetHelper
  {
    public enum ETHERNET_PARAMETER_TO_GET
    {
      GET_MAC_ADDRESS,
    }

    public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter) //* XX:XX:XX:XX:XX:XX of this machine's first adapter with a hardware address, else empty
    {
      // Ignores adapter; Crestron reads the adapter given.
      byte[] b = NetworkInterface.GetAllNetworkInterfaces().Select(n => n.GetPhysicalAddress().GetAddressBytes()).FirstOrDefault(a => a.Length == 6 && a.Any(x => x != 0));
      return b == null ? string.Empty : string.Join(":", b.Select(x => x.ToString("X2")));
    }
  }
}
