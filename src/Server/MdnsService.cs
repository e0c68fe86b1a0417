/*
 * Advertises the server over multicast DNS as a _dranedex._tcp service on port 8000 while the host
 * runs. ExecuteAsync builds a filtered multicast service, starts it, advertises the profile, and
 * registers a cancellation callback that unadvertises and stops it. Dispose runs the same
 * teardown. Setup errors are appended to a log file under local application data instead of being
 * thrown, so the host keeps running without discovery.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Makaretu.Dns;
using Microsoft.Extensions.Hosting;

namespace BrinoRio.Server
{
    public class MdnsService : BackgroundService
    {
        /// <summary>
        /// These three fields are set only in ExecuteAsync and stay null if setup throws first,
        /// which is why each teardown checks them before use.
        /// </summary>
        private MulticastService _mdns;
        private ServiceDiscovery _discovery;
        private ServiceProfile _profile;

        public MdnsService()
        {
        }

        protected override Task ExecuteAsync(CancellationToken stoppingToken)
        {
            try
            {
                // Filter network interfaces to prevent mDNS socket conflicts on virtual or tunnel adapters (ZeroTier, VirtualBox, WSL, Hyper-V)
                Func<System.Collections.Generic.IEnumerable<NetworkInterface>, System.Collections.Generic.IEnumerable<NetworkInterface>> netFilter = nics =>
                {
                    try {
                        // Keeps only interfaces that are up, support multicast, are not loopback
                        // or tunnel, and whose description names none of the listed virtual or VPN
                        // adapters, matched case-insensitively.
                        return System.Linq.Enumerable.Where(nics, ni =>
                            ni.OperationalStatus == OperationalStatus.Up &&
                            ni.SupportsMulticast &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                            ni.NetworkInterfaceType != NetworkInterfaceType.Tunnel &&
                            !ni.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) &&
                            !ni.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) &&
                            !ni.Description.Contains("WSL", StringComparison.OrdinalIgnoreCase) &&
                            !ni.Description.Contains("VMware", StringComparison.OrdinalIgnoreCase) &&
                            !ni.Description.Contains("ZeroTier", StringComparison.OrdinalIgnoreCase) &&
                            !ni.Description.Contains("Tailscale", StringComparison.OrdinalIgnoreCase)
                        );
                    } catch {
                        // Fallback: allow interfaces that are up with multicast support if string filtering fails
                        return System.Linq.Enumerable.Where(nics, ni =>
                            ni.OperationalStatus == OperationalStatus.Up &&
                            ni.SupportsMulticast
                        );
                    }
                };

                // IPv6 is disabled, so only IPv4 multicast is used.
                _mdns = new MulticastService(netFilter)
                {
                    UseIpv6 = false
                };

                _discovery = new ServiceDiscovery(_mdns);

                // The service is started before the profile exists; if Start throws, control jumps
                // to the catch and _profile stays null, so neither teardown tries to unadvertise.
                _mdns.Start();

                _profile = new ServiceProfile(
                    "DraneDex Server",
                    "_dranedex._tcp",
                    8000
                );

                _discovery.Advertise(_profile);

                // Runs when the host signals shutdown; each step has its own empty catch so a
                // failed Unadvertise still lets Stop and Dispose run.
                stoppingToken.Register(() =>
                {
                    try {
                        if (_profile != null && _discovery != null)
                        {
                            _discovery.Unadvertise(_profile);
                        }
                    } catch { }
                    
                    try {
                        _mdns?.Stop();
                        _mdns?.Dispose();
                    } catch { }
                });
            }
            catch (Exception ex)
            {
                // mDNS/Multicast discovery is non-critical. If port 5353 is unavailable,
                // simply log a warning and continue so the main HTTP API stays alive.
                try {
                    var logPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDexDebug.log");
                    System.IO.File.AppendAllText(logPath, $"[{DateTime.Now}] [mDNS Warning] Multicast discovery could not be initialized (port 5353/socket blocked): {ex.Message}\n");
                } catch { }
            }

            // Returns immediately after setup; the multicast service keeps running until
            // cancellation or Dispose.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Repeats the cancellation teardown so cleanup also happens when the token never fired;
        /// all errors are swallowed before base.Dispose runs.
        /// </summary>
        public override void Dispose()
        {
            try {
                if (_profile != null && _discovery != null)
                {
                    _discovery.Unadvertise(_profile);
                }
            } catch { }
            
            try {
                _mdns?.Stop();
                _mdns?.Dispose();
            } catch { }
            
            base.Dispose();
        }
    }
}
