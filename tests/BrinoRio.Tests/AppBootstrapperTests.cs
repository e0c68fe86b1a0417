using System.Net;
using System.Net.Sockets;
using BrinoRio.Core.Bootstrap;
using BrinoRio.Core.Scheduler;
using Makaretu.Dns;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xunit;

namespace BrinoRio.Tests;

public class AppBootstrapperTests
{
    /// <summary>
    /// The program's host on a free port, with a content root holding one panel page. The
    /// telemetry loop is left out: it needs the main window, which cannot load here.
    /// </summary>
    private static WebApplication BuildHost(int port)
    {
        string root = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(root, "wwwroot"));
        File.WriteAllText(Path.Combine(root, "wwwroot", "server_ui.html"), "<html>panel</html>");

        var builder = AppBootstrapper.CreateHostBuilder(port, root);
        // Single throws unless the scheduler is registered exactly once, so this line also checks
        // that registration.
        builder.Services.Remove(builder.Services.Single(d => d.ImplementationType == typeof(TelemetryScheduler)));
        return AppBootstrapper.BuildHost(builder);
    }

    /// <summary>
    /// Port 0 lets the OS pick a free port. The listener is stopped so the host can bind it, though
    /// another process could take it first.
    /// </summary>
    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    [Fact]
    public async Task HostServesPanelAndCachedImagesAndRefusesPlainRequestAtWs()
    {
        int port = FreePort();
        await using var host = BuildHost(port);
        await host.StartAsync();
        string imageDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraneDex", "cache", "images");
        // The host serves this folder under /cache/images.
        File.WriteAllBytes(Path.Combine(imageDir, "bg_test.png"), new byte[] { 1, 2, 3 });
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") };

        Assert.Equal("<html>panel</html>", await http.GetStringAsync("/server_ui.html"));
        Assert.Equal(new byte[] { 1, 2, 3 }, await http.GetByteArrayAsync("/cache/images/bg_test.png"));
        // A plain GET with no WebSocket upgrade headers must come back as 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("/ws")).StatusCode);
    }

    [Fact]
    public async Task BusyPortFailsTheStartWithIOException()
    {
        int port = FreePort();
        // Binding every interface on the same port makes the host's own bind fail.
        var blocker = new TcpListener(IPAddress.Any, port);
        blocker.Start();
        try
        {
            await using var host = BuildHost(port);
            // ThrowsAny also accepts IOException subclasses.
            Assert.ThrowsAny<IOException>(() => host.Start());
        }
        finally
        {
            blocker.Stop();
        }
    }

    [Fact]
    public async Task StartedHostAdvertisesTheServerOverMdns()
    {
        await using var host = BuildHost(FreePort());
        await host.StartAsync();

        using var mdns = new MulticastService { UseIpv6 = false };
        using var discovery = new ServiceDiscovery(mdns);
        // Continuations run asynchronously so the awaiting test does not run on the mDNS receive
        // callback.
        var found = new TaskCompletionSource<SRVRecord>(TaskCreationOptions.RunContinuationsAsynchronously);
        mdns.AnswerReceived += (s, e) =>
        {
            // The SRV record may come back as an answer or as an additional record.
            var srv = e.Message.Answers.Concat(e.Message.AdditionalRecords).OfType<SRVRecord>()
                .FirstOrDefault(r => r.Name.ToString().EndsWith("_dranedex._tcp.local"));
            if (srv != null) found.TrySetResult(srv);
        };
        mdns.Start();
        // Up to five queries one second apart, since a single multicast query or reply can be
        // lost.
        for (int i = 0; i < 5 && !found.Task.IsCompleted; i++)
        {
            discovery.QueryServiceInstances("_dranedex._tcp");
            await Task.WhenAny(found.Task, Task.Delay(1000));
        }

        Assert.True(found.Task.IsCompleted, "no _dranedex._tcp answer");
        // The advertised port is 8000, not the random port the host listens on.
        Assert.Equal(8000, found.Task.Result.Port);
    }
}
