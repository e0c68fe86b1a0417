using System;
using System.Collections.Generic;
using System.Linq;

namespace BrinoRio.Services
{
    public static class DevicePriorityHelper
    {
        /// <summary>
        /// Brings a hotkey typed or captured in the panel to the one form the overlay hotkey is
        /// stored and registered in: modifiers first, in the order Ctrl, Shift, Alt, Win (browser
        /// names such as "Control" and "Meta" included), then the key in capitals, joined by "+".
        /// For example " control + shift + f10" becomes "Ctrl+Shift+F10". Blank gives the default
        /// "F10".
        /// </summary>
        public static string NormalizeOverlayHotkey(string? hotkey)
        {
            if (string.IsNullOrWhiteSpace(hotkey)) return "F10";

            var modifiers = new List<string>();
            string key = "";
            foreach (string part in hotkey.Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                switch (part.Trim().ToUpperInvariant())
                {
                    case "CTRL":
                    case "CONTROL": modifiers.Add("Ctrl"); break;
                    case "SHIFT": modifiers.Add("Shift"); break;
                    case "ALT": modifiers.Add("Alt"); break;
                    case "WIN":
                    case "WINDOWS":
                    case "META": modifiers.Add("Win"); break;
                    default: key = part.Trim().ToUpperInvariant(); break;
                }
            }

            var order = new[] { "Ctrl", "Shift", "Alt", "Win" };
            return string.Join("+", order.Where(modifiers.Contains).Append(key).Where(p => p.Length > 0));
        }
    }
}
