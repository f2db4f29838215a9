using System.Diagnostics.CodeAnalysis;

namespace Norlelio.Vpn;

/// <summary>
/// The files of the lockdown exchange: <see cref="LockdownState"/>,
/// written by the service, and the request to change it.
/// </summary>
public static class LockdownFiles
{
    public const string RequestFileName = "norlelio.lockdown.request.json";
    public const string StateFileName = "norlelio.lockdown.json";

    /// <summary>
    /// Callers of WaitForAsync give up after 15 s. The service keeps accepting a request for up to
    /// 90 s, so an answer can arrive after the window has stopped waiting.
    /// </summary>
    public static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan StaleRequestWindow = TimeSpan.FromSeconds(90);

    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(300);

    /// <summary>Writes the request for the service to pick up.</summary>
    public static void Ask(ProcTransport transport, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(transport);
        // A write that this account may not make throws UnauthorizedAccessException, which
        // LockdownClient reports as NoAccess.
        transport.WriteJson(RequestPath(transport), new LockdownRequest { Enabled = enabled });
    }

    /// <summary>
    /// This answer, not an older one: right state, and no request of the
    /// window's still waiting to be read. Null at the deadline.
    /// </summary>
    public static async Task<LockdownState?> WaitForAsync(ProcTransport transport, bool enabled, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(transport);

        var deadline = DateTimeOffset.UtcNow + AnswerTimeout;
        while (DateTimeOffset.UtcNow < deadline)
        {
            // The delay comes first, so the service gets at least one poll interval before the
            // first read.
            await Task.Delay(PollInterval, cancellationToken).ConfigureAwait(false);

            var state = ReadState(transport);
            // A matching Enabled alone could be an older state that already held this value; the
            // request file being gone shows the service has taken it.
            if (state is not null && state.Enabled == enabled && !File.Exists(RequestPath(transport)))
            {
                return state;
            }
        }

        return null;
    }

    /// <remarks>A link or anything but a small regular file in its place
    /// is removed unread.</remarks>
    public static LockdownRequest? TryTake(ProcTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);

        var path = RequestPath(transport);
        var entry = new FileInfo(path);
        // A dangling link reports that it does not exist but still has a link target, so it goes
        // on to be removed.
        if (!entry.Exists && entry.LinkTarget is null)
        {
            return null;
        }

        // The limit is 64 KiB. Anything larger, or anything that is not a regular file, is deleted
        // without being parsed.
        if (!ProcTransport.IsSmallRegularFile(path, ProcTransport.MaxJsonBytes))
        {
            ProcTransport.TryDelete(path);
            return null;
        }

        var request = transport.TryReadJson<LockdownRequest>(path);
        if (request is not null)
        {
            // Only when read: an unreadable one may be the window's next
            // request still being written.
            ProcTransport.TryDelete(path);
        }

        return request;
    }

    public static LockdownState? ReadState(ProcTransport transport)
    {
        ArgumentNullException.ThrowIfNull(transport);
        return transport.TryReadJson<LockdownState>(StatePath(transport));
    }

    public static void WriteState(ProcTransport transport, LockdownState state)
    {
        ArgumentNullException.ThrowIfNull(transport);
        ArgumentNullException.ThrowIfNull(state);
        transport.WriteJson(StatePath(transport), state);
    }

    private static string RequestPath(ProcTransport transport) => Path.Combine(transport.ConfigFolder, RequestFileName);
    private static string StatePath(ProcTransport transport) => Path.Combine(transport.ConfigFolder, StateFileName);
}
