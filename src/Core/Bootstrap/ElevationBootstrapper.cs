using System.Security.Principal;

namespace BrinoRio.Core.Bootstrap;

/// <summary>
/// Gaming mode: the program starts elevated through the scheduled task BrinoRio_AutoStart_Admin,
/// at logon and whenever a standard launch hands over to it, so PresentMon and the sensor driver
/// can run.
/// </summary>
public class ElevationBootstrapper
{
    private const string AdminTaskName = "BrinoRio_AutoStart_Admin";

    /// <summary>
    /// Handed by TryRelaunchViaAdminTask to the elevated instance when the window is wanted.
    /// </summary>
    private const string ShowWindowArgument = "--show-window";

    /// <summary>
    /// The task always starts the program with --minimized; this is true in an instance that a
    /// launch asking for the window started through it.
    /// </summary>
    public static bool ShowWindowRequested { get; } = Environment.GetCommandLineArgs().Contains(ShowWindowArgument);

    /// <summary>
    /// Runs the admin task when it exists and this process is not elevated. True means the
    /// elevated instance is starting and this one should exit.
    /// </summary>
    public static bool TryRelaunchViaAdminTask(bool showWindow)
    {
        if (new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator)) return false;

        using var taskService = new Microsoft.Win32.TaskScheduler.TaskService();
        var task = taskService.GetTask(AdminTaskName);
        if (task == null || !task.Enabled) return false;

        // The value replaces $(Arg0) in the task's arguments.
        task.Run(showWindow ? ShowWindowArgument : "--minimized");
        return true;
    }

    /// <summary>
    /// The program's own executable beside its assemblies, the same whether the program was
    /// started through it or through the dotnet host; null when it is not there.
    /// </summary>
    public static string? GetStableExePath()
    {
        string exePath = Path.Combine(AppContext.BaseDirectory, "BrinoRio.exe");
        return File.Exists(exePath) ? exePath : null;
    }

    /// <summary>
    /// Registers the admin task for the current user (a task that runs with the highest
    /// privileges needs an elevated caller).
    /// </summary>
    public Task EnableGamingModeAsync() => Task.Run(() =>
    {
        string exePath = GetStableExePath() ?? Environment.ProcessPath!;
        using var taskService = new Microsoft.Win32.TaskScheduler.TaskService();
        var definition = taskService.NewTask();
        definition.RegistrationInfo.Description = "DraneDex Server";
        definition.Principal.RunLevel = Microsoft.Win32.TaskScheduler.TaskRunLevel.Highest;
        definition.Triggers.Add(new Microsoft.Win32.TaskScheduler.LogonTrigger { UserId = WindowsIdentity.GetCurrent().Name });
        definition.Actions.Add(new Microsoft.Win32.TaskScheduler.ExecAction(exePath, "--minimized $(Arg0)", Path.GetDirectoryName(exePath)));
        // The program runs until the user quits it, on battery too. A second run starts beside the
        // first, whose single-instance check then wakes the running window.
        definition.Settings.ExecutionTimeLimit = TimeSpan.Zero;
        definition.Settings.DisallowStartIfOnBatteries = false;
        definition.Settings.StopIfGoingOnBatteries = false;
        definition.Settings.MultipleInstances = Microsoft.Win32.TaskScheduler.TaskInstancesPolicy.Parallel;
        taskService.RootFolder.RegisterTaskDefinition(AdminTaskName, definition);
    });

    /// <summary>
    /// Removes the admin task, so the program starts as a standard user again.
    /// </summary>
    public Task DisableGamingModeAsync() => Task.Run(() =>
    {
        using var taskService = new Microsoft.Win32.TaskScheduler.TaskService();
        taskService.RootFolder.DeleteTask(AdminTaskName, false);
    });
}
