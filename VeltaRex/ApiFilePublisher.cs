using VpnHood.Core.Client.VpnServices.Abstractions.Messaging;

namespace VeltaRex;

/// <summary>
/// The SDK adapter keeps its API file info under `AppPaths.BaseFolder`, which on Linux is
/// `~/.local/share/vpnhood-client` — readable only by `root`. The shell reads the service's
/// network-level states through that file, so publish the same content to the service's API folder
/// whenever the SDK writes it.
/// </summary>
internal sealed class ApiFilePublisher
{
    private readonly string _privateFolder;
    private readonly string _sharedFolder;

    /// <summary>
    /// Owner read and write plus group read; other users get no access to the published file.
    /// </summary>
    private const UnixFileMode PublishedMode =
        UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.GroupRead;

    // Last content written to the shared file; unchanged content is not written again.
    private byte[]? _published;

    public ApiFilePublisher(string privateFolder, string sharedFolder)
    {
        _privateFolder = privateFolder;
        _sharedFolder = sharedFolder;
    }

    private string PrivatePath => TcpMessageTransport.GetApiFilePath(_privateFolder);
    private string SharedPath => TcpMessageTransport.GetApiFilePath(_sharedFolder);

    /// <summary>
    /// Copies the SDK's authoritative API file into the service's API folder.
    /// Writes atomically (a `.tmp` sibling with fixed permissions, then a rename within the same
    /// folder), so the shell never reads a half-written file.
    /// No-op when the content is unchanged or the SDK has not written the file.
    /// </summary>
    public void Sync()
    {
        byte[] data;
        try
        {
            // Only a missing file or folder is tolerated; other read failures, such as denied
            // access, propagate to the caller.
            data = File.ReadAllBytes(PrivatePath);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return; // SDK has not written the API file yet, or its folder is gone
        }

        // A null _published means nothing has been published yet, so the first Sync always writes.
        if (_published is not null && data.AsSpan().SequenceEqual(_published))
            return;

        ProcTransport.WriteAtomically(SharedPath, data, PublishedMode);
        // Recorded only after the write succeeds, so a failed write is retried on the next Sync.
        _published = data;
    }

    /// <summary>
    /// Removes the published file so the shell stops treating the service as connected.
    /// </summary>
    public void Withdraw()
    {
        ProcTransport.TryDelete(SharedPath);
        // Cleared so the next Sync republishes even content identical to what was withdrawn.
        _published = null;
    }
}
