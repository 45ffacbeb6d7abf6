using System.Text.Json;
using System.Text.Json.Serialization;

namespace Game.Shared;

/// <summary>How a NetMsg (and every other JSON this game sends) is written: camelCase, and a field left
/// at its default is not written at all.</summary>
public static class Wire
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingDefault,
    };

    public static byte[] Encode(NetMsg m) => JsonSerializer.SerializeToUtf8Bytes(m, Json);

    /// <summary>A message as it came in; JsonException when it is not one.</summary>
    public static NetMsg Decode(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<NetMsg>(json, Json) ?? throw new JsonException("An empty message.");
}
