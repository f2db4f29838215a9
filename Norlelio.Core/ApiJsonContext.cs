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
