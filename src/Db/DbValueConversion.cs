using System.Data;
using System.Globalization;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;
using Verdict.RuleEngine.Execution.Expressions;

namespace Verdict.RuleEngine.Connectors.Db;

/// <summary>
/// Converts rule-value parameters to database parameters and result cells back to rule values. Column
/// <c>type</c> coerces the value; null stays null; strings/numbers/booleans/dates map to natural DB types;
/// anything else (object/list) is mapped as JSON text.
/// </summary>
public static class DbValueConversion
{
    /// <summary>
    /// Converts a rule value to a parameter value for column type <paramref name="type"/>. A JSON
    /// null and a C# null both become DBNull, so the provider sends SQL NULL rather than omitting
    /// the parameter.
    /// </summary>
    public static object ToDb(JsonValue value, FieldType type)
    {
        if (value == null || value.GetValueKind() == System.Text.Json.JsonValueKind.Null)
        {
            return DBNull.Value;
        }

        switch (type)
        {
            case FieldType.String:
                // Non-string values in a string column are sent as their canonical JSON text, so 5
                // becomes "5" and an object becomes its serialized form.
                return value.GetValueKind() == System.Text.Json.JsonValueKind.String
                    ? value.GetValue<string>()
                    : CanonicalJson.Serialize(value);
            case FieldType.Number:
                if (CanonicalJson.TryGetDecimal(value, out decimal number))
                {
                    return number;
                }
                // A numeric string such as "1.5e2" is accepted and parsed invariantly to 150, so
                // comma-decimal cultures never change the result.
                if (value.GetValueKind() == System.Text.Json.JsonValueKind.String
                    && decimal.TryParse(value.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out decimal parsed))
                {
                    return parsed;
                }
                throw new ConnectorException($"Parameter value '{value.ToJsonString()}' is not a number.");
            case FieldType.Boolean:
                switch (value.GetValueKind())
                {
                    case System.Text.Json.JsonValueKind.True: return true;
                    case System.Text.Json.JsonValueKind.False: return false;
                    // Only "true" or "false", in any letter case, are accepted; "1" or "yes" fall
                    // through to the error.
                    case System.Text.Json.JsonValueKind.String when bool.TryParse(value.GetValue<string>(), out bool boolParsed): return boolParsed;
                    default: throw new ConnectorException($"Parameter value '{value.ToJsonString()}' is not a boolean.");
                }
            case FieldType.Date:
                string text = value.GetValueKind() == System.Text.Json.JsonValueKind.String ? value.GetValue<string>() : value.ToJsonString();
                // A plain yyyy-MM-dd value stays a DateOnly, so ToDbType declares it as Date.
                // Anything with a time goes through RuleValue and becomes UTC DateTime.
                if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly dateOnly))
                {
                    return dateOnly;
                }
                if (RuleValue.TryParseDate(text, out System.DateTimeOffset date))
                {
                    return date.UtcDateTime;
                }
                throw new ConnectorException($"Parameter value '{text}' is not an ISO-8601 date.");
            default:
                // Object and list values, and any other field type, are stored as canonical JSON
                // text; ToDbType maps them to String.
                return CanonicalJson.Serialize(value);
        }
    }

    /// <summary>The <see cref="DbType"/> for a parameter when it must be declared (e.g. JSON text mapping).</summary>
    public static DbType ToDbType(FieldType type, object value) => type switch
    {
        FieldType.String => DbType.String,
        FieldType.Number => DbType.Decimal,
        FieldType.Boolean => DbType.Boolean,
        FieldType.Date => value is DateOnly ? DbType.Date : DbType.DateTime,
        _ => DbType.String,
    };

    /// <summary>Converts a result cell to a rule value for the declared return column type.</summary>
    public static JsonNode FromDb(object value, FieldType type)
    {
        if (value == null || value is DBNull)
        {
            return null;
        }

        switch (type)
        {
            case FieldType.String:
                return JsonValue.Create(value as string ?? Convert.ToString(value, CultureInfo.InvariantCulture));
            case FieldType.Number:
                // A string cell is parsed with the invariant culture and throws when it is not
                // numeric. Other cell types go through Convert, which throws for types that are
                // not convertible.
                decimal number = value is decimal dec ? dec : value is string numText ? decimal.Parse(numText, NumberStyles.Float, CultureInfo.InvariantCulture) : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                return JsonValue.Create(number);
            case FieldType.Boolean:
                bool boolean = value is bool boolValue ? boolValue : value is string boolText ? bool.Parse(boolText) : Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                return JsonValue.Create(boolean);
            case FieldType.Date:
                string dateText = value is DateOnly onlyDate ? onlyDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                    : value is DateTime dateTime ? RuleValue.FormatDate(new System.DateTimeOffset(DateTime.SpecifyKind(dateTime, dateTime.Kind == DateTimeKind.Unspecified ? DateTimeKind.Utc : dateTime.Kind)))
                    : value is System.DateTimeOffset dateOffset ? RuleValue.FormatDate(dateOffset)
                    : value is string dateStr ? dateStr
                    : Convert.ToString(value, CultureInfo.InvariantCulture);
                return JsonValue.Create(dateText);
            case FieldType.Object:
            case FieldType.List:
                // Only string cells are parsed as JSON, and malformed text throws. A non-string
                // cell is returned as a plain string value.
                return value is string json ? JsonNode.Parse(json) : JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture));
            default:
                return JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture));
        }
    }
}
