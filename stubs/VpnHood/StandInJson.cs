// Stand-in for the VPN engine library: the JSON its files and messages are written in.
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VpnHood;

internal static class StandInJson
{
    public static readonly JsonSerializerOptions Options = new() { Converters = { new IpAddressConverter() } };

    /// <summary>The document, or null when it is missing, half written or of another shape.</summary>
    public static T? TryRead<T>(string path) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllBytes(path), Options);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Written in place, so a file keeps the owner and mode it was given.</summary>
    public static void Write<T>(string path, T value) =>
        File.WriteAllBytes(path, JsonSerializer.SerializeToUtf8Bytes(value, Options));

    /// <summary>An address as its text.</summary>
    private sealed class IpAddressConverter : JsonConverter<IPAddress>
    {
        public override IPAddress Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            IPAddress.Parse(reader.GetString()!);

        public override void Write(Utf8JsonWriter writer, IPAddress value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString());
    }
}
