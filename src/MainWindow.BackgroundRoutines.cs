using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;

namespace BrinoRio
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs until the token is cancelled, refreshing the cached PawnIO, reboot and USB flags
        /// every 15 seconds. If a pass throws partway through, flags it had not yet written keep
        /// their previous values.
        /// </summary>
        private async Task BackgroundHardwareScannerAsync(System.Threading.CancellationToken token)
        {
            // Slow polling loop running off the UI thread; results are cached for the UI.
            while (!token.IsCancellationRequested)
            {
                try
                {
                    _cachedPawnIoInstalled = BrinoRio.Core.Bootstrap.PawnIoInstaller.IsPawnIoInstalled();

                    // cpuTemp stays 0 when the app, service provider or GuiStateService is
                    // missing, so the reboot check below treats the driver as not yet working.
                    float cpuTemp = 0;
                    try
                    {
                        var app = (App)System.Windows.Application.Current;
                        var stateSvc = app?.ServiceProvider?.GetService<GuiStateService>();
                        if (stateSvc != null) { cpuTemp = stateSvc.CpuTemp; }
                    }
                    catch { /* CPU temp sensor is optional; failing to read it just defaults cpuTemp to 0 */ }

                    // If a reboot is still registered for PawnIO, silence the reboot warning
                    // the moment the driver demonstrates it works (CPU temp > 0).
                    _cachedRebootRequired = BrinoRio.Core.Bootstrap.PawnIoInstaller.IsRebootRequired(cpuTemp > 0);

                    // USB Tool Scan
                    bool detected = false;
                    try
                    {
                        // An interface counts as the tethered device only when it is Up and either
                        // its description contains NDIS or USB in any case, or it holds an address
                        // with one of the two prefixes.
                        var interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                        detected = interfaces.Any(ni => ni.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                            (ni.Description.Contains("NDIS", StringComparison.OrdinalIgnoreCase) ||
                             ni.Description.Contains("USB", StringComparison.OrdinalIgnoreCase) ||
                             ni.GetIPProperties().UnicastAddresses.Any(u => u.Address.ToString().StartsWith("192.168.42.") || u.Address.ToString().StartsWith("192.168.137."))));
                    }
                    catch { /* Network interface query failing simply means no USB tool is detected */ }
                    _cachedUsbDetected = detected;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception) { } // Ignore errors during background scan

                // Cancellation during the wait ends the loop instead of escaping the method.
                try
                {
                    // ConfigureAwait(false) keeps later passes off the UI thread.
                    await Task.Delay(15000, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) { break; }
            }
        }

        /// <summary>
        /// Reconciles config.AutoStart with the admin scheduled task and the packaged StartupTask.
        /// Nothing is changed when config is null.
        /// </summary>
        private async Task BackgroundStartupMigrationAsync()
        {
             if (config == null) return;

             // A pending sync request is cleared here. SetAutoStart runs when either that request
             // is pending or AutoStart is already on.
             if (_pendingAutoStartSync || config.AutoStart)
             {
                 _pendingAutoStartSync = false;
                 SetAutoStart(true, false);
             }

             // Check if an Admin Task exists (Task Scheduler is authoritative for elevated startup)
             bool isAdminTaskActive = false;
             try
             {
                 using (var ts = new Microsoft.Win32.TaskScheduler.TaskService())
                 {
                     var adminTask = ts.GetTask("BrinoRio_AutoStart_Admin");
                     // Only a task that exists and is enabled counts. A disabled admin task leaves
                     // isAdminTaskActive false.
                     if (adminTask != null && adminTask.Enabled) isAdminTaskActive = true;
                 }
             }
             catch { /* Task Scheduler may be unavailable in restricted environments; defaults to not-active */ }

             try
             {
                 var startupTask = await Windows.ApplicationModel.StartupTask.GetAsync("DraneDexAutoStart");
                 var taskState = startupTask.State;

                 // If AutoStart is on but Task is off, request enable
                 if (config.AutoStart && taskState == Windows.ApplicationModel.StartupTaskState.Disabled)
                 {
                     taskState = await startupTask.RequestEnableAsync();
                 }

                 // Any enabled state or an active admin task forces AutoStart on, and the config
                 // is saved only if that is a change. Plain Disabled never turns it off. Only a
                 // user or policy disable, with no admin task, does.
                 if (taskState == Windows.ApplicationModel.StartupTaskState.Enabled ||
                     taskState == Windows.ApplicationModel.StartupTaskState.EnabledByPolicy ||
                     isAdminTaskActive)
                 {
                     // UWP StartupTask says enabled OR Admin Task is active → sync config to true
                     if (config.AutoStart == false)
                     {
                         config.AutoStart = true;
                         config.AutoStartMigratedV2 = true;
                         SaveConfig();
                     }
                 }
                 else if ((taskState == Windows.ApplicationModel.StartupTaskState.DisabledByUser || 
                           taskState == Windows.ApplicationModel.StartupTaskState.DisabledByPolicy) && 
                          !isAdminTaskActive && config.AutoStart == true)
                 {
                     // UWP StartupTask was explicitly disabled by user AND no Admin Task → reflect the mismatch
                     config.AutoStart = false;
                     SaveConfig();
                 }
             }
             catch { /* StartupTask unavailable; the current state is kept */ }
             
             // Pushes the reconciled state to the web UI through the dispatcher. A failure there
             // is swallowed so the migration itself still counts as done.
             await Dispatcher.InvokeAsync(() => {
                 try { SendStateToWeb(); } catch { /* UI not ready */ }
             });
        }

        /// <summary>
        /// Every exception is caught inside because async void callers cannot observe failures.
        /// Disabling never touches config.
        /// </summary>
        private async void BackgroundAutoStartToggleAsync(bool enable, bool userInitiated)
        {
            try
            {
                var startupTask = await Windows.ApplicationModel.StartupTask.GetAsync("DraneDexAutoStart");
                if (enable)
                {
                    // A refused enable turns config off only when the user asked for it and the
                    // process is not running as administrator. Otherwise config is left alone and
                    // no settings page opens.
                    var state = await startupTask.RequestEnableAsync();

                    // If UWP is blocked and this was user-initiated, point the user to the startup apps settings
                    if ((state == Windows.ApplicationModel.StartupTaskState.DisabledByUser ||
                         state == Windows.ApplicationModel.StartupTaskState.DisabledByPolicy) &&
                         userInitiated && !new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator))
                    {
                        // UWP is blocked → sync config to false so UI doesn't lie
                        if (config != null)
                        {
                            config.AutoStart = false;
                            SaveConfig();

                            // Open the Windows startup apps settings page
                            try
                            {
                                // UseShellExecute is required for the ms-settings URI to be handed
                                // to the shell.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("ms-settings:startupapps") { UseShellExecute = true });
                            }
                            catch { }
                        }
                    }
                }
                else
                {
                    startupTask.Disable();
                }

                await Dispatcher.InvokeAsync(() => {
                    try { SendStateToWeb(); } catch { /* UI not ready */ }
                });
            }
            catch { /* UWP StartupTask not available on this Windows SKU */ }
        }
    }
}
