namespace Norlelio.Core;

using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Source-gen контекст для всех API-DTO ядра. Positional record'ы —
/// обычные классы с object-инициализатором, сам ctor не используется.</summary>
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
[JsonSourceGenerationOptions(JsonSerializerDefaults.Web)]
internal sealed partial class ApiJsonContext : JsonSerializerContext
{
}
