using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norlelio.Core;

[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
[JsonSerializable(typeof(TokenPayload))]
[JsonSerializable(typeof(LoginClaimPayload))]
[JsonSerializable(typeof(PayLinkPayload))]
[JsonSerializable(typeof(CabinetLinkPayload))]
[JsonSerializable(typeof(SupportPayload))]
[JsonSerializable(typeof(SupportCacheFile))]
[JsonSerializable(typeof(SupportMessagePayload))]
[JsonSerializable(typeof(SupportAttachmentInfoPayload))]
[JsonSerializable(typeof(SupportPostPayload))]
[JsonSerializable(typeof(SupportAttachmentPayload))]
[JsonSerializable(typeof(StatePayload))]
[JsonSerializable(typeof(BypassRangesPayload))]
[JsonSerializable(typeof(BypassPreferencePayload))]
[JsonSerializable(typeof(BypassCacheFile))]
[JsonSerializable(typeof(WhoAmIPayload))]
[JsonSerializable(typeof(NodePayload))]
internal sealed partial class ApiJsonContext : JsonSerializerContext;
/// <summary>
/// Each payload needs a JsonSerializable entry on ApiJsonContext; the explicit "token" name keeps
/// the wire field fixed even if the property is renamed.
/// </summary>
internal sealed record TokenPayload(
    [property: JsonPropertyName("token")] string Token);

/// <summary>
/// The attribute, not the Web camel-case policy, fixes the wire name "code".
/// </summary>
internal sealed record LoginClaimPayload(
    [property: JsonPropertyName("code")] string Code);
