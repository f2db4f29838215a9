using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Norlelio.Tests.App;

/// <summary>
/// The API stand-in (stubs/ApiServer, built with the solution) run as a child process on a free
/// loopback port, with its node listener on another.
/// </summary>
public sealed class ApiStand : IAsyncLifetime
{
    Process? _process;

    public Uri Url { get; private set; } = null!;

    /// <summary>The stand-in's request lines ("Request starting HTTP/1.1 GET http://…/path?query …").</summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> Requests { get; } = new();

    public async ValueTask InitializeAsync()
    {
        var dll = FindServer();
        Url = new Uri($"http://127.0.0.1:{FreePort()}");
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Path.GetDirectoryName(dll)!,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in new[] { dll, "--urls", Url.ToString().TrimEnd('/'), "--Stand:NodePort", FreePort().ToString(),
                     "--Logging:LogLevel:Microsoft.AspNetCore.Hosting.Diagnostics", "Information" })
            start.ArgumentList.Add(arg);
        _process = Process.Start(start)!;
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data?.Contains("Request starting") == true) Requests.Enqueue(e.Data);
        };
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (true)
        {
            try
            {
                if ((await http.GetAsync(new Uri(Url, "/api/whoami"))).StatusCode == HttpStatusCode.OK) return;
            }
            catch (HttpRequestException) { }
            catch (TaskCanceledException) { }
            if (_process.HasExited || DateTime.UtcNow > until)
                throw new InvalidOperationException("the API stand-in did not come up at " + Url);
            await Task.Delay(200);
        }
    }

    public ValueTask DisposeAsync()
    {
        if (_process is { HasExited: false }) _process.Kill(entireProcessTree: true);
        _process?.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>An account made on the operator side, as another device would have it.</summary>
    public async Task<string> CreateAccountAsync()
    {
        using var http = new HttpClient();
        var answer = await http.PostAsync(new Uri(Url, "/operator/accounts"), null);
        answer.EnsureSuccessStatusCode();
        using var json = System.Text.Json.JsonDocument.Parse(await answer.Content.ReadAsStringAsync());
        return json.RootElement.GetProperty("token").GetString()!;
    }

    /// <summary>An operator route under /operator/accounts/{token}, e.g. ("GET", "") for the account's state
    /// and chat, ("POST", "/messages") for a reply, ("PUT", "/access") for its access.</summary>
    public async Task<System.Text.Json.JsonElement> OperatorAsync(string token, string method, string path, object? body = null)
    {
        using var http = new HttpClient();
        using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(Url, $"/operator/accounts/{token}{path}"))
        {
            Content = body is null ? null : System.Net.Http.Json.JsonContent.Create(body),
        };
        var answer = await http.SendAsync(request);
        answer.EnsureSuccessStatusCode();
        return System.Text.Json.JsonDocument.Parse(await answer.Content.ReadAsStringAsync()).RootElement.Clone();
    }

    static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    // The build configuration of this test assembly picks the stand-in's output folder.
    static string FindServer()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Norlelio.slnx"))) dir = dir.Parent;
        if (dir is null) throw new InvalidOperationException("repository root not found");
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        var dll = Path.Combine(dir.FullName, "stubs", "ApiServer", "bin", configuration, "net10.0", "ApiServer.dll");
        return File.Exists(dll) ? dll : throw new FileNotFoundException("build stubs/ApiServer first", dll);
    }
}
