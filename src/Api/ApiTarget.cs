using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Connectors.Api;

/// <summary>
/// Target of the API connector: a single absolute base URL and optional default headers.
/// </summary>
/// <param name="BaseUrl">Absolute base URL (e.g. https://api.bureau.example/v1).</param>
/// <param name="Headers">Optional default headers (case-insensitive names).</param>
public sealed record ApiTarget(string BaseUrl, IReadOnlyDictionary<string, string> Headers = null)
{
    /// <summary>Builds the target from an operation entry's <c>target</c> node.</summary>
    public static ApiTarget FromJson(JsonObject target)
    {
        if (target == null)
        {
            throw new ConnectorException("API connector target is not configured.");
        }

        string baseUrl = target["baseUrl"]?.GetValue<string>();
        // The Uri check rejects relative paths such as "/v1", so requests always have an HTTP scheme
        // and host; on Unix "/v1" parses as an absolute file URI, hence the scheme test.
        if (string.IsNullOrWhiteSpace(baseUrl) || !Uri.TryCreate(baseUrl, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
        {
            throw new ConnectorException("API connector target requires an absolute 'baseUrl'.");
        }

        Dictionary<string, string> headers = null;
        if (target["headers"] is JsonObject headerObj)
        {
            // Header names are case-insensitive, so a later duplicate differing only by case makes
            // ToDictionary throw. Null values become empty strings, and a non-string value throws
            // from GetValue.
            headers = headerObj.ToDictionary(kv => kv.Key, kv => kv.Value?.GetValue<string>() ?? string.Empty, StringComparer.OrdinalIgnoreCase);
        }

        return new ApiTarget(baseUrl, headers);
    }
}
