/*
 * Records that fix the JSON shape of data exchanged or cached, with each property bound to a
 * camelCase key through System.Text.Json attributes. They hold data only, with no logic.
 * BypassCacheFile repeats the hash and ranges fields of BypassRangesPayload and adds a token, and
 * SupportCacheFile pairs a token with a chat object.
 */
using System.Text.Json.Serialization;

namespace Norlelio.Core;

internal sealed record BypassRangesPayload
{
    [JsonPropertyName("hash")]
    public string Hash { get; init; }

    [JsonPropertyName("unchanged")]
    public bool Unchanged { get; init; }

    [JsonPropertyName("ranges")]
    public string[] Ranges { get; init; }
}

internal sealed record BypassPreferencePayload
{
    [JsonPropertyName("isEnabled")]
    public bool IsEnabled { get; init; }
}

internal sealed record BypassCacheFile
{
    [JsonPropertyName("token")]
    public string Token { get; init; }

    [JsonPropertyName("hash")]
    public string Hash { get; init; }

    [JsonPropertyName("ranges")]
    public string[] Ranges { get; init; }
}

internal sealed record WhoAmIPayload
{
    [JsonPropertyName("ip")]
    public string Ip { get; init; }
}

internal sealed record NodePayload
{
    [JsonPropertyName("name")]
    public string Name { get; init; }

    /// <summary>
    /// Load is kept as text, so any numeric use needs parsing by the reader.
    /// </summary>
    [JsonPropertyName("load")]
    public string Load { get; init; }

    [JsonPropertyName("masking")]
    public bool Masking { get; init; }

    [JsonPropertyName("bypass")]
    public bool Bypass { get; init; }

    [JsonPropertyName("countryCode")]
    public string CountryCode { get; init; }

    [JsonPropertyName("city")]
    public string City { get; init; }

    [JsonPropertyName("location")]
    public string Location { get; init; }

    [JsonPropertyName("accessKey")]
    public string AccessKey { get; init; }
}

internal sealed record CabinetLinkPayload
{
    [JsonPropertyName("url")]
    public string Url { get; init; }
}

internal sealed record SupportPostPayload
{
    /// <summary>
    /// Because Text is required, an object initializer must set it, and System.Text.Json fails
    /// deserialization when the key is absent.
    /// </summary>
    [JsonPropertyName("text")]
    public required string Text { get; init; }

    [JsonPropertyName("clientInfo")]
    public string ClientInfo { get; init; }

    /// <summary>
    /// A null Attachments is left out of the written JSON entirely rather than written as null,
    /// while an empty array is still written.
    /// </summary>
    [JsonPropertyName("attachments")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public SupportAttachmentPayload[]? Attachments { get; init; }
}

internal sealed record SupportAttachmentPayload
{
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    [JsonPropertyName("contentType")]
    public required string ContentType { get; init; }

    /// <summary>
    /// The attachment bytes are carried as Base64 text so they fit in a JSON string.
    /// </summary>
    [JsonPropertyName("dataBase64")]
    public required string DataBase64 { get; init; }
}

internal sealed record SupportCacheFile
{
    [JsonPropertyName("token")]
    public string Token { get; init; }

    [JsonPropertyName("chat")]
    public SupportPayload Chat { get; init; }
}
