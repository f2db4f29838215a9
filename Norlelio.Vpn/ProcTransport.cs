using System.Buffers.Binary;
using System.Text.Json;

namespace Norlelio.Vpn;

// The shared config folder's private transport paths and tiny protocol, used
// by the client and its standalone --service agent: a request document, an
// agent-info document, a private exec socket and its key file.
public sealed class ProcTransport
{
    public const string RequestFileName = "norlelio.request.json";
    public const string AgentInfoFileName = "norlelio.agent.json";
    public const string StatusFileName = "vpn.status";
    public const string ConfigFileName = "vpn.config";
    public const int ProtocolVersion = 1;

    /// <summary>
    /// The limit is 16,777,215 bytes, which is the largest length ReadFrameAsync accepts.
    /// </summary>
    public const int MaxMessageLength = 16 * 1024 * 1024 - 1;
    /// <summary>
    /// Shared JSON documents are capped at 65,536 bytes.
    /// </summary>
    public const long MaxJsonBytes = 64 * 1024;

    public required string ConfigFolder { get; init; }
    public required string RequestJsonPath { get; init; }
    public required string AgentInfoJsonPath { get; init; }
    public required string StatusJsonPath { get; init; }
    public required string ExecSocketPath { get; init; }
    public required string ExecKeyPath { get; init; }

    public static ProcTransport ForConfigFolder(string configFolder) => new()
    {
        ConfigFolder = configFolder,
        RequestJsonPath = Path.Combine(configFolder, RequestFileName),
        AgentInfoJsonPath = Path.Combine(configFolder, AgentInfoFileName),
        StatusJsonPath = Path.Combine(configFolder, StatusFileName),
        ExecSocketPath = Path.Combine(configFolder, "norlelio.exec.sock"),
        ExecKeyPath = Path.Combine(configFolder, "norlelio.exec.key"),
    };

    public void EnsureFolders() => Directory.CreateDirectory(ConfigFolder);

    public void WriteJson(string path, object value)
    {
        EnsureFolders();
        // Request/discovery JSON must not be published non-atomically: a poller
        // could otherwise observe a zero-length or half-written document and
        // discard a still-valid one (see WriteAtomically).
        WriteAtomically(path, JsonSerializer.SerializeToUtf8Bytes(value));
    }

