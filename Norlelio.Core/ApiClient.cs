using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Norlelio.Core;

/// <summary>
/// The site's internal API for the app. The account token travels in the <c>X-App-Token</c> header.
/// </summary>
public sealed class ApiClient
{
    /// <summary>
    /// Every path below is relative, so this client needs a BaseAddress; it is also the fallback
    /// base for resolving package URLs. The caller keeps ownership and this class never disposes
    /// it.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>The header that carries the account token.</summary>
    public const string TokenHeader = "X-App-Token";

    public ApiClient(HttpClient http) => _http = http;

    /// <summary>
    /// Reads and writes pass this context's JsonTypeInfo instead of reflection-based serializer
    /// options.
    /// </summary>
    private static ApiJsonContext Json => ApiJsonContext.Default;

    /// <summary>
    /// Creates a new account and returns its token.
    /// </summary>
    public async Task<string> CreateAccountAsync(CancellationToken ct = default)
    {
        // No token header here: the account does not exist yet, and the returned token is what
        // later calls send.
        using var response = await _http.PostAsync("/api/app/account", content: null, ct);
        await EnsureSuccessAsync(response, ct);

        // A JSON null body or a missing token field reaches Require as null and ends as
        // ApiException with code bad_token.
        var payload = await response.Content.ReadFromJsonAsync(Json.TokenPayload, ct);
        return Require(payload?.Token);
    }

    /// <summary>
    /// The entire state of the UI: access kind, traffic, data about the current subscription, servers and
    /// bypass state.
    /// </summary>
    public async Task<AccountState> GetStateAsync(string token, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/api/app/state");
        request.Headers.Add(TokenHeader, token);

        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);

