using System.Text.Json;
using System.Windows;
using BrinoRio.Core.Diagnostics;
using BrinoRio.Core.Providers;
using BrinoRio.Core.Scheduler;
using BrinoRio.Core.Transport;
using BrinoRio.Server;
using BrinoRio.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;

namespace BrinoRio.Core.Bootstrap;

/// <summary>
/// Starts the program: the web host on port 8000 (panel, WebSocket, telemetry and mDNS), then the
/// WPF application with its splash and main window. Run returns when the application ends.
/// </summary>
public class AppBootstrapper
{
    /// <summary>
    /// The host is bound before any window exists, so a busy port surfaces here as the IOException
    /// that Program reports.
    /// </summary>
    public void Run(string[] args)
    {
        var host = BuildHost(CreateHostBuilder(8000, AppContext.BaseDirectory));
        host.Start();

        // App.xaml declares nothing to load, so App has no InitializeComponent.
        var app = new App { ServiceProvider = host.Services };
        new SplashWindow().Show();

        // The splash was the first window, so the application would take it as its main window.
        var mainWindow = new MainWindow();
        app.MainWindow = mainWindow;
        mainWindow.InitializeServer();
        // InitializeServer hides the window for a start in the tray; any other start shows it,
        // maximized as the window is restored from the tray.
        if (mainWindow.Visibility != Visibility.Hidden)
        {
            mainWindow.WindowState = WindowState.Maximized;
            mainWindow.Show();
        }

        app.Run();
        host.StopAsync().GetAwaiter().GetResult();
    }

    /// <summary>
    /// Kestrel on every interface (phones come over Wi-Fi and USB tethering) at the port, files
    /// from contentRoot/wwwroot, and the services: PresentMon starts here, with its provider.
    /// </summary>
    public static WebApplicationBuilder CreateHostBuilder(int port, string contentRoot)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { ContentRootPath = contentRoot });
        builder.WebHost.ConfigureKestrel(options => options.ListenAnyIP(port));

        var services = builder.Services;
        services.AddSingleton(_ => LoadAppConfig());
        services.AddSingleton<GuiStateService>();
        services.AddSingleton<RawWebSocketManager>();
        services.AddSingleton<SystemDiagnostics>();
        // Its constructor publishes it as HardwareSensorProvider.Instance.
        services.AddSingleton<HardwareSensorProvider>();
        services.AddSingleton<LibreHardwareMonitorService>();
        // Its constructor starts PresentMon, so there is one, made now.
        services.AddSingleton(new PresentMonProvider());
        services.AddSingleton<TelemetryAggregator>();
        services.AddSingleton<IHardwareDiagnosticsService, SensorDiagnostics>();
        services.AddSingleton<LicenseApiClient>();
        services.AddHostedService<TelemetryScheduler>();
        services.AddHostedService<MdnsService>();
        return builder;
    }

    /// <summary>
    /// The pipeline: the WebSocket at /ws, the panel's files, and the theme images that
    /// MainWindow.ProcessAndPersistThemeBackgroundImage stores, at /cache/images.
    /// </summary>
    public static WebApplication BuildHost(WebApplicationBuilder builder)
    {
        var host = builder.Build();
        host.UseWebSockets();
        host.UseStaticFiles();

        string imageCacheDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDex", "cache", "images");
        Directory.CreateDirectory(imageCacheDir);
        host.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(imageCacheDir), RequestPath = "/cache/images" });

        host.Map("/ws", context => context.RequestServices.GetRequiredService<RawWebSocketManager>().HandleWebSocketAsync(context));
        return host;
    }

    /// <summary>
    /// The same config.json the main window loads; defaults when it is missing or unreadable.
    /// </summary>
    private static AppConfig LoadAppConfig()
    {
        string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrinoRio", "config.json");
        try
        {
            return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(configPath)) ?? new AppConfig();
        }
        catch
        {
            return new AppConfig();
        }
    }
}