    // Writes `data` to `path` atomically: a uniquely-named sibling temp file
    // is written and closed, then renamed over the destination. Readers
    // sharing the config folder can never observe a truncated or zero-length
    // document this way, unlike a plain open+write+close at the destination.
    public static void WriteAtomically(
        string path,
        ReadOnlySpan<byte> data,
        UnixFileMode? mode = null)
    {
        // The name is unique per call, so FileMode.CreateNew below never collides with a
        // concurrent writer and never reuses a stale temp file.
        string temp = $"{path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (var stream = new FileStream(
                temp,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None))
            {
                // The mode is set on the open handle before any data is written, so the file never
                // holds data under its default permissions.
                if (mode is { } unixMode && !OperatingSystem.IsWindows())
                    File.SetUnixFileMode(stream.SafeFileHandle, unixMode);
                stream.Write(data);
            }
            // The rename is within the same folder, so readers see either the old file or the
            // complete new one.
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            // This covers both a failed write and a failed rename. The temp file is removed and
            // the original error is rethrown.
            TryDelete(temp);
            throw;
        }
    }

    // Admission check for a shared trust input (request, agent info): the
    // file exists, is not a link, is non-empty and is no larger than the bound.
    public static bool IsSmallRegularFile(string path, long maxBytes)
    {
        var info = new FileInfo(path);
        // Empty files, links and missing paths are all rejected. A link is refused even when its
        // target is small.
        return info.Exists && info.LinkTarget is null && info.Length > 0
            && info.Length <= maxBytes;
    }

    public T? TryReadJson<T>(string path) where T : class
    {
        try
        {
            if (!IsSmallRegularFile(path, MaxJsonBytes))
                return null;

            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite);
            // The buffer is one byte larger than the cap, so a file that grew after the size check
            // is detected (65,537 bytes read) and rejected instead of parsed truncated.
            var buffer = new byte[MaxJsonBytes + 1];
            int read = stream.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            return read <= MaxJsonBytes
                ? JsonSerializer.Deserialize<T>(buffer.AsSpan(0, read))
                : null;
        }
        catch (Exception e) when (
            e is JsonException or IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    public void WriteRequest(ProcRequest request) => WriteJson(RequestJsonPath, request);

    public ProcRequest? TryTakeRequest()
    {
        var info = new FileInfo(RequestJsonPath);
        // This returns null only when nothing is at the path. A link, even a dangling one, goes on
        // to the admission check and is deleted.
        if (!info.Exists && info.LinkTarget is null)
            return null;
        // Oversized or not a regular file → discard the entry rather than
        // re-reading it forever.
        if (!IsSmallRegularFile(RequestJsonPath, MaxJsonBytes))
        {
            TryDelete(RequestJsonPath);
            return null;
        }
        // A document that fails to parse stays in place and is read again on the next poll.
        var request = TryReadJson<ProcRequest>(RequestJsonPath);
        // Delete only a document that PARSED: an unreadable one must not
        // destroy the next attempt's good file.
        if (request is not null)
            TryDelete(RequestJsonPath);
        return request;
    }

    public void PublishAgent(ProcAgentInfo info) => WriteJson(AgentInfoJsonPath, info);

    public bool AgentPublished() => File.Exists(AgentInfoJsonPath);

    public void UnpublishAgent() => TryDelete(AgentInfoJsonPath);

    public void CleanupOwnFiles()
    {
        UnpublishAgent();
        TryDelete(ExecSocketPath);
        TryDelete(ExecKeyPath);
    }

    public static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (Exception)
        {
            // Best effort: a request or socket that survives a crash is
            // reissued/overwritten by the next run on the same shared folder.
        }
    }

    // Frame format: a 4-byte little-endian length prefix, then the payload.
    public static async Task WriteFrameAsync(
        Stream stream,
        ReadOnlyMemory<byte> payload,
        CancellationToken cancellationToken)
    {
        var length = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(length, payload.Length);
        await stream.WriteAsync(length, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    public static async Task<Memory<byte>> ReadFrameAsync(
        Stream stream,
        CancellationToken cancellationToken)
    {
        var lengthBuffer = new byte[4];
        await stream.ReadExactlyAsync(lengthBuffer, cancellationToken).ConfigureAwait(false);
        int length = BinaryPrimitives.ReadInt32LittleEndian(lengthBuffer);
        // Zero and negative lengths are both rejected, so an empty payload written by
        // WriteFrameAsync is refused on read.
        if (length <= 0)
            throw new FormatException($"Invalid message length: {length}.");
        if (length > MaxMessageLength)
            throw new FormatException($"Message length is too big! It should be less than {MaxMessageLength} bytes " +
                                      $"but it was {length} bytes.");
        // The payload buffer is allocated only after both bounds pass, so a hostile prefix cannot
        // force more than MaxMessageLength bytes.
        var buffer = new byte[length];
        await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer;
    }
}

// One request record in the transport's private config folder. `Pid` is the
// sending process's pid; the start time fields bind the request to that
// process's current incarnation.
public sealed class ProcRequest
{
    public int Version { get; set; } = ProcTransport.ProtocolVersion;
    /// <summary>
    /// Pid alone can be reused. The start fields below identify which process held it.
    /// </summary>
    public int Pid { get; set; }

    public DateTimeOffset? ProcessStartUtc { get; set; }

    public long? ProcessStartTicks { get; set; }
    public DateTimeOffset SentUtc { get; set; } = DateTimeOffset.UtcNow;
}

// The agent's discovery record: its own pid and when it was published.
public sealed class ProcAgentInfo
{
    public int Version { get; set; } = ProcTransport.ProtocolVersion;
    public int Pid { get; set; } = Environment.ProcessId;

    public DateTimeOffset PublishedUtc { get; set; } = DateTimeOffset.UtcNow;
}
