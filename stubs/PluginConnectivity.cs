// Stand-in for the Plugin.Connectivity plugin, which is not served here: the device is connected
// when a network interface of this machine is up and the device is not in airplane mode.
using System.Linq;
using System.Net.NetworkInformation;

namespace Plugin.Connectivity
{
    public class CrossConnectivity
    {
        public static CrossConnectivity Current { get; } = new CrossConnectivity();

        /// <summary>The device's airplane mode, which its user turns on and off.</summary>
        public bool AirplaneMode { get; set; }

        public bool IsConnected => !AirplaneMode && NetworkInterface.GetAllNetworkInterfaces().Any(n => n.OperationalStatus == OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback);
    }
}
