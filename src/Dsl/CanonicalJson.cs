using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Dsl;

/// <summary>
/// One text form for a JSON value: object keys in ordinal order and numbers as plain
/// decimals, so equal values always give equal text.
/// </summary>
public static class CanonicalJson
{
    /// <summary>True only for a JSON number that fits a decimal.</summary>
    public static bool TryGetDecimal(JsonValue value, out decimal number)
    {
        ArgumentNullException.ThrowIfNull(value);
        number = 0;
        // The JSON text is parsed rather than the stored CLR value read, so an int, a double and a
        // parsed element all answer alike.
        return value.GetValueKind() == JsonValueKind.Number
            && decimal.TryParse(value.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture, out number);
    }

    /// <summary>Invariant, with no exponent and no trailing zeros: 12.50 gives "12.5".</summary>
    public static string FormatNumber(decimal number) =>
        number.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>The canonical JSON text of a node; null gives "null".</summary>
    public static string Serialize(JsonNode? node, bool indented = false)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Indented = indented,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            Write(writer, node);
        }

        return System.Text.Encoding.UTF8.GetString(stream.ToArray());
    }

    private static void Write(Utf8JsonWriter writer, JsonNode? node)
    {
        switch (node)
        {
            case null:
                writer.WriteNullValue();
                break;
            case JsonObject obj:
                writer.WriteStartObject();
                foreach (var property in obj.OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(property.Key);
                    Write(writer, property.Value);
                }

                writer.WriteEndObject();
                break;
            case JsonArray array:
                writer.WriteStartArray();
                foreach (var item in array)
                {
                    Write(writer, item);
                }

                writer.WriteEndArray();
                break;
            case JsonValue value when TryGetDecimal(value, out var number):
                writer.WriteRawValue(FormatNumber(number));
                break;
            default:
                node.WriteTo(writer);
                break;
        }
    }
}
