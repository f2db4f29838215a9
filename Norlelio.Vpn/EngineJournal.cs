/*
 * Install sets the engine logger's global level and anonymous mode, then registers one
 * EngineJournal as provider. Every category gets that same instance, so all engine output goes
 * through one Log method into one JournalFile. Log filters each entry and appends an exception
 * summary built by TopFrames. It then maps the level and writes under the "engine" area.
 */
using System.Diagnostics;
using Norlelio.Core;
using Microsoft.Extensions.Logging;
using VpnHood.AppLib.Api;
using VpnHood.Net.Toolkit.Logging;

namespace Norlelio.Vpn;

// Routes the engine's own log output into vpn-engine.log. Entries that carry an
// exception add its message and the top frames of its stack.
internal sealed class EngineJournal : ILogger, ILoggerProvider
{
    private const long MaxBytes = 1048576;
    private const int MaxLineChars = 1200;
    private const string Area = "engine";
    private const int StackFrames = 3;

    private readonly JournalFile _file;

    /// <summary>
    /// The byte limit and line length cap go to JournalFile; what happens past them is up to that
    /// class.
    /// </summary>
    private EngineJournal(string path) => _file = new JournalFile(path, MaxBytes, MaxLineChars);

    public static void Install(string folder)
    {
        VhLogger.IsAnonymousMode = true;
        // IsEnabled reads this same threshold, so Debug and Trace entries are dropped.
        VhLogger.MinLogLevel = LogLevel.Information;
        VhLogger.AddProvider(new EngineJournal(Path.Combine(folder, ServiceFiles.EngineLogFileName)));
    }

    /// <summary>
    /// Every category shares this instance, so the category name is not written.
    /// </summary>
    public ILogger CreateLogger(string categoryName) => this;
    public void Dispose() { }
    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => logLevel >= VhLogger.MinLogLevel
                                                && logLevel != LogLevel.None;

    // Entries with an event id are kept only from Warning up; entries without one
    // pass at every enabled level.
    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        // && binds before ||: Information with event id 5 is dropped, while Warning with id 5 or
        // Information with id 0 is kept.
        if (!IsEnabled(logLevel) || eventId.Id != 0 && logLevel < LogLevel.Warning)
            return;
        var message = formatter(state, exception);
        if (exception is not null)
            message += $" | {LogFormat.Error(exception)} msg=\"{exception.Message}\" at {TopFrames(exception.StackTrace)}";
        _file.Write(Level(logLevel), Area, message);
    }

    /// <summary>
    /// Critical also maps to Error through the &gt;= arm; None never gets here because IsEnabled
    /// rejects it.
    /// </summary>
    private static JournalLevel Level(LogLevel level) => level switch
    {
        >= LogLevel.Error => JournalLevel.Error,
        LogLevel.Warning => JournalLevel.Warn,
        _ => JournalLevel.Info
    };

    internal static string TopFrames(string? stackTrace)
    {
        if (string.IsNullOrWhiteSpace(stackTrace))
            return "(no stack)";
        var frames = stackTrace.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                               .Where(line => line.StartsWith("at ", StringComparison.Ordinal))
                               .Select(line => line[3..])
                               .Take(StackFrames)
                               .Select(line => { var open = line.IndexOf('('); return open > 0 ? line[..open] : line; }) // Host(args...) reads as Host
                               .ToList();
        // A trace with no "at " lines ends the same as a missing one.
        return frames.Count == 0 ? "(no stack)" : string.Join(" < ", frames);
    }
}
