/*
 * Records that System.Text.Json fills from the API's JSON bodies, matched by the JsonPropertyName
 * names. SupportPayload nests SupportMessagePayload items, each with SupportAttachmentInfoPayload
 * items, and StatePayload nests NodePayload items. Reference and nullable members stay null when
 * their field is missing, while plain value types such as int, long, bool and DateTimeOffset fall
 * back to their defaults.
 */
using System;
using System.Text.Json.Serialization;

namespace Norlelio.Core;

/// <summary>
/// Holds a link and a code with an optional expiry; ExpiresAt stays null when the JSON omits it or
/// sends null.
/// </summary>
internal sealed record PayLinkPayload
{
    [JsonPropertyName("link")]
    public string? Link { get; init; }

    [JsonPropertyName("code")]
    public string? Code { get; init; }

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; init; }
}

internal sealed record SupportPayload
{
    [JsonPropertyName("greeting")]
    public string? Greeting { get; init; }

    /// <summary>
    /// A non-nullable int, so a missing "unread" field reads as 0, the same as an explicit zero.
    /// </summary>
    [JsonPropertyName("unread")]
    public int Unread { get; init; }

    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("messages")]
    public SupportMessagePayload[]? Messages { get; init; }

    [JsonPropertyName("version")]
    public string? Version { get; init; }

    /// <summary>
    /// Defaults to false when the field is absent.
    /// </summary>
    [JsonPropertyName("unchanged")]
    public bool Unchanged { get; init; }
}

internal sealed record SupportMessagePayload
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("author")]
    public string? Author { get; init; }

    [JsonPropertyName("body")]
    public string? Body { get; init; }

    /// <summary>
    /// Not nullable, so a missing "createdAt" yields default(DateTimeOffset) rather than null, and
    /// callers cannot tell it from a real timestamp by a null check.
    /// </summary>
    [JsonPropertyName("createdAt")]
    public DateTimeOffset CreatedAt { get; init; }

    [JsonPropertyName("authorName")]
    public string? AuthorName { get; init; }

    [JsonPropertyName("attachments")]
    public SupportAttachmentInfoPayload[]? Attachments { get; init; }
}

internal sealed record SupportAttachmentInfoPayload
{
    [JsonPropertyName("id")]
    public string? Id { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("contentType")]
    public string? ContentType { get; init; }

    /// <summary>
    /// A long, so sizes above int range fit; a missing field reads as 0.
    /// </summary>
    [JsonPropertyName("size")]
    public long Size { get; init; }
}

internal sealed record StatePayload
{
    [JsonPropertyName("status")]
    public string? Status { get; init; }

    [JsonPropertyName("access")]
    public string? Access { get; init; }

    /// <summary>
    /// A missing "trialQuota" or "trialUsed" field reads as 0.
    /// </summary>
    [JsonPropertyName("trialQuota")]
    public long TrialQuota { get; init; }

    [JsonPropertyName("trialUsed")]
    public long TrialUsed { get; init; }

    [JsonPropertyName("trialResetsAt")]
    public DateTimeOffset? TrialResetsAt { get; init; }

    [JsonPropertyName("supportUnread")]
    public int SupportUnread { get; init; }

    [JsonPropertyName("canPay")]
    public bool CanPay { get; init; }

    [JsonPropertyName("planName")]
    public string? PlanName { get; init; }

    [JsonPropertyName("planCode")]
    public string? PlanCode { get; init; }

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset? ExpiresAt { get; init; }

    [JsonPropertyName("maxDevices")]
    public int MaxDevices { get; init; }

    [JsonPropertyName("trafficTotal")]
    public long TrafficTotal { get; init; }

    [JsonPropertyName("accessKey")]
    public string? AccessKey { get; init; }

    [JsonPropertyName("nodes")]
    public NodePayload[]? Nodes { get; init; }

    [JsonPropertyName("bypassRangesHash")]
    public string? BypassRangesHash { get; init; }

    /// <summary>
    /// Nullable, unlike CanPay, so an absent field stays null and can be told apart from an
    /// explicit false.
    /// </summary>
    [JsonPropertyName("bypassEnabled")]
    public bool? BypassEnabled { get; init; }
}
