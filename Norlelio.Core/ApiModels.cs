/*
 * Two records that System.Text.Json maps to JSON objects with lowercase keys.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Norlelio.Core;

/// <summary>
/// Serializes as {"token": ...}.
/// </summary>
internal sealed record TokenPayload(
    [property: JsonPropertyName("token")] string Token);

/// <summary>
/// Serializes as {"code": ...}.
/// </summary>
internal sealed record LoginClaimPayload(
    [property: JsonPropertyName("code")] string Code);
