/*
 * Chooses one of two modes at startup. With --service, it runs under the Windows service
 * controller as ResolverService, which hosts the DNS proxy and a heartbeat loop. Otherwise it
 * shows the setup window, guarded by a named mutex so that a second interactive copy exits at
 * once.
 */
namespace DorteRix.Kid;

internal static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        if (args.Contains("--service"))
        {
            System.ServiceProcess.ServiceBase.Run(new ResolverService());
            return;
        }
        using var mutex = new Mutex(true, @"Global\DorteRixKidPrototypeSetup", out bool first);
        if (!first) return;
        ApplicationConfiguration.Initialize();
        Application.Run(new SetupForm());
    }
}

internal sealed class ResolverService : System.ServiceProcess.ServiceBase
{
    CancellationTokenSource? stop;
    Task? worker, heartbeat;
    DnsProxy? proxy;
    public ResolverService() { ServiceName = "DorteRixKidPrototype"; AutoLog = false; }

    protected override void OnStart(string[] args)
    {
        stop = new CancellationTokenSource();
        proxy = new DnsProxy();
        // Bind DNS before reporting Running, but keep serving from a background task.
        worker = proxy.Run(stop.Token);
        // If Run already finished synchronously, rethrowing its exception makes OnStart fail
        // instead of letting the service report Running.
        if (worker.IsCompleted) worker.GetAwaiter().GetResult();
        heartbeat = Task.Run(() => WindowsHeartbeat.Run(stop.Token));
        // A later fault in the proxy task ends the whole process with exit code 1.
        worker.ContinueWith(t => { if (t.IsFaulted) Environment.Exit(1); }, TaskScheduler.Default);
    }

    protected override void OnStop()
    {
        stop?.Cancel();
        proxy?.Dispose();
    }
}
