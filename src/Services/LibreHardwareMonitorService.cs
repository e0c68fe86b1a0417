using System;
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace BrinoRio.Services
{
    /// <summary>
    /// Tells, per GPU vendor, whether LibreHardwareMonitor reads that vendor's GPU through its
    /// driver runtime (NVAPI, ADL, Intel's): a GPU of that vendor is listed and one of its
    /// temperature or load sensors gives a value. Asked again on every read.
    /// </summary>
    public class LibreHardwareMonitorService
    {
        private readonly object _lock = new object();
        private readonly Computer _computer = new Computer { IsGpuEnabled = true };

        public LibreHardwareMonitorService()
        {
            try
            {
                _computer.Open();
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[LibreHardwareMonitorService] Error opening GPUs: {ex.Message}");
            }
        }

        public bool IsNvidiaRuntimeFunctional => IsFunctional(HardwareType.GpuNvidia);
        public bool IsAmdRuntimeFunctional => IsFunctional(HardwareType.GpuAmd);
        public bool IsIntelRuntimeFunctional => IsFunctional(HardwareType.GpuIntel);
        public bool HasAnyFunctionalRuntime => IsNvidiaRuntimeFunctional || IsAmdRuntimeFunctional || IsIntelRuntimeFunctional;

        private bool IsFunctional(HardwareType vendor)
        {
            lock (_lock)
            {
                try
                {
                    return _computer.Hardware.Where(h => h.HardwareType == vendor).Any(h =>
                    {
                        h.Update();
                        return h.Sensors.Any(s => (s.SensorType == SensorType.Temperature || s.SensorType == SensorType.Load) && s.Value > 0);
                    });
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
