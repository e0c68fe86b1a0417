using System;
using System.Linq;
using System.Management;

namespace BrinoRio.Native
{
    public static class SystemSlotScanner
    {
        /// <summary>
        /// The vendor of the GPU that drives the machine's graphics: among the video controllers
        /// Windows lists, a discrete vendor wins over an integrated one (NVIDIA, then AMD, then
        /// Intel). "Desconhecida" when none of them is found or WMI cannot be read.
        /// </summary>
        public static string GetDominantGpuVendor()
        {
            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
                var names = searcher.Get().Cast<ManagementObject>()
                    .Select(gpu => gpu["Name"]?.ToString() ?? "")
                    .ToList();

                if (names.Any(n => n.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))) return "NVIDIA";
                if (names.Any(n => n.Contains("AMD", StringComparison.OrdinalIgnoreCase) || n.Contains("Radeon", StringComparison.OrdinalIgnoreCase))) return "AMD";
                if (names.Any(n => n.Contains("Intel", StringComparison.OrdinalIgnoreCase))) return "Intel";
            }
            catch { }
            return "Desconhecida";
        }
    }
}
