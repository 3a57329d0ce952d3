using System.Text.RegularExpressions;

namespace Verdict.RuleEngine.Connectors.Db;

/// <summary>Result of validating a DB connector statement.</summary>
public sealed record SqlValidationResult(bool IsValid, IReadOnlyList<string> Errors, IReadOnlyList<string> ParameterNames);

/// <summary>
/// Safety net for the embedded-SQL DB connector: exactly one read-only <c>SELECT</c>, no statement
/// separators, no data-modifying / procedural / DDL keywords, and only declared parameters may be used.
/// </summary>
public static partial class SelectOnlyValidator
{
    private static readonly System.Collections.Generic.HashSet<string> Forbidden = new(StringComparer.OrdinalIgnoreCase)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "EXEC", "EXECUTE", "CREATE", "ALTER", "DROP", "TRUNCATE",
        "GRANT", "REVOKE", "INTO", "SHUTDOWN", "BACKUP", "RESTORE", "DBCC", "KILL", "WAITFOR", "OPENROWSET",
        "OPENQUERY", "OPENDATASOURCE", "BULK", "COPY", "VACUUM", "LOCK", "CALL", "DO", "REINDEX", "CLUSTER",
        "LISTEN", "NOTIFY", "SET", "USE", "GO", "DECLARE", "BEGIN", "COMMIT", "ROLLBACK", "SAVEPOINT", "ANALYZE",
        "REFRESH", "DISCARD", "PREPARE", "DEALLOCATE", "RECONFIGURE", "SETUSER", "REVERT", "IMPERSONATE",
    };

    [GeneratedRegex(@"[A-Za-z_][A-Za-z0-9_]*", RegexOptions.CultureInvariant)]
    private static partial Regex WordRegex();

    [GeneratedRegex(@"(?<!@)@([A-Za-z_][A-Za-z0-9_]*)", RegexOptions.CultureInvariant)]
    private static partial Regex ParameterRegex();

    [GeneratedRegex(@"\G\$(?:[A-Za-z_][A-Za-z0-9_]*)?\$", RegexOptions.CultureInvariant)]
    private static partial Regex DollarTagRegex();

    /// <summary>
    /// Validates that <paramref name="commandText"/> is a single read-only SELECT using only
    /// <paramref name="declaredParameters"/>.
    /// </summary>
    /// <param name="commandText">The embedded SQL.</param>
    /// <param name="declaredParameters">The parameter names the operation declares (no <c>@</c>).</param>
    /// <param name="postgreSql">True on PostgreSQL, whose escape strings and dollar quotes are literals too.</param>
    public static SqlValidationResult Validate(string commandText, IEnumerable<string> declaredParameters, bool postgreSql = false)
    {
        ArgumentNullException.ThrowIfNull(declaredParameters);

        var errors = new List<string>();
        var declared = new HashSet<string>(declaredParameters, StringComparer.Ordinal);

        if (string.IsNullOrWhiteSpace(commandText))
        {
            errors.Add("commandText is empty.");
            return new SqlValidationResult(false, errors, Array.Empty<string>());
        }

        // Scanning runs on the stripped text, so keywords, ';' or '@' inside literals, quoted
        // names or comments are ignored.
        string stripped = StripLiteralsAndComments(commandText, postgreSql);

        if (stripped.Contains(';', StringComparison.Ordinal))
        {
            errors.Add("Statement separators (';') are not allowed: only a single SELECT is permitted.");
        }

        var words = WordRegex().Matches(stripped).Select(m => m.Value).ToList();

        // WITH is accepted as a first word so a CTE can lead. Empty stripped text, such as a
        // comment only, also fails here.
        if (words.Count == 0 || (!words[0].Equals("SELECT", StringComparison.OrdinalIgnoreCase) && !words[0].Equals("WITH", StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add("Statement must start with SELECT (or WITH ... SELECT).");
        }

        // This only checks that SELECT appears somewhere after WITH. The word list still catches
        // forbidden keywords in the CTE body.
        if (words.Count > 0 && words[0].Equals("WITH", StringComparison.OrdinalIgnoreCase) && !words.Any(w => w.Equals("SELECT", StringComparison.OrdinalIgnoreCase)))
        {
            errors.Add("WITH must introduce a SELECT.");
        }

        foreach (string word in words)
        {
            // Whole-word matching, so a column named "settings" passes while a bare SET is
            // rejected.
            if (Forbidden.Contains(word))
            {
                errors.Add($"Keyword '{word.ToUpperInvariant()}' is not allowed in a read-only connector statement.");
            }

            if (word.StartsWith("xp_", StringComparison.OrdinalIgnoreCase) || word.StartsWith("sp_", StringComparison.OrdinalIgnoreCase))
            {
                errors.Add($"Procedure reference '{word}' is not allowed.");
            }
        }

        // Checked separately because ParameterRegex skips names preceded by a second '@'.
        if (stripped.Contains("@@", StringComparison.Ordinal))
        {
            errors.Add("System variables ('@@…') are not allowed.");
        }

        var paramNames = new List<string>();
        foreach (Match match in ParameterRegex().Matches(stripped))
        {
            string name = match.Groups[1].Value;
            // Names are kept once each, in order of first use, and compared case-sensitively, as
            // the declared set is.
            if (!paramNames.Contains(name, StringComparer.Ordinal))
            {
                paramNames.Add(name);
            }

            if (!declared.Contains(name))
            {
                errors.Add($"Parameter '@{name}' is not declared by the operation.");
            }
        }

        // Errors are deduplicated, so a keyword repeated many times is reported once.
        return new SqlValidationResult(errors.Count == 0, errors.Distinct(StringComparer.Ordinal).ToList(), paramNames);
    }

    /// <summary>Throws a <see cref="ConnectorException"/> when the statement is not a valid read-only SELECT.</summary>
    /// <param name="commandText">The embedded SQL.</param>
    /// <param name="declaredParameters">The parameter names the operation declares.</param>
    /// <param name="postgreSql">True on PostgreSQL, whose escape strings and dollar quotes are literals too.</param>
    public static void EnsureValid(string commandText, IEnumerable<string> declaredParameters, bool postgreSql = false)
    {
        SqlValidationResult result = Validate(commandText, declaredParameters, postgreSql);
        if (!result.IsValid)
        {
            throw new ConnectorException("Rejected DB connector statement: " + string.Join(" ", result.Errors));
        }
    }

    /// <summary>
    /// Removes string literals (<c>'…'</c>), quoted identifiers (<c>[…]</c>, <c>"…"</c>) and comments
    /// (<c>--</c>, <c>/*…*/</c>) so keyword/parameter scanning ignores them and embedded <c>;</c> inside a
    /// literal is not mistaken for a statement separator. With <paramref name="postgreSql"/>, PostgreSQL's
    /// escape strings (<c>E'…'</c>) and dollar quotes (<c>$$…$$</c>, <c>$tag$…$tag$</c>) are literals too.
    /// </summary>
    public static string StripLiteralsAndComments(string sql, bool postgreSql = false)
    {
        ArgumentNullException.ThrowIfNull(sql);

        var sb = new System.Text.StringBuilder(sql.Length);
        int i = 0;
        while (i < sql.Length)
        {
            char c = sql[i];

            if (c == '\'')
            {
                // The literal becomes '' so a value still occupies its position. A quote doubled
                // inside the literal is an escape and does not end it; in an escape string, so is a
                // backslash before any character.
                bool escapeString = postgreSql && i > 0 && sql[i - 1] is 'E' or 'e'
                    && (i == 1 || !(char.IsLetterOrDigit(sql[i - 2]) || sql[i - 2] is '_' or '$'));
                sb.Append("''");
                i++;
                while (i < sql.Length)
                {
                    if (escapeString && sql[i] == '\\')
                    {
                        i += 2;
                        continue;
                    }

                    if (sql[i] == '\'')
                    {
                        if (i + 1 < sql.Length && sql[i + 1] == '\'')
                        {
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    i++;
                }

                continue;
            }

            if (c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : '"';
                // A quoted identifier is replaced by empty brackets or quotes, so [DROP] is not
                // scanned as a keyword.
                sb.Append(c).Append(close);
                i++;
                while (i < sql.Length)
                {
                    if (sql[i] == close)
                    {
                        // Only double quotes use doubling as an escape; ']' always closes a
                        // bracketed name.
                        if (close == '"' && i + 1 < sql.Length && sql[i + 1] == '"')
                        {
                            i += 2;
                            continue;
                        }

                        i++;
                        break;
                    }

                    i++;
                }

                continue;
            }

            // A dollar quote ends only at the same tag. A '$' inside a name, or before a digit as in
            // $1, opens none.
            Match dollar = postgreSql && c == '$' && (i == 0 || !(char.IsLetterOrDigit(sql[i - 1]) || sql[i - 1] is '_' or '$'))
                ? DollarTagRegex().Match(sql, i)
                : Match.Empty;
            if (dollar.Success)
            {
                int end = sql.IndexOf(dollar.Value, i + dollar.Length, StringComparison.Ordinal);
                // Like an unterminated block comment, an unterminated dollar quote swallows the rest.
                i = end < 0 ? sql.Length : end + dollar.Length;
                sb.Append("''");
                continue;
            }

            if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
            {
                // The newline is left in place and copied on the next pass. A comment is replaced
                // by a space, so words on either side stay separate.
                while (i < sql.Length && sql[i] != '\n')
                {
                    i++;
                }

                sb.Append(' ');
                continue;
            }

            if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
            {
                int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unterminated block comment swallows the rest of the text.
                i = end < 0 ? sql.Length : end + 2;
                sb.Append(' ');
                continue;
            }

            sb.Append(c);
            i++;
        }

        return sb.ToString();
    }
}
