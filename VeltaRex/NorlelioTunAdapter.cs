/*
 * Subclasses the vendor Linux TUN adapter. The constructor unsubscribes the base
 * network-availability handler through a reflected method. AdapterAdd without NAT repeats a
 * reduced vendor setup by reading and writing private vendor members found once in VendorSteps,
 * and runs `ip` for the alias and link state. If any of those members is missing or has another
 * type, it falls back to the base setup and writes the IPv4 and IPv6 forwarding values read
 * beforehand back afterwards. Information and Warning write each message to both the app journal
 * and the console.
 */
using Norlelio.Core;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.ExceptionServices;
using VpnHood.Net.VpnAdapters.Abstractions;
using VpnHood.Net.VpnAdapters.LinuxTun;

namespace VeltaRex;

/// <summary>
/// VpnHood's Linux TUN adapter with its non-NAT setup narrowed to resolving the primary adapter,
/// opening the TUN device, setting its alias and bringing it up, so the host's packet forwarding
/// switches are left as they were. The vendor's network-availability handler is detached.
/// </summary>
internal sealed class NorlelioTunAdapter : LinuxTunVpnAdapter
{
    /// <summary>
    /// Tags every journal entry from this class; on the console it is left-aligned and padded to
    /// eight characters after the level letter.
    /// </summary>
    private const string Area = "adapter";

    public NorlelioTunAdapter(LinuxVpnAdapterSettings settings)
        : base(settings)
    {
        // Runs after the base constructor, so anything that constructor subscribed already exists
        // when the removal is attempted.
        DropAvailabilityWatch();
    }

    private void DropAvailabilityWatch()
    {
        var handler = VendorSteps.AvailabilityHandler;
        // Null when the method is absent or does not return void, as filtered in VendorSteps.
        if (handler is null)
        {
            Warning("vendor adapter has no NetworkChange_NetworkAvailabilityChanged — network " +
                "availability watch stays, an interface with an odd address can crash the service");
            return;
        }
        // Delegates compare by target and method, so this removes only a subscription of that same
        // method on this instance; with no match the removal silently does nothing.
        NetworkChange.NetworkAvailabilityChanged -= (NetworkAvailabilityChangedEventHandler)Delegate.CreateDelegate(
            typeof(NetworkAvailabilityChangedEventHandler), this, handler);
    }

