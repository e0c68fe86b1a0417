/*
 * Starts the process: it opens a fresh debug log in LocalApplicationData, installs crash handlers,
 * may hand startup to an elevated copy through ElevationBootstrapper, then allows one running
 * instance through the named mutex Global\BrinoRioSingleInstance. A launch that cannot own the
 * mutex either signals the running instance, through the named event Local\BrinoRioShowEvent, to
 * show its window, or exits quietly when the launch looks like a boot or background start. The
 * owning instance may first run gaming-mode setup, then runs AppBootstrapper, releases the mutex
 * and exits with code 0. Exceptions that escape are logged, reported and shown in a message box.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows;
using System.Security.Principal;
using BrinoRio.Core.Analytics;
using System.Diagnostics;

namespace BrinoRio;

public class Program
{
    /// <summary>
    /// WPF windows created later on this thread need a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // ==========================================
        // Inicializar handler ANTES de instanciar WPF Application
        try { CrashReporter.Initialize(); } catch { }
        // ==========================================

        // ==========================================
        // INITIAL LOGGING (To catch early startup crashes)
        // ==========================================
        string logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDexDebug.log");
        try
        {
            // WriteAllText truncates the file, so the log only holds lines from the current run;
            // later lines go through SafeLog, which appends.
            File.WriteAllText(logPath, $"[{DateTime.Now}] App started. Args: {string.Join(" ", args)}\n");
        }
        catch { }

        string crashPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDexCrash.txt");
        // Appends to the log but overwrites the crash file, so the crash file keeps only the
        // latest unhandled exception.
        AppDomain.CurrentDomain.UnhandledException += (s, e) =>
        {
            try
            {
                File.AppendAllText(logPath, $"[{DateTime.Now}] UnhandledException: {e.ExceptionObject}\n");
                File.WriteAllText(crashPath, "UnhandledException: " + e.ExceptionObject.ToString());
            }
            catch { }
        };

        // Log administrator status for debugging
        try
        {
            // The result is only written to the log; nothing below branches on it.
            bool isElevated = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
            SafeLog(logPath, $"Running as Admin: {isElevated}");
        }
        catch { }
        // ==========================================

        try
        {
            // Tenta relançar como Admin via Tarefa Agendada se não estiver elevado e o usuário não tiver desativado a configuração
            try
            {
                var argsList = new System.Collections.Generic.List<string>(args ?? Array.Empty<string>());
                // TickCount64 counts milliseconds since system start, so 120000 means the first 2
                // minutes after boot; TryRelaunchViaAdminTask is passed the negation of this flag.
                bool isBootOrMinimized = argsList.Contains("--minimized") || argsList.Contains("-minimized") || System.Environment.TickCount64 < 120000;
                // A --setup-gaming-mode launch never tries the relaunch, so gaming-mode setup runs
                // in this process.
                bool skipElevation = argsList.Contains("--setup-gaming-mode");
                // On true this process returns without ever creating the mutex, leaving the slot
                // to the relaunched copy.
                if (!skipElevation && BrinoRio.Core.Bootstrap.ElevationBootstrapper.TryRelaunchViaAdminTask(!isBootOrMinimized))
                {
                    SafeLog(logPath, "Relaunched via admin scheduled task; exiting non-elevated instance.");
                    return; // Entra no fluxo da Tarefa Agendada com privilégios administrativos imediatamente
                }
            }
            catch (Exception admEx)
            {
                // A failed relaunch check is only logged; startup goes on in the current process.
                SafeLog(logPath, "[Admin relaunch check error]: " + admEx.Message);
            }

            SafeLog(logPath, "Creating Mutex...");
            Mutex? mutex;
            // An elevated instance's mutex cannot be opened from a non-elevated launch; that
            // instance is running, so this launch goes on as one that did not get the handle.
            try { mutex = new Mutex(false, @"Global\BrinoRioSingleInstance"); }
            catch (UnauthorizedAccessException) { mutex = null; }
            // A using statement on a null reference disposes nothing, so the null case from the
            // catch above is allowed.
            using (mutex)
            {
                bool hasHandle = false;
                try
                {
                    SafeLog(logPath, "Waiting for Mutex...");
                    // Waits up to 5 seconds; a null mutex gives false, so that launch takes the
                    // duplicate path.
                    hasHandle = mutex != null && mutex.WaitOne(TimeSpan.FromSeconds(5), false);
                    SafeLog(logPath, $"Mutex WaitOne returned {hasHandle}");
                }
                catch (AbandonedMutexException)
                {
                    SafeLog(logPath, "AbandonedMutexException!");
                    // An abandoned mutex means the previous owner exited without releasing it; the
                    // wait still grants ownership, so this launch proceeds as the owner.
                    hasHandle = true;
                }
                catch (Exception ex)
                {
                    SafeLog(logPath, $"Mutex Exception: {ex}");
                    // Any other wait failure reaches the outer catch, which shows the error
                    // dialog.
                    throw;
                }

                if (!hasHandle)
                {
                    SafeLog(logPath, "Exiting because hasHandle is false.");
                    // Verificar se é uma inicialização silenciosa do Windows / Startup / Watchdog ou se o modo minimizado está ativo
                    try
                    {
                        var argsList = new System.Collections.Generic.List<string>(args ?? Array.Empty<string>());
                        // The launch starts as silent from its arguments; the three checks below
                        // can only set it to true, never back to false.
                        bool isSilentLaunch = argsList.Contains("--minimized") || argsList.Contains("-minimized");
                        
                        // 1. Verificar via Windows StartupTask Activation
                        try
                        {
                            // GetActivatedEventArgs throws outside a packaged app context; the
                            // catch below leaves the flag as it is.
                            var activatedArgs = Windows.ApplicationModel.AppInstance.GetActivatedEventArgs();
                            if (activatedArgs?.Kind == Windows.ApplicationModel.Activation.ActivationKind.StartupTask)
                            {
                                isSilentLaunch = true;
                                SafeLog(logPath, "Detected ActivationKind.StartupTask from Windows AppModel.");
                            }
                        }
                        catch { /* ignore if not running in full windows app sandbox package context */ }

                        // 2. Verificar boot window de 2 minutos (janela de segurança de boot)
                        if (System.Environment.TickCount64 < 120000)
                        {
                            // Any duplicate launch in the first 120000 ms (2 minutes) after system
                            // start counts as silent.
                            isSilentLaunch = true;
                            SafeLog(logPath, $"Detected system boot window (TickCount64: {System.Environment.TickCount64}ms).");
                        }

                        // 3. Verificar configuração salva StartMinimized no config.json durante uma janela de boot de 3 minutos (180s)
                        try
                        {
                            string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "config.json");
                            // The config is only read in the first 180000 ms (3 minutes) after
                            // boot, and only a literal JSON true counts; a missing file or bad
                            // JSON leaves the flag unchanged.
                            if (File.Exists(configPath) && System.Environment.TickCount64 < 180000)
                            {
                                using var jsonDoc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(configPath));
                                if (jsonDoc.RootElement.TryGetProperty("StartMinimized", out var sm) && sm.ValueKind == System.Text.Json.JsonValueKind.True)
                                {
                                    isSilentLaunch = true;
                                    SafeLog(logPath, $"StartMinimized is true in config.json during recent boot window.");
                                }
                            }
                        }
                        catch { /* ignore parsing errors */ }

                        // A launch handed over by the admin task carries --minimized; its show
                        // request still wakes the window.
                        if (!isSilentLaunch || BrinoRio.Core.Bootstrap.ElevationBootstrapper.ShowWindowRequested)
                        {
                            SafeLog(logPath, $"Signaling existing instance to show window.");
                            // The Local\ prefix limits the event to the current session; AutoReset
                            // releases one waiting thread per Set.
                            using var eventWait = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\BrinoRioShowEvent");
                            eventWait.Set();
                        }
                        else
                        {
                            SafeLog(logPath, $"Instance launched in background/boot while already running; exiting quietly without waking window.");
                        }
                    }
                    catch (Exception eventEx)
                    {
                        SafeLog(logPath, $"[Event Set Error]: {eventEx}");
                    }
                    // Every duplicate launch ends here, signalled or not; it never owned the
                    // mutex, so it releases nothing.
                    return; // App já está aberto, sai silenciosamente
                }
                
                try
                {
                    SafeLog(logPath, "Launching Bootstrapper...");
                    var argsList = new System.Collections.Generic.List<string>(args);
                    // Gaming-mode setup runs before the normal bootstrapper, and a failure in it
                    // is only logged, so startup continues either way.
                    if (argsList.Contains("--setup-gaming-mode"))
                    {
                        SafeLog(logPath, "Running --setup-gaming-mode...");
                        try
                        {
                            var elevator = new BrinoRio.Core.Bootstrap.ElevationBootstrapper();
                            // Blocks Main until EnableGamingModeAsync finishes; its exception
                            // arrives wrapped in an AggregateException and is caught below.
                            System.Threading.Tasks.Task.Run(async () => await elevator.EnableGamingModeAsync()).Wait();
                            SafeLog(logPath, "--setup-gaming-mode completed successfully.");
                        }
                        catch (Exception gamingEx)
                        {
                            SafeLog(logPath, $"Error executing --setup-gaming-mode: {gamingEx}");
                        }
                    }

                    var bootstrapper = new BrinoRio.Core.Bootstrap.AppBootstrapper();
                    // The mutex stays owned until Run returns.
                    bootstrapper.Run(args);
                    SafeLog(logPath, "Bootstrapper finished.");
                }
                finally
                {
                    // A null mutex always gives hasHandle false and returns earlier, and the
                    // abandoned case only occurs on a real mutex, so mutex is non-null here;
                    // finally releases it even when Run throws.
                    mutex!.ReleaseMutex();
                    SafeLog(logPath, "Mutex released.");
                }
            }
            SafeLog(logPath, "Process exiting normally.");
            // Exit ends the process with code 0 even if foreground threads are still alive.
            Environment.Exit(0);
        }
        catch (Exception ex)
        {
            SafeLog(logPath, $"Main Exception: {ex}");
            try
            {
                // Overwrites the crash file, so it holds this exception and not an earlier one.
                File.WriteAllText(crashPath, "Main Exception: " + ex.ToString());
            }
            catch { }
            // Each report has its own try, so a failing reporter stops neither the other one nor
            // the message box.
            try { BrinoRio.Core.Analytics.CrashReporter.ReportFatalException(ex, "Main_Boot_Fatal"); } catch { }
            try { BrinoRio.Core.Diagnostics.TelemetryLogger.LogEvent("fatal_startup_exception", new { message = ex.Message, stackTrace = ex.StackTrace }); } catch { }

            string errorMsg = "Ocorreu uma falha ao iniciar o DraneDex Server.\n\nDetalhes: " + ex.Message;
            // IOException, its subclasses, and SocketException get the network-port message in
            // place of the generic one.
            if (ex is System.IO.IOException || ex is System.Net.Sockets.SocketException)
            {
                errorMsg = $"DraneDex Server não pôde ser iniciado porque a porta de rede local (8000) está em uso ou bloqueada.\n\nDetalhes: {ex.Message}";
            }
            System.Windows.MessageBox.Show(errorMsg, "DraneDex Server", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Appends one timestamped line and swallows every I/O error, so logging can never stop
    /// startup.
    /// </summary>
    private static void SafeLog(string logPath, string message)
    {
        try { File.AppendAllText(logPath, $"[{DateTime.Now}] {message}\n"); } catch { }
    }
}
