// Stand-in for the VPN engine library: its logger, which hands the engine's lines to the providers added here.
using Microsoft.Extensions.Logging;

namespace VpnHood.Net.Toolkit.Logging;

public static class VhLogger
{
    private static readonly List<ILoggerProvider> Providers = [];

    /// <summary>Leaves the server's address out of the engine's lines.</summary>
    public static bool IsAnonymousMode { get; set; }

    public static LogLevel MinLogLevel { get; set; } = LogLevel.Information;

    public static void AddProvider(ILoggerProvider provider)
    {
        lock (Providers) Providers.Add(provider);
    }

    internal static void RemoveProvider(ILoggerProvider provider)
    {
        lock (Providers) Providers.Remove(provider);
    }

    internal static string Format(object address) => IsAnonymousMode ? "***" : $"{address}";

    /// <summary>One line of the engine, without an event id, to every provider's logger.</summary>
    internal static void Log(LogLevel level, string message, Exception? exception = null)
    {
        if (level < MinLogLevel) return;
        ILoggerProvider[] providers;
        lock (Providers) providers = [.. Providers];
        foreach (var provider in providers)
            provider.CreateLogger("engine").Log(level, default, message, exception, static (text, _) => text);
    }
}
