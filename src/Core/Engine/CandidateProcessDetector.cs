using System.Runtime.InteropServices;
using System.Text;

namespace BrinoRio.Core.Engine;

/// <summary>
/// Facts about the process that may be a game, taken from the window that has the focus.
/// </summary>
public static class CandidateProcessDetector
{
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

    /// <summary>
    /// Empty when no window has the focus or it has no title.
    /// </summary>
    public static string GetForegroundWindowTitle()
    {
        IntPtr hWnd = GetForegroundWindow();
        if (hWnd == IntPtr.Zero) return "";
        var title = new StringBuilder(512);
        GetWindowText(hWnd, title, title.Capacity);
        return title.ToString();
    }
}
