using System.Diagnostics;

namespace Norlelio.Tests;

/// <summary>
/// For tests that change the firewall or the interfaces: they run only as root in a
/// network namespace other than the host's (the test run goes under unshare --net).
/// </summary>
internal static class Netns
{
    /// <remarks>
    /// Safe when an ancestor (other than pid 1, which may sit anywhere) is in another network
    /// namespace: the run, or the shell it came from, went into one of its own.
    /// </remarks>
    public static void Require()
    {
        var own = NetOf("self");
        var inner = false;
        for (var pid = ParentOf("self"); pid > 1 && !inner; pid = ParentOf($"{pid}"))
            inner = NetOf($"{pid}") is { } net && net != own;
        Assert.SkipUnless(inner, "needs root inside a network namespace of its own: unshare --net");
    }

    private static string? NetOf(string pid)
    {
        try { return new FileInfo($"/proc/{pid}/ns/net").LinkTarget; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    private static int ParentOf(string pid)
    {
        try { return int.Parse(File.ReadLines($"/proc/{pid}/status").First(l => l.StartsWith("PPid:"))[5..]); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 0; }
    }

    /// <summary>Runs a tool (nft, ip) and returns what it printed; a failure fails the test.</summary>
    public static string Run(string tool, params string[] arguments)
    {
        var start = new ProcessStartInfo(tool, arguments) { RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, $"{tool} {string.Join(' ', arguments)}: {error}");
        return output;
    }

    public static string Ruleset() => Run("nft", "list", "ruleset");
}
