#pragma warning disable CS1591 // source-generated serializer internals

using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norlelio.Core;

/// <summary>
/// Source-generated System.Text.Json context for the reflection-free little client API.
/// </summary>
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
