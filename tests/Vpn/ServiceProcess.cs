using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Norlelio.Tests;

/// <summary>
/// A run of the program's own binary (SolmeDex, built beside the tests) in this network namespace,
/// with what it printed kept. <see cref="Service"/> starts it as the README does: under the name
/// NorlelioConnect, with --service and its folder in NORLELIO_SERVICE_FOLDER.
/// </summary>
internal sealed class ServiceProcess : IDisposable
{
    public static readonly string Binary = Path.Combine(AppContext.BaseDirectory, "SolmeDex");

    private readonly Process _process;
    private readonly StringBuilder _output = new();

    private ServiceProcess(ProcessStartInfo start)
    {
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public int Pid => _process.Id;
    public bool HasExited => _process.HasExited;

    public string Output
    {
        get { lock (_output) return _output.ToString(); }
    }

    /// <summary>
    /// The service on <paramref name="folder"/>; with <paramref name="resolvConf"/> it sees that file
    /// as /etc/resolv.conf, in a mount namespace of its own.
    /// </summary>
    public static ServiceProcess Service(string folder, string? resolvConf = null)
    {
        var link = Path.Combine(Path.GetDirectoryName(folder)!, "NorlelioConnect");
        if (!File.Exists(link)) File.CreateSymbolicLink(link, Binary);
        var start = resolvConf is null
            ? new ProcessStartInfo(link, ["--service"])
            : new ProcessStartInfo("unshare",
                ["--mount", "sh", "-c", "mount --bind \"$0\" /etc/resolv.conf && exec \"$1\" --service", resolvConf, link]);
        start.Environment[Norlelio.Vpn.ServiceFolder.EnvOverride] = folder;
        return new ServiceProcess(start);
    }

    /// <summary>
    /// One X server for every window run here. It writes its display number once it is ready, so
    /// no start-up signal can be missed (xvfb-run's can, and then hangs).
    /// </summary>
    private static readonly Lazy<string> Display = new(() =>
    {
        var server = Process.Start(new ProcessStartInfo("Xvfb", ["-displayfd", "1", "-nolisten", "tcp"]) { RedirectStandardOutput = true })!;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill();
        return ":" + server.StandardOutput.ReadLine();
    });

    /// <summary>The window's binary on that X server, with the given environment.</summary>
    public static ServiceProcess Window(IDictionary<string, string> environment, params string[] arguments) =>
        Window(new ProcessStartInfo(Binary, arguments), environment);

    /// <summary>
    /// The same as another user: only the uid differs, the files stay readable as they are to root.
    /// </summary>
    public static ServiceProcess WindowOf(int uid, IDictionary<string, string> environment, params string[] arguments) =>
        Window(new ProcessStartInfo("setpriv", [$"--reuid={uid}", $"--regid={uid}", "--clear-groups",
            "--inh-caps=+dac_read_search,+dac_override", "--ambient-caps=+dac_read_search,+dac_override", Binary, .. arguments]),
            environment);

    private static ServiceProcess Window(ProcessStartInfo start, IDictionary<string, string> environment)
    {
        start.Environment["DISPLAY"] = Display.Value;
        foreach (var (name, value) in environment) start.Environment[name] = value;
        return new ServiceProcess(start);
    }

    public async Task Started() =>
        await Until(() => Output.Contains("I service  started"), "the service did not start:\n" + Output);

    public async Task<int> Exited()
    {
        using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        await _process.WaitForExitAsync(limit.Token);
        _process.WaitForExit();
        return _process.ExitCode;
    }

    /// <summary>SIGTERM, as systemd stops the service; the exit code.</summary>
    public Task<int> Stop()
    {
        Assert.Equal(0, Signal(_process.Id, 15));
        return Exited();
    }

    public static int Kill(int pid) => Signal(pid, 9);

    [DllImport("libc", EntryPoint = "kill")]
    private static extern int Signal(int pid, int signal);

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.Dispose();
    }

    /// <summary>Waits for a condition a process brings about, bounded.</summary>
    public static async Task Until(Func<bool> done, string what, int seconds = 20)
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, what);
            await Task.Delay(100);
        }
    }
}
