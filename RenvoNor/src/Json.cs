using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace RenvoNor;

/// <summary>
/// Reads JSON into plain values: objects become Dictionary&lt;string, object&gt;, arrays object[],
/// numbers int, long or decimal (the smallest that holds them), and true, false and null stay as
/// they are. The catalogue and the converter lines are read this way.
/// </summary>
internal static class Json
{
    /// <summary>Invalid JSON, or a document that is not an object, is an InvalidDataException.</summary>
    internal static Dictionary<string, object> Parse(string text)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("The JSON document is not an object.");
            return (Dictionary<string, object>)Value(document.RootElement)!;
        }
        catch (JsonException error) { throw new InvalidDataException("The JSON document is invalid.", error); }
    }

    /// <summary>A missing or null value is the empty string; anything else is its invariant text.</summary>
    internal static string Text(Dictionary<string, object> row, string key) =>
        row != null && row.TryGetValue(key, out object? value) && value != null ? Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? "" : "";

    static object? Value(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => element.EnumerateObject().Aggregate(new Dictionary<string, object>(StringComparer.Ordinal), (row, property) => { row[property.Name] = Value(property.Value)!; return row; }),
        JsonValueKind.Array => element.EnumerateArray().Select(Value).ToArray(),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt32(out int small) ? small : element.TryGetInt64(out long large) ? (object)large : element.GetDecimal(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null
    };
}
