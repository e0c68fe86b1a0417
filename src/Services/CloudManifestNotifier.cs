/*
 * Shows an announcement to the user in two independent ways: first as a balloon from the main
 * window's tray icon, run on the UI thread, then as a Windows toast built from an XML payload.
 * Each attempt has its own try block that swallows any exception, so a failed tray notice does not
 * stop the toast. Clicking the toast reports an analytics event and signals a named wait handle in
 * the current session for whatever waits on that name. The announcement Id is used as the toast's
 * tag and in its launch argument.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using Microsoft.Win32;
using Microsoft.Toolkit.Uwp.Notifications;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using System.Security.Cryptography;
using System.Windows;
using BrinoRio.Core.Analytics;

namespace BrinoRio.Services
{
    public class CloudManifestNotifier
    {
        public void ShowToast(Announcement announcement)
        {
            // A missing title falls back to a fixed label, and a missing message becomes an empty
            // string.
            string title = announcement.Title ?? "DraneDex Server";
            string message = announcement.Message ?? "";

            // Notificação nativa via Tray Icon do app (garante aparição no painel de ações do Windows 11)
            try
            {
                if (Application.Current != null && Application.Current.Dispatcher != null)
                {
                    // Invoke runs synchronously on the UI thread, which owns the main window and
                    // its tray icon. If the main window is not a MainWindow or has no tray icon,
                    // nothing is shown.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        var win = Application.Current.MainWindow as MainWindow;
                        if (win?.TrayIcon != null)
                        {
                            win.TrayIcon.ShowNotification(title, message, H.NotifyIcon.Core.NotificationIcon.None);
                        }
                    });
                }
            }
            catch (Exception) { }

            try
            {
                // Title and message are XML-escaped before going into the text elements. The
                // "&amp;" in the launch attribute is the escaped form of "&".
                string xmlPayload = $@"
<toast launch=""action=openApp&amp;annId={announcement.Id}"">
  <visual>
    <binding template=""ToastGeneric"">
      <text>{System.Security.SecurityElement.Escape(title)}</text>
      <text>{System.Security.SecurityElement.Escape(message)}</text>
    </binding>
  </visual>
</toast>";
                var xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(xmlPayload);
                var toast = new ToastNotification(xmlDocument);
                // Tag and Group together identify this toast in the notification centre, so a
                // later toast with the same Id in the same group replaces it.
                toast.Tag = announcement.Id;
                toast.Group = "DraneDex";
                toast.Activated += (sender, args) =>
                {
                    GlobalAnalytics.SendEventAsync("toast_clicked", new { id = announcement.Id });
                    try
                    {
                        // Opening a fixed name under the Local\ prefix attaches to the same event
                        // from any process in this session, or creates it if it does not exist.
                        // With AutoReset, each Set releases one waiter.
                        using (var eventHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\BrinoRioShowEvent"))
                        {
                            eventHandle.Set();
                        }
                    }
                    catch { }
                };
                // If creating the notifier or showing the toast throws, the "toast_shown" event
                // below is not sent.
                ToastNotificationManager.CreateToastNotifier("DraneDex").Show(toast);
                GlobalAnalytics.SendEventAsync("toast_shown", new { id = announcement.Id });
            }
            catch (Exception) { }
        }
    }
}
