// Stand-in for the product's HTTP API server: accounts, login codes and support chats, kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ApiServer;

public sealed class Account
{
    public required string Token { get; init; }

    /// <summary>free, paid, expired or blocked. Only an operator call makes an account paid.</summary>
    public string Access { get; set; } = "free";
    public string? PlanName { get; set; }
    public string? PlanCode { get; set; }
    public DateTimeOffset? ExpiresAt { get; set; }
    public long TrialQuota { get; set; }
    public long TrialUsed { get; set; }
    public DateTimeOffset? TrialResetsAt { get; set; }
    public bool? BypassEnabled { get; set; }
    public Chat Chat { get; } = new();
}

public sealed class Chat
{
    public List<Message> Messages { get; } = [];
    public string Status { get; set; } = "open";
    public long Version { get; set; }

    /// <summary>How many messages the client has fetched; operator and announcement messages after it are unread.</summary>
    public int Fetched { get; set; }
    public int Unread => Messages.Skip(Fetched).Count(m => m.Author != "client");
}

public sealed record Message(string Id, string Author, string Body, DateTimeOffset CreatedAt, string? AuthorName,
    Attachment[] Attachments, string? ClientInfo = null);

public sealed record Attachment(string Id, string Name, string ContentType, byte[] Data);

public sealed record PostedAttachment(string? Name, string? ContentType, string? DataBase64);

public sealed class Store
{
    private const string Alphanumerics = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
    private const int MaxAttachments = 3;

    private static readonly Dictionary<string, int> AttachmentLimits = new(StringComparer.OrdinalIgnoreCase)
    {
        ["text/plain"] = 256 * 1024, ["image/jpeg"] = 2 * 1024 * 1024, ["image/png"] = 2 * 1024 * 1024
    };

    private readonly Lock _gate = new();
    private readonly StandSettings _settings;
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (string Token, DateTimeOffset ExpiresAt)> _loginCodes = new(StringComparer.Ordinal);
    private readonly string _accountKey;
    private readonly object[] _nodes;
    private long _changes;

