using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CaltaTor.Core;

/// <summary>
/// Lenient readers over JSON rows: a missing key, a JSON null or a value of another type gives the
/// fallback instead of throwing.
/// </summary>
public static class Json
{
    /// <summary>
    /// Builds an object in the given key order. Nodes are taken as they are (callers clone nodes
    /// that already have a parent); any other value is serialized.
    /// </summary>
    public static JsonObject Obj(params (string Name, object? Value)[] values)
    {
        var result = new JsonObject();
        foreach (var (name, value) in values)
            result[name] = value switch { null => null, JsonNode node => node, _ => JsonSerializer.SerializeToNode(value, value.GetType()) };
        return result;
    }

    private static JsonValue? Value(JsonNode? node, string key) => node is JsonObject item && item.TryGetPropertyValue(key, out var value) ? value as JsonValue : null;

    public static string Text(this JsonNode? node, string key, string fallback = "")
    {
        var value = Value(node, key);
        if (value is null) return fallback;
        if (value.TryGetValue<string>(out var text)) return text;
        return value.GetValueKind() is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False ? value.ToJsonString() : fallback;
    }

    public static bool Flag(this JsonNode? node, string key, bool fallback = false) =>
        Value(node, key) is { } value && value.GetValueKind() is JsonValueKind.True or JsonValueKind.False ? value.GetValue<bool>() : fallback;

    public static double Number(this JsonNode? node, string key, double fallback = 0)
    {
        var value = Value(node, key);
        if (value is null) return fallback;
        if (value.GetValueKind() == JsonValueKind.Number) return value.GetValue<double>();
        return value.TryGetValue<string>(out var text) && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : fallback;
    }

    /// <summary>
    /// The canonical lowercase hyphenated form of a GUID, so ids compare with ==; anything that
    /// is not a GUID, the empty string included, becomes "".
    /// </summary>
    public static string Id(string value) => Guid.TryParse(value, out var id) ? id.ToString("D") : "";
}
