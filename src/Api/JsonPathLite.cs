using System.Globalization;
using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Connectors.Api;

/// <summary>
/// The supported response-path grammar: <c>$.a.b</c>, <c>$['a']</c>, <c>$.a[0].b</c>. No
/// wildcards, filters, or recursive descent — response extraction needs exactly property
/// access and array indexing, and a small interpreter keeps the surface auditable.
/// </summary>
public static class JsonPathLite
{
	/// <summary>Parses a path into segments: strings for properties, ints for indexes.</summary>
	public static IReadOnlyList<object> Parse(string path)
	{
		ArgumentNullException.ThrowIfNull(path);
		if (path.Length == 0 || path[0] != '$')
		{
			throw new FormatException($"JSON path '{path}' must start with '$'.");
		}

		var segments = new List<object>();
		var i = 1;
		while (i < path.Length)
		{
			var c = path[i];
			if (c == '.')
			{
				i++;
				var start = i;
				// A property name ends at the next '.' or '['. It may contain any other character,
				// including ']' or quotes, so "$.a]" yields the name "a]".
				while (i < path.Length && path[i] != '.' && path[i] != '[')
				{
					i++;
				}

				if (i == start)
				{
					throw new FormatException($"JSON path '{path}': empty property name at {start.ToString(CultureInfo.InvariantCulture)}.");
				}

				segments.Add(path[start..i]);
			}
			else if (c == '[')
			{
				// The first ']' closes the bracket even inside quotes, so a quoted name cannot
				// contain ']'.
				var close = path.IndexOf(']', i + 1);
				if (close < 0)
				{
					throw new FormatException($"JSON path '{path}': unterminated '['.");
				}

				var inner = path[(i + 1)..close];
				// Quotes must match at both ends; no escapes are processed, so "['it''s']" keeps
				// the inner quote pair literally.
				if (inner.Length >= 2
					&& ((inner[0] == '\'' && inner[^1] == '\'') || (inner[0] == '"' && inner[^1] == '"')))
				{
					segments.Add(inner[1..^1]);
				}
				else if (int.TryParse(inner, NumberStyles.None, CultureInfo.InvariantCulture, out var index))
				{
					segments.Add(index);
				}
				else
				{
					throw new FormatException($"JSON path '{path}': invalid bracket segment '[{inner}]'.");
				}

				i = close + 1;
			}
			else
			{
				throw new FormatException($"JSON path '{path}': unexpected '{c}' at {i.ToString(CultureInfo.InvariantCulture)}.");
			}
		}

		return segments;
	}

	/// <summary>Selects the node at <paramref name="path"/>, or <c>null</c> when nothing matches.</summary>
	public static JsonNode? Select(JsonNode? root, string path)
	{
		JsonNode? current = root;
		// The path is parsed again on every call, so a malformed path throws FormatException here
		// rather than returning null.
		foreach (var segment in Parse(path))
		{
			if (current is JsonObject obj && segment is string name)
			{
				if (!obj.TryGetPropertyValue(name, out current))
				{
					return null;
				}
			}
			else if (current is JsonArray arr && segment is int index)
			{
				// Index is non-negative from Parse, so only the upper bound needs checking.
				if (index >= arr.Count)
				{
					return null;
				}

				current = arr[index];
			}
			else
			{
				// A kind mismatch, such as an index on an object or a name on an array, yields
				// null rather than throwing. So does a JSON null midway.
				return null;
			}
		}

		// Returns null both for a missing path and for an explicit JSON null value.
		return current;
	}

	/// <summary>
	/// Truthiness by JSON kind: only <c>false</c>, <c>null</c>, and the empty string are
	/// falsy; a number, object, or array — empty or not — is truthy.
	/// </summary>
	public static bool IsTruthy(JsonNode? node) => node switch
	{
		null => false,
		JsonValue value => value.GetValueKind() switch
		{
			System.Text.Json.JsonValueKind.True => true,
			System.Text.Json.JsonValueKind.False => false,
			System.Text.Json.JsonValueKind.Null => false,
			System.Text.Json.JsonValueKind.String => value.GetValue<string>().Length > 0,
			_ => true,
		},
		_ => true,
	};
}