    public Store(StandSettings settings)
    {
        _settings = settings;
        _accountKey = AccessKey("Auto", settings.DefaultEndpoint(), settings.HostName);
        _nodes = settings.Nodes.Select(n => (object)new
        {
            n.Name, n.Load, n.Masking, n.Bypass, n.CountryCode, n.City, n.Location,
            accessKey = AccessKey(n.Name, n.Endpoint ?? settings.DefaultEndpoint(), $"{n.Location}.{settings.HostName}")
        }).ToArray();
        var joined = string.Join('\n', settings.BypassRanges);
        BypassHash = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(joined)))[..16];
    }

    public string BypassHash { get; }

    /// <summary>The key format Core's NodeProbe reads: "vh://" + base64 of JSON with "ser.ep" and "ser.hname".</summary>
    private string AccessKey(string name, string endpoint, string hostName) => "vh://" + Convert.ToBase64String(
        JsonSerializer.SerializeToUtf8Bytes(new { name, ser = new { ep = new[] { endpoint }, hname = hostName }, dns = _settings.Dns }));

    private static string Random(int length) => RandomNumberGenerator.GetString(Alphanumerics, length);

    public Account Create()
    {
        lock (_gate)
        {
            var token = Random(12);
            while (_accounts.ContainsKey(token)) token = Random(12);
            var account = new Account
            {
                Token = token,
                TrialQuota = _settings.TrialQuota,
                TrialResetsAt = _settings.TrialResetDays > 0 ? DateTimeOffset.UtcNow.AddDays(_settings.TrialResetDays) : null
            };
            account.Chat.Version = ++_changes;
            return _accounts[token] = account;
        }
    }

    public Account? Find(string? token)
    {
        lock (_gate) return string.IsNullOrEmpty(token) ? null : _accounts.GetValueOrDefault(token);
    }

    public object StateOf(Account a)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            if (a.Access == "paid" && a.ExpiresAt <= now) a.Access = "expired";
            while (a.TrialResetsAt <= now)
            {
                a.TrialUsed = 0;
                a.TrialResetsAt = a.TrialResetsAt.Value.AddDays(_settings.TrialResetDays);
            }

            var free = a.Access == "free";
            var entitled = a.Access == "paid" || (free && (a.TrialQuota == 0 || a.TrialUsed < a.TrialQuota));
            return new
            {
                status = a.Access is "paid" or "free" ? "active" : a.Access,
                access = a.Access is "paid" or "free" ? a.Access : "none",
                trialQuota = free ? a.TrialQuota : (long?)null,
                trialUsed = free ? a.TrialUsed : (long?)null,
                trialResetsAt = free ? a.TrialResetsAt : null,
                supportUnread = a.Chat.Unread,
                canPay = a.Access != "blocked",
                a.PlanName, a.PlanCode, a.ExpiresAt,
                accessKey = entitled ? _accountKey : null,
                bypassRangesHash = _settings.BypassRanges.Length > 0 ? BypassHash : null,
                bypassEnabled = a.BypassEnabled,
                nodes = entitled ? _nodes : []
            };
        }
    }

    public void SetBypass(Account a, bool enabled)
    {
        lock (_gate) a.BypassEnabled = enabled;
    }

    // ---- login codes ----

    public object IssueLoginCode(Account a)
    {
        lock (_gate)
        {
            var code = Random(10);
            var expiresAt = DateTimeOffset.UtcNow.AddMinutes(_settings.LoginCodeMinutes);
            _loginCodes[code] = (a.Token, expiresAt);
            return new { code, expiresAt };
        }
    }

    /// <summary>A code works once; an unknown, used or expired one gives null.</summary>
    public string? Claim(string? code)
    {
        lock (_gate)
            return code is not null && _loginCodes.Remove(code, out var entry)
                   && entry.ExpiresAt > DateTimeOffset.UtcNow && _accounts.ContainsKey(entry.Token)
                ? entry.Token
                : null;
    }

    // ---- support ----

    public static object View(Message m) => new
    {
        id = m.Id, author = m.Author, body = m.Body, createdAt = m.CreatedAt, authorName = m.AuthorName,
        attachments = m.Attachments.Select(x => new { x.Id, x.Name, x.ContentType, size = (long)x.Data.Length }).ToArray()
    };

    /// <summary>The whole chat, or {"unchanged":true} for an equal since. Fetching marks the messages read.</summary>
    public object Chat(Account a, string? since, string lang)
    {
        lock (_gate)
        {
            var chat = a.Chat;
            var version = chat.Version.ToString();
            if (since == version) return new { unchanged = true };
            var unread = chat.Unread;
            chat.Fetched = chat.Messages.Count;
            return new
            {
                greeting = Greeting(lang), unread, status = chat.Status, version, unchanged = false,
                messages = chat.Messages.Select(View).ToArray()
            };
        }
    }

    private string Greeting(string lang)
    {
        var g = _settings.Greeting;
        return g.GetValueOrDefault(lang) ?? g.GetValueOrDefault(lang.Split('-')[0]) ?? g.GetValueOrDefault("en") ?? "";
    }

    /// <summary>Stores a client message; the error is a code for <see cref="Errors"/>.</summary>
    public (object? Message, string? Error) Post(Account a, string? text, string? clientInfo, PostedAttachment[]? files)
    {
        files ??= [];
        if (files.Length > MaxAttachments) return (null, "bad_attachment");
        var attachments = new List<Attachment>();
        foreach (var f in files)
        {
            var mediaType = f.ContentType?.Split(';')[0].Trim() ?? "";
            if (string.IsNullOrWhiteSpace(f.Name) || !AttachmentLimits.TryGetValue(mediaType, out var limit))
                return (null, "bad_attachment");
            byte[] data;
            try { data = Convert.FromBase64String(f.DataBase64 ?? ""); }
            catch (FormatException) { return (null, "bad_attachment"); }
            if (data.Length > limit) return (null, "bad_attachment");
            attachments.Add(new Attachment(Guid.NewGuid().ToString("D"), f.Name, f.ContentType!, data));
        }

        if (string.IsNullOrWhiteSpace(text) && attachments.Count == 0) return (null, "empty_message");
        return (Add(a, "client", text ?? "", null, [.. attachments], clientInfo), null);
    }

    /// <summary>An operator reply or an announcement; a reply marks the chat answered.</summary>
    public object Reply(Account a, string author, string body, string? authorName) =>
        Add(a, author, body, authorName ?? _settings.OperatorName, [], null);

    private object Add(Account a, string author, string body, string? authorName, Attachment[] attachments, string? clientInfo)
    {
        lock (_gate)
        {
            var message = new Message(Guid.NewGuid().ToString("N"), author, body, DateTimeOffset.UtcNow, authorName,
                attachments, clientInfo);
            a.Chat.Messages.Add(message);
            if (author != "announcement") a.Chat.Status = author == "client" ? "open" : "answered";
            a.Chat.Version = ++_changes;
            return View(message);
        }
    }

    public Attachment? FindAttachment(Account a, string id)
    {
        lock (_gate)
            return a.Chat.Messages.SelectMany(m => m.Attachments)
                .FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    // ---- operator ----

    public void SetAccess(Account a, string access, string? planName, string? planCode, DateTimeOffset? expiresAt, int? days)
    {
        lock (_gate)
        {
            var now = DateTimeOffset.UtcNow;
            a.Access = access;
            if (access == "paid")
            {
                a.PlanName = planName ?? "Standard";
                a.PlanCode = planCode ?? "standard";
                a.ExpiresAt = expiresAt ?? now.AddDays(days ?? 30);
            }
            else if (access == "free")
            {
                (a.PlanName, a.PlanCode, a.ExpiresAt) = (null, null, null);
            }
            else if (access == "expired" && !(a.ExpiresAt <= now))
            {
                a.ExpiresAt = now;
            }
        }
    }

    public void SetTrial(Account a, long? used, long? quota)
    {
        lock (_gate)
        {
            a.TrialUsed = used ?? a.TrialUsed;
            a.TrialQuota = quota ?? a.TrialQuota;
        }
    }

    public object OperatorView(Account a)
    {
        var state = StateOf(a);
        lock (_gate)
            return new
            {
                token = a.Token, state, chat = new
                {
                    status = a.Chat.Status, version = a.Chat.Version.ToString(), unread = a.Chat.Unread,
                    messages = a.Chat.Messages.Select(m => new { message = View(m), clientInfo = m.ClientInfo }).ToArray()
                }
            };
    }
}