    /// <summary>
    /// With NAT the vendor path runs unchanged; otherwise the TUN device is created and brought up
    /// through the vendor's own members without the rest of its setup.
    /// </summary>
    protected override async Task AdapterAdd(CancellationToken cancellationToken)
    {
        if (UseNat)
        {
            await base.AdapterAdd(cancellationToken).ConfigureAwait(false);
            return;
        }

        // Missing is recomputed on each access; the pattern captures the first mismatching member
        // name for the warning.
        if (VendorSteps.Missing is { } mismatch)
        {
            // A different SDK lacks a reflected member: fall back to the vendor path and put the
            // forwarding switches back afterwards.
            Warning($"vendor adapter has no {mismatch} — creating the adapter the vendor way and " +
                "restoring packet forwarding");
            await AddWithVendorAndRestoreAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        // The static method gets a null target, and its arguments are positional, so false and the
        // token must match the vendor's parameter order.
        var primaryAdapterName = await VendorSteps
            .Invoke<Task<string>>(VendorSteps.GetPrimaryAdapterName!, null, false, cancellationToken)
            .ConfigureAwait(false);
        // Written into the vendor's private field so vendor members that read it see the resolved
        // name.
        VendorSteps.PrimaryAdapterName!.SetValue(this, primaryAdapterName);

        // Called before the fd lock is taken and before a new device is opened.
        AdapterRemove();

        // The scope is disposed at the end of the block, releasing the lock even when opening the
        // device throws; Missing has already confirmed the field is a Lock.
        using (var adapterScope = ((Lock)VendorSteps.OwnTunAdapterFdLock!.GetValue(this)!).EnterScope())
        {
            // Cancellation is checked only here, before the adapter name is cleared and the device
            // opened; the open itself cannot be cancelled.
            cancellationToken.ThrowIfCancellationRequested();
            VendorSteps.Invoke<object?>(VendorSteps.ClearAdapterName!, this);
            // The returned descriptor is stored in the vendor's own field.
            VendorSteps.OwnTunAdapterFd!.SetValue(this, VendorSteps.Invoke<int>(VendorSteps.OpenTunAdapter!, null, AdapterName, false));
        }

        // A null alias skips the alias command entirely.
        if (VendorSteps.AdapterAlias!.GetValue(this) is string alias)
            await RunAsync(["link", "set", "dev", AdapterName, "alias", alias], cancellationToken).ConfigureAwait(false);
        await RunAsync(["link", "set", AdapterName, "up"], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Forwarding switches read before and written back after the vendor's own adapter setup.
    /// </summary>
    private static readonly string[] ForwardingSwitches =
    [
        "/proc/sys/net/ipv4/ip_forward",
        "/proc/sys/net/ipv6/conf/all/forwarding",
    ];

    /// <summary>
    /// Lookups run once at type initialization; each yields null instead of throwing when absent,
    /// and the null-forgiving uses in AdapterAdd rely on Missing having returned null.
    /// </summary>
    internal static class VendorSteps
    {
        private const BindingFlags Instance = BindingFlags.Instance | BindingFlags.NonPublic;
        private const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
        private static readonly Type Vendor = typeof(LinuxTunVpnAdapter);

        internal static readonly FieldInfo? PrimaryAdapterName = Vendor.GetField("_primaryAdapterName", Instance);
        internal static readonly FieldInfo? OwnTunAdapterFdLock = Vendor.GetField("_ownTunAdapterFdLock", Instance);
        internal static readonly FieldInfo? OwnTunAdapterFd = Vendor.GetField("_ownTunAdapterFd", Instance);
        internal static readonly FieldInfo? AdapterAlias = Vendor.GetField("_adapterAlias", Instance);
        internal static readonly MethodInfo? GetPrimaryAdapterName = Vendor.GetMethod("GetPrimaryAdapterName", Static);
        internal static readonly MethodInfo? ClearAdapterName = Vendor.GetMethod("ClearAdapterName", Instance);
        internal static readonly MethodInfo? OpenTunAdapter = Vendor.GetMethod("OpenTunAdapter", Static);
        /// <summary>
        /// Looked up on TunVpnAdapter with an exact parameter list; a match with a non-void return
        /// is discarded as null.
        /// </summary>
        internal static readonly MethodInfo? AvailabilityHandler = typeof(TunVpnAdapter)
            .GetMethod("NetworkChange_NetworkAvailabilityChanged", Instance,
                [typeof(object), typeof(NetworkAvailabilityEventArgs)])
            is { ReturnType: Type returnType } m && returnType == typeof(void) ? m : null;

        /// <summary>First reflected member the current vendor signature does not have.</summary>
        internal static string? Missing =>
            PrimaryAdapterName?.FieldType != typeof(string) ? "_primaryAdapterName" :
            OwnTunAdapterFdLock?.FieldType != typeof(Lock) ? "_ownTunAdapterFdLock" :
            OwnTunAdapterFd?.FieldType != typeof(int) ? "_ownTunAdapterFd" :
            AdapterAlias?.FieldType != typeof(string) ? "_adapterAlias" :
            GetPrimaryAdapterName?.ReturnType != typeof(Task<string>) ? "GetPrimaryAdapterName" :
            ClearAdapterName is null ? "ClearAdapterName" :
            OpenTunAdapter?.ReturnType != typeof(int) ? "OpenTunAdapter" :
            null;

        internal static T Invoke<T>(MethodInfo method, object? target, params object?[] args)
        {
            try
            {
                return (T)method.Invoke(target, args)!;
            }
            catch (TargetInvocationException ex) when (ex.InnerException is { } inner)
            {
                // Rethrows the vendor's own exception with its original stack trace, so callers
                // never see TargetInvocationException.
                ExceptionDispatchInfo.Throw(inner);
                throw; // unreachable: Throw always throws
            }
        }
    }

    /// <summary>
    /// Runs `ip`, reading both output streams and awaiting its exit before reading `ExitCode`.
    /// </summary>
    private static async Task<string> RunAsync(string[] args, CancellationToken cancellationToken)
    {
        var start = new ProcessStartInfo("ip")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        // ArgumentList passes each element as a separate argument with no quoting, so an alias
        // containing spaces stays one argument.
        foreach (var arg in args)
            start.ArgumentList.Add(arg);

        using var process = Process.Start(start) ?? throw new InvalidOperationException("ip не запустился");
        // Both streams are drained concurrently before waiting, so a full pipe buffer cannot stall
        // `ip` while WaitForExitAsync blocks.
        var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var error = process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
        // For args ["link", "set", "tun0", "up"] a failure throws "ip link set tun0 up: " followed
        // by the trimmed stderr.
        if (process.ExitCode != 0)
        {
            var command = string.Join(' ', args);
            throw new InvalidOperationException($"ip {command}: {(await error.ConfigureAwait(false)).Trim()}");
        }
        return await output.ConfigureAwait(false);
    }

    /// <summary>
    /// Keeps the vendor's own removal and creation path for a vendor missing a member, and puts the
    /// forwarding state back around it.
    /// </summary>
    private async Task AddWithVendorAndRestoreAsync(CancellationToken cancellationToken)
    {
        // Maps each switch path to its current value, or null when it could not be read.
        var before = ForwardingSwitches.ToDictionary(static path => path, TryRead);
        try
        {
            // Inside try so the finally restores the switches even when the base setup throws or
            // is cancelled.
            await base.AdapterAdd(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            foreach (var (path, value) in before)
                Restore(path, value);
        }
    }

    private static string? TryRead(string path)
    {
        try
        {
            // Trimming turns "1\n" into "1", so Restore can compare this value with a later read.
            return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // An unreadable switch becomes null, which Restore treats as nothing to put back.
            return null;
        }
    }

    private static void Restore(string path, string? value)
    {
        // With "0" saved and "1" read after the base setup, the write goes ahead; an equal value
        // or a null saved value returns early.
        if (value is null || TryRead(path) == value)
            return;
        try
        {
            File.WriteAllText(path, value);
            Information($"sysctl restored path={path} value={value}");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logged rather than thrown, so the remaining switch is still processed and the
            // finally block does not replace the base outcome.
            Warning($"sysctl not restored path={path} value={value} {LogFormat.Error(ex)}");
        }
    }

    private static void Information(string message)
    {
        AppJournal.Current.Info(Area, message);
        Console.WriteLine($"I {Area,-8} {message}");
    }

    private static void Warning(string message)
    {
        AppJournal.Current.Warn(Area, message);
        Console.WriteLine($"W {Area,-8} {message}");
    }
}