        var payload = await response.Content.ReadFromJsonAsync(Json.StatePayload, ct);
        return ParseState(payload);
    }

    /// <summary>
    /// List of «Banks and services» ranges. Passing <paramref name="since"/> — the hash from
    /// <see cref="AccountState.BypassRangesHash"/>: <c>null</c> means «already current, nothing to
    /// download» (the server answers <c>{ unchanged: true }</c>).
    /// </summary>
    public async Task<(string[] Ranges, string Hash)?> GetBypassRangesAsync(string token,
        string? since = null, CancellationToken ct = default)
    {
        // An empty since is treated like null and asks for the full list.
        var path = string.IsNullOrEmpty(since)
            ? "/api/app/bypass/ranges"
            : "/api/app/bypass/ranges?since=" + Uri.EscapeDataString(since);
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Add(TokenHeader, token);

        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);

        // A literal JSON null body is an error here, not "unchanged".
        var payload = await response.Content.ReadFromJsonAsync(Json.BypassRangesPayload, ct)
                      ?? throw new ApiException("Сервер вернул пустой ответ", "empty_response");

        // Null only when the server says unchanged; callers keep their current list.
        if (payload.Unchanged) return null;
        // Missing ranges become an empty list, but a missing hash fails: without it the next call
        // could not ask for changes only.
        return (payload.Ranges ?? [], payload.Hash ?? throw new ApiException("Сервер не прислал отпечаток", "no_hash"));
    }

    /// <summary>
    /// Turns «Banks and services» on or off for the account identified by its token.
    /// </summary>
    public async Task SetBypassPreferenceAsync(string token, bool enabled, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Put, "/api/app/bypass/preference")
        {
            Content = JsonContent.Create(new BypassPreferencePayload { IsEnabled = enabled }, Json.BypassPreferencePayload)
        };
        request.Headers.Add(TokenHeader, token);

        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <summary>
    /// The external IP address of this device. Unauthorized — <c>GET /api/whoami</c>; <c>null</c> means unknown.
    /// The connection is closed after the request, so as not to go through a dead pooled socket;
    /// <paramref name="ct"/> cancels the wait.
    /// </summary>
    public async Task<string?> GetPublicAddressAsync(CancellationToken ct = default)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/whoami");
            // ConnectionClose also keeps this socket from being returned to the pool after the
            // request.
            request.Headers.ConnectionClose = true;
            using var response = await _http.SendAsync(request, ct);
            // Failures never throw from this method: a non-success status gives null instead of
            // going through EnsureSuccessAsync.
            if (!response.IsSuccessStatusCode) return null;

            var payload = await response.Content.ReadFromJsonAsync(Json.WhoAmIPayload, ct);
            return string.IsNullOrWhiteSpace(payload?.Ip) ? null : payload.Ip;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    private static AccountState ParseState(StatePayload? payload)
    {
        if (payload is null) throw new ApiException("Сервер вернул пустой ответ", "empty_response");

        // Access is derived from the raw status string too, so a missing access on an "active"
        // status still maps to Paid.
        var state = new AccountState
        {
            Status = ParseStatus(payload.Status),
            Access = ParseAccess(payload.Access, payload.Status),
            TrialQuota = payload.TrialQuota,
            TrialUsed = payload.TrialUsed,
            TrialResetsAt = payload.TrialResetsAt,
            SupportUnread = payload.SupportUnread,
            CanPay = payload.CanPay,
            PlanName = payload.PlanName,
            PlanCode = payload.PlanCode,
            ExpiresAt = payload.ExpiresAt,
            MaxDevices = payload.MaxDevices,
            TrafficTotal = payload.TrafficTotal,
            AccessKey = payload.AccessKey
        };

        // Nodes without a name, location or access key cannot be connected to and are skipped.
        state.Nodes = payload.Nodes?
            .Where(n => !string.IsNullOrEmpty(n.Name) && !string.IsNullOrEmpty(n.Location)
                        && !string.IsNullOrEmpty(n.AccessKey))
            .Select(n => new VpnNode
            {
                Name = n.Name!,
                CountryCode = n.CountryCode,
                City = string.IsNullOrWhiteSpace(n.City) ? null : n.City!.Trim(),
                Location = n.Location!,
                AccessKey = n.AccessKey!,
                Load = ParseLoad(n.Load),
                Masking = n.Masking,
                Bypass = n.Bypass
            })
            .ToArray() ?? [];

        // Whitespace is normalized to null so it is never sent back as a since value, which only
        // checks for null or empty.
        state.BypassRangesHash = string.IsNullOrWhiteSpace(payload.BypassRangesHash) ? null : payload.BypassRangesHash;
        state.BypassEnabled = payload.BypassEnabled;
        return state;
    }

    /// <summary>
    /// Checks the account and returns its current state.
    /// </summary>
    public async Task<AccountState> CheckAccountAsync(string token, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/app/account/check");
        request.Headers.Add(TokenHeader, token);

        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);

        // Same payload and mapping as GetStateAsync, so both return the same AccountState shape.
        var payload = await response.Content.ReadFromJsonAsync(Json.StatePayload, ct);
        return ParseState(payload);
    }

    /// <summary>
    /// Links the device to the account via a one-time code from the site: the device receives the
    /// account token.
    /// </summary>
    public async Task<string> ClaimLoginCodeAsync(string code, CancellationToken ct = default)
    {
        // Null throws ArgumentNullException and empty or blank throws ArgumentException, both
        // before any request. No token header: the code itself is the credential.
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/app/login/claim")
        {
            Content = JsonContent.Create(new LoginClaimPayload(code), Json.LoginClaimPayload)
        };
        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);

        var claimed = await response.Content.ReadFromJsonAsync(Json.TokenPayload, ct);
        return Require(claimed?.Token);
    }

    /// <summary>
    /// Deletes this device's account (<c>DELETE /api/app/account</c>).
    /// </summary>
    public async Task DeleteAccountAsync(string token, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Delete, "/api/app/account");
        request.Headers.Add(TokenHeader, token);

        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);
    }

    /// <summary>
    /// Support conversation. Passing the last <c>createdAt</c> in <paramref name="since"/> asks only for
    /// the changes; <c>null</c> means nothing has changed.
    /// </summary>
    public async Task<SupportChat?> GetSupportAsync(string token, string? since = null, CancellationToken ct = default)
    {
        var payload = await GetSupportPayloadAsync(token, since, ct);
        // Null means unchanged; the full conversation is mapped only when the server sent one.
        return payload is null ? null : SupportMapper.ToChat(payload);
    }

    internal async Task<SupportPayload?> GetSupportPayloadAsync(string token, string? since, CancellationToken ct)
    {
        var path = string.IsNullOrEmpty(since)
            ? "/api/app/support"
            : "/api/app/support?since=" + Uri.EscapeDataString(since);
        using var request = new HttpRequestMessage(HttpMethod.Get, path);
        request.Headers.Add(TokenHeader, token);

        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);

        var payload = await response.Content.ReadFromJsonAsync(Json.SupportPayload, ct)
                      ?? throw new ApiException("Сервер вернул пустой ответ", "empty_response");
        // A JSON null body throws above, so null here always means the server reported unchanged.
        return payload.Unchanged ? null : payload;
    }

    /// <summary>
    /// Sends a support message. <paramref name="clientInfo"/> is the client's diagnostic line
    /// (platform/version/model/connection). <paramref name="attachments"/> are photos/files (up to 3),
    /// sent as base64.
    /// </summary>
    public async Task<SupportMessage?> SendSupportAsync(string token, string text,
        string? clientInfo = null, IReadOnlyList<SupportAttachment>? attachments = null, CancellationToken ct = default)
    {
        // Checked before any base64 encoding or request, so an oversized list never reaches the
        // server.
        if (attachments is not null && attachments.Count > SupportAttachments.MaxPerMessage)
            throw new ArgumentException("Не больше 3 вложений", nameof(attachments));

        var payload = new SupportPostPayload
        {
            Text = text,
            ClientInfo = clientInfo,
            Attachments = attachments is { Count: > 0 }
                ? attachments.Select(a => new SupportAttachmentPayload
                    { Name = a.Name, ContentType = a.ContentType, DataBase64 = Convert.ToBase64String(a.Data) }).ToArray()
                : null
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/app/support")
        {
            Content = JsonContent.Create(payload, Json.SupportPostPayload)
        };
        request.Headers.Add(TokenHeader, token);

        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);

        // A response with a successful JSON body but unrecognizable contents: the server has accepted the
        // message, and a repeat send will double it. We treat it as «the message has been sent, confirmation unknown».
        try
        {
            // A JSON null body yields null from this read and so a null result, like an empty
            // message.
            var message = await response.Content.ReadFromJsonAsync(Json.SupportMessagePayload, ct);
            // We return the message only if there is text or at least one attachment; otherwise there is nothing to display.
            return message is { Body.Length: > 0 } or { Attachments: { Length: > 0 } }
                ? SupportMapper.ToMessage(message!)
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Downloads the attachment's bytes for display; <c>null</c> if the attachment is not found.
    /// </summary>
    public async Task<byte[]?> DownloadSupportAttachmentAsync(string token, string attachmentId,
        CancellationToken ct = default)
    {
        // Escaping keeps an id containing '/' or '?' inside one path segment.
        using var request = new HttpRequestMessage(HttpMethod.Get,
            "/api/app/support/attachments/" + Uri.EscapeDataString(attachmentId));
        request.Headers.Add(TokenHeader, token);

        using var response = await _http.SendAsync(request, ct);
        // Checked before EnsureSuccessAsync so a missing attachment is null rather than an
        // ApiException.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(response, ct);

        var payload = await response.Content.ReadFromJsonAsync(Json.SupportAttachmentPayload, ct);
        var b64 = payload?.DataBase64;
        // A missing or empty data field gives an empty array, distinct from null for not found.
        if (b64 is null || b64.Length == 0) return [];
        try { return Convert.FromBase64String(b64); }
        catch (FormatException) { throw new ApiException("Сервер прислал вложение не в base64", "bad_attachment", (int)response.StatusCode); }
    }

    /// <summary>
    /// Matching is exact and case-sensitive; "cancelled" folds into Expired, and null or unknown
    /// values become None.
    /// </summary>
    private static SubscriptionStatus ParseStatus(string? status) => status switch
    {
        "active" => SubscriptionStatus.Active,
        "expired" or "cancelled" => SubscriptionStatus.Expired,
        "blocked" => SubscriptionStatus.Blocked,
        _ => SubscriptionStatus.None
    };

    // Unknown value → no access; a missing one counts as paid for an active subscription.
    private static AccessLevel ParseAccess(string? access, string? status) => access switch
    {
        "paid" => AccessLevel.Paid,
        "free" => AccessLevel.Free,
        "" or null when status == "active" => AccessLevel.Paid,
        _ => AccessLevel.None
    };

    private static string Require(string? token)
    {
        // Every token the server hands back goes through this check before any caller can store
        // it.
        if (!AccountToken.IsValid(token))
            throw new ApiException("Сервер вернул некорректный токен", "bad_token");
        return token;
    }

    private static async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken ct)
    {
        if (response.IsSuccessStatusCode) return;

        // Failure body: { error, message }.
        // If the body is not recognizable — only the status code matters.
        var code = "http_error";
        // The fallback message carries the numeric status, e.g. 503 for a service outage.
        var message = $"Сервер ответил {(int)response.StatusCode}";

        try
        {
            // An empty or non-JSON body throws JsonException and leaves the defaults in place.
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
            var root = document.RootElement;
            // Arrays and primitives are ignored; only an object body can supply code or message.
            if (root.ValueKind == JsonValueKind.Object)
            {
                // "error" wins over "statusMessage"; non-string values of either are ignored.
                if (root.TryGetProperty("error", out var codeElement) && codeElement.ValueKind == JsonValueKind.String)
                    code = codeElement.GetString() ?? code;
                else if (root.TryGetProperty("statusMessage", out var statusElement) && statusElement.ValueKind == JsonValueKind.String)
                    code = statusElement.GetString() ?? code;

                if (root.TryGetProperty("message", out var messageElement) && messageElement.ValueKind == JsonValueKind.String)
                    message = messageElement.GetString() ?? message;
            }
        }
        catch (JsonException)
        {
        }
        catch (NotSupportedException)
        {
        }

        // Always reached on failure: code is error, statusMessage or http_error, and the status
        // code travels along.
        throw new ApiException(message, code, (int)response.StatusCode);
    }

    /// <summary>
    /// Node load: <c>high</c> and <c>down</c> are recognized, everything else is <c>normal</c>.
    /// </summary>
    private static NodeLoad ParseLoad(string? load) => load switch
    {
        "high" => NodeLoad.High,
        "down" => NodeLoad.Down,
        _ => NodeLoad.Normal
    };

    /// <summary>
    /// Payment link for the UI «Pay»: only a <c>https://t.me/</c> link is accepted.
    /// </summary>
    public async Task<string> GetPayLinkAsync(string token, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/app/telegram/code");
        request.Headers.Add(TokenHeader, token);

        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);

        var payload = await response.Content.ReadFromJsonAsync(Json.PayLinkPayload, ct);
        var link = payload?.Link;
        // Ordinal and case-sensitive; the trailing slash means the host must be exactly t.me, not
        // a longer name starting with it.
        if (string.IsNullOrEmpty(link) || !link.StartsWith("https://t.me/", StringComparison.Ordinal))
            throw new ApiException("Сервер вернул неверную ссылку на оплату", "bad_link");
        return link;
    }

    /// <summary>
    /// Personal cabinet link, obtained with the account token; only an https address is accepted.
    /// </summary>
    public async Task<string> GetCabinetLinkAsync(string token, CancellationToken ct = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/app/cabinet/link");
        request.Headers.Add(TokenHeader, token);

        using var response = await _http.SendAsync(request, ct);
        await EnsureSuccessAsync(response, ct);

        var payload = await response.Content.ReadFromJsonAsync(Json.CabinetLinkPayload, ct);
        var url = payload?.Url;
        // Only the scheme is checked, ordinally and case-sensitively; any host passes.
        if (string.IsNullOrEmpty(url) || !url.StartsWith("https://", StringComparison.Ordinal))
            throw new ApiException("Сервер вернул неверную ссылку на кабинет", "bad_link");
        return url;
    }

    // ---------------------------------------------------------------------
    // Update check
    // ---------------------------------------------------------------------

    /// <summary>
    /// The latest release version of <c>platform</c> from <c>GET /api/download</c>, a JSON manifest of the form
    /// <c>{"desktop":{"version":"1.2.3","url":"..."}}</c>; <c>null</c> means the platform is missing
    /// from the manifest or the format is different.
    /// </summary>
    public async Task<string?> GetPublishedVersionAsync(string platform, CancellationToken ct = default)
        => (await GetPublishedReleaseAsync(platform, ct))?.Version;

    /// <summary>
    /// The published release of <paramref name="platform"/>: version + the direct installer URL (the
    /// platform's <c>url</c> field; a site-relative path is resolved against the address that answered,
    /// otherwise only an absolute https address is accepted). <c>null</c> — there is no release for the
    /// platform (no <c>version</c>).
    /// </summary>
    public async Task<PublishedRelease?> GetPublishedReleaseAsync(string platform, CancellationToken ct = default)
    {
        // No token header: the release manifest is fetched without an account.
        using var response = await _http.GetAsync("/api/download", ct);
        await EnsureSuccessAsync(response, ct);

        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var document = await JsonDocument.ParseAsync(stream, cancellationToken: ct);
        // Property lookup is case-sensitive, so platform must match the manifest key exactly.
        // Without a string version the result is null even if url is present.
        if (!document.RootElement.TryGetProperty(platform, out var entry) || entry.ValueKind != JsonValueKind.Object
            || !entry.TryGetProperty("version", out var version) || version.ValueKind != JsonValueKind.String)
            return null;

        Uri? package = null;
        if (entry.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String)
        {
            // RequestUri reflects the final address after redirects, so a relative url resolves
            // against the host that served the manifest.
            var answered = response.RequestMessage?.RequestUri ?? _http.BaseAddress;
            // A relative base cannot resolve anything, so the release is reported without a
            // package URL.
            if (answered is not null && answered.IsAbsoluteUri)
                package = PackageUrlOf(answered, url.GetString());
        }
        // GetString cannot be null here because the kind was checked to be String.
        return new PublishedRelease(version.GetString()!, package);
    }

    /// <summary>
    /// An absolute https address for the package URL. <c>null</c> — the field is missing or the format is
    /// different: then a new release is reported without a package address.
    /// </summary>
    private static Uri? PackageUrlOf(Uri answered, string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // "//host/path" is excluded because it would resolve to another host; a path such as
        // /files/setup.exe keeps the answering scheme and host.
        if (url.StartsWith('/') && !url.StartsWith("//"))     // site-relative
            return Uri.TryCreate(answered, url, out var relative) ? relative : null;
        // Absolute addresses with any scheme but https, such as http or ftp, give null.
        return Uri.TryCreate(url, UriKind.Absolute, out var absolute) && absolute.Scheme == Uri.UriSchemeHttps
            ? absolute
            : null;
    }
}

/// <summary>The latest release of the platform: the version and the address of the installer (if the site gave one).</summary>
public sealed record PublishedRelease(string Version, Uri? PackageUrl);
