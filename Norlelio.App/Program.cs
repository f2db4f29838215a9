using System.Reflection;
using Avalonia;
using Norlelio.Vpn;
using VeltaRex;

namespace Norlelio.App;

static class Program
{
    // The client-URL list is baked into the assembly as one ApiUrls metadata
    // string, read here. The same binary also serves as the VPN service.
    [System.Runtime.Versioning.SupportedOSPlatform("linux")]
    public static int Main(string[] args)
    {
        // The service role returns its exit code here, before the crash handlers or the window are
        // set up, so neither exists in that mode.
        if (ServiceRole.Requested(args))
            return ServiceEntry.RunAsync(BuildApiUrls()).GetAwaiter().GetResult();

        RunWindow(args);
        return 0;
    }

    // Not inlined: the window's lifetime lives in a separate method from the
    // service role.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void RunWindow(string[] args)
    {
        // Without the log a crash is just a vanished window, and the user has
        // nothing to report but "it closed".
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            LogCrash("domain", e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogCrash("task", e.Exception);
            // The exception is logged first and then marked observed, so it is recorded but never
            // escalated.
            e.SetObserved();
        };

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }
        catch (Exception ex)
        {
            LogCrash("lifetime", ex);
            // Rethrown after logging, so the crash still ends the process with the original
            // exception.
            throw;
        }
    }

    // Best-effort; never throws.
    private static void LogCrash(string source, Exception? ex)
    {
        try
        {
            string dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolmeDex");
            Directory.CreateDirectory(dir);
            // Appending keeps earlier crashes in the file. A null exception leaves the text after
            // the source tag empty.
            File.AppendAllText(Path.Combine(dir, "norlelio-crash.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} pid={Environment.ProcessId} [{source}] {ex}\n");
        }
        catch { }
    }

    /// <summary>
    /// Null when the assembly carries no ApiUrls metadata. If several are present, the first one
    /// wins.
    /// </summary>
    private static string? BuildApiUrls() =>
        typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "ApiUrls")?.Value;

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
