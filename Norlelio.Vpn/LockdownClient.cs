using System.Net;
using Norlelio.Core;

namespace Norlelio.Vpn;

/// <summary>What a lockdown change came back as.</summary>
public enum LockdownChange
{
    Done,
    RulesNotInPlace,    // the service answered but the rules are not in place
    NoAnswer,           // the service did not answer
    NoAccess            // this account cannot ask
}

/// <summary>Lockdown as the service last reported it.</summary>
public readonly record struct LockdownView(bool Enabled, bool RulesInPlace)
{
    /// <summary>Only while both are true is anything blocked.</summary>
    public bool Blocking => Enabled && RulesInPlace;
}

/// <summary>
/// The window's end of the lockdown exchange.
///
/// <para>State is read, never created: a missing file is lockdown off with
/// nothing wrong, and only the service writes it. A request is written and
/// the answer waited for, with the service ensured first.</para>
/// </summary>
public sealed class LockdownClient(string serviceFolder, Func<CancellationToken, Task<bool>>? ensureService = null)
{
    private readonly ProcTransport _transport = ProcTransport.ForConfigFolder(serviceFolder);
    /// <summary>
    /// With no check given, SetAsync writes the request straight away.
    /// </summary>
    private readonly Func<CancellationToken, Task<bool>> _ensureService = ensureService ?? (_ => Task.FromResult(true));

    public LockdownView Read()
    {
        var state = LockdownFiles.ReadState(_transport);
        // No state file means lockdown was never switched on, so the rules are reported as in
        // place and nothing reads as wrong.
        return state is null ? new LockdownView(false, RulesInPlace: true) : new LockdownView(state.Enabled, state.RulesInPlace);
    }

    public IReadOnlyList<IPAddress> ApiAddresses() => LockdownPolicy.ParseApiAddresses(LockdownFiles.ReadState(_transport)?.ApiAddresses);

    public async Task<LockdownChange> SetAsync(bool enabled, CancellationToken cancellationToken)
    {
        if (!await _ensureService(cancellationToken).ConfigureAwait(false))
        {
            return LockdownChange.NoAnswer;
        }

        try
        {
            LockdownFiles.Ask(_transport, enabled);
        }
        catch (UnauthorizedAccessException)
        {
            // Only access denied is mapped here; any other error from writing the request
            // propagates to the caller.
            return LockdownChange.NoAccess;
        }

        var answer = await LockdownFiles.WaitForAsync(_transport, enabled, cancellationToken).ConfigureAwait(false);
        // A null answer means the deadline passed without this request being answered.
        return answer is null ? LockdownChange.NoAnswer : answer.RulesInPlace ? LockdownChange.Done : LockdownChange.RulesNotInPlace;
    }
}
