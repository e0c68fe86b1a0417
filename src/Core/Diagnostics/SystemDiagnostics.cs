using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading.Tasks;

namespace BrinoRio.Core.Diagnostics
{
    /// <summary>
    /// Live checks of what phones need to reach this PC: elevation, the inbound firewall rule for
    /// the server's port 8000, the port itself, and PresentMon beside the program.
    /// </summary>
    public class SystemDiagnostics
    {
        private const int ServerPort = 8000;
        private const string FirewallRuleName = "DraneDex Server";
        private static readonly string AddRuleArguments = $"advfirewall firewall add rule name=\"{FirewallRuleName}\" dir=in action=allow protocol=TCP localport={ServerPort} profile=any";

        private bool _firewallOk;
        private DateTime _firewallCheckedUtc = DateTime.MinValue;

        public bool IsAdmin => new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);

        /// <summary>
        /// Whether the rule exists. Callers poll this every second or two, so netsh is asked at
        /// most every 30 seconds, and at once after a fix.
        /// </summary>
        public bool FirewallOk
        {
            get
            {
                if ((DateTime.UtcNow - _firewallCheckedUtc).TotalSeconds >= 30)
                {
                    _firewallOk = RunNetsh($"advfirewall firewall show rule name=\"{FirewallRuleName}\"", elevate: false) == 0;
                    _firewallCheckedUtc = DateTime.UtcNow;
                }
                return _firewallOk;
            }
        }

        /// <summary>
        /// True while something, normally this program's server, listens on port 8000.
        /// </summary>
        public bool PortAvailable => IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(e => e.Port == ServerPort);

        public bool PresentMonExists => File.Exists(Path.Combine(AppContext.BaseDirectory, "PresentMon.exe"));

        /// <summary>
        /// Adds the rule without any prompt, so only when the program already runs elevated.
        /// </summary>
        public void FixFirewallSilently()
        {
            if (!IsAdmin || FirewallOk) return;
            RunNetsh(AddRuleArguments, elevate: false);
            _firewallCheckedUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Adds the rule, through the Windows elevation prompt when not elevated. Returns whether
        /// the rule exists afterwards; a declined prompt gives false.
        /// </summary>
        public async Task<bool> FixFirewallAsync()
        {
            bool elevate = !IsAdmin;
            await Task.Run(() => RunNetsh(AddRuleArguments, elevate));
            _firewallCheckedUtc = DateTime.MinValue;
            return FirewallOk;
        }

        /// <summary>
        /// Returns netsh's exit code, or -1 when it could not run or took over 15 seconds.
        /// </summary>
        private static int RunNetsh(string arguments, bool elevate)
        {
            try
            {
                var startInfo = new ProcessStartInfo("netsh", arguments)
                {
                    UseShellExecute = elevate,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                if (elevate) startInfo.Verb = "runas";
                using var process = Process.Start(startInfo);
                if (process == null || !process.WaitForExit(15000)) return -1;
                return process.ExitCode;
            }
            catch
            {
                return -1;
            }
        }
    }
}
