using System.Management;
using LibreHardwareMonitor.Hardware;

namespace BrinoRio.Services
{
    public class ScreenItemInfo
    {
        public string id { get; set; } = "primary";
        public string name { get; set; } = "";
        public string label { get; set; } = "";
        /// <summary>
        /// The w/width and h/height pairs are separate properties. Setting one does not change the
        /// other.
        /// </summary>
        public int x { get; set; }
        public int y { get; set; }
        public int w { get; set; }
        public int width { get; set; }
        public int h { get; set; }
        public int height { get; set; }
        public bool isPrimary { get; set; }
        public int index { get; set; }
        /// <summary>
        /// True when the wallpaper covers this screen under the current multi-monitor mode, so a
        /// sensor panel can show there.
        /// </summary>
        public bool IsSensorSupported { get; set; }
    }
}
