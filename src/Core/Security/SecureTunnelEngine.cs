using System;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.Extensions.Configuration;

namespace BrinoRio.Core.Security
{
    /// <summary>
    /// The phone's USB link. Its settings (mTLSPath, webTokenSecret) are not needed to tell
    /// whether the link is up.
    /// </summary>
    public class SecureTunnelEngine
    {
        public SecureTunnelEngine(IConfiguration configuration)
        {
        }

        /// <summary>
        /// True when a network adapter that is up is a USB one: an NDIS/USB device (Android USB
        /// tethering) or one holding an address on the USB subnets the WebSocket server also
        /// counts as USB, 192.168.42.x (Android tethering) and 192.168.137.x (Windows ICS).
        /// </summary>
        public bool IsUsbConnected()
        {
            return NetworkInterface.GetAllNetworkInterfaces().Any(ni =>
                ni.OperationalStatus == OperationalStatus.Up &&
                (ni.Description.Contains("NDIS", StringComparison.OrdinalIgnoreCase) ||
                 ni.Description.Contains("USB", StringComparison.OrdinalIgnoreCase) ||
                 ni.GetIPProperties().UnicastAddresses.Any(u =>
                     u.Address.ToString().StartsWith("192.168.42.") || u.Address.ToString().StartsWith("192.168.137."))));
        }
    }
}
