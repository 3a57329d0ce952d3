/*
 * Resolves a database engine name, or one of its aliases, to a registered adapter. Names are
 * trimmed and lowercased, aliases map to the canonical tokens, and the lookup ignores case.
 */
namespace Verdict.RuleEngine.Connectors.Db;

public sealed class DbEngineAdapterRegistry
{
    private readonly Dictionary<string, IDbEngineAdapter> _adapters;

    public static DbEngineAdapterRegistry Default { get; } = new(new IDbEngineAdapter[]
    {
        new SqlServerEngineAdapter(),
        new PostgreSqlEngineAdapter()
    });

    public DbEngineAdapterRegistry(IEnumerable<IDbEngineAdapter> adapters)
    {
        ArgumentNullException.ThrowIfNull(adapters);
        // Two adapters whose Engine values differ only in case make ToDictionary throw, so each
        // engine can be registered only once.
        _adapters = adapters.ToDictionary(a => a.Engine, StringComparer.OrdinalIgnoreCase);
    }

    public IDbEngineAdapter Get(string engine)
    {
        // For example, " PG " becomes "pg" and maps to "postgresql". Null becomes an empty key, so
        // the lookup fails with ConnectorException.
        string key = engine?.Trim().ToLowerInvariant() switch
        {
            "postgres" or "pg" or "npgsql" => PostgreSqlEngineAdapter.Token,
            "mssql" or "sql" => SqlServerEngineAdapter.Token,
            var other => other ?? string.Empty
        };

        if (!_adapters.TryGetValue(key, out IDbEngineAdapter? adapter))
            throw new ConnectorException(
                $"Unknown DB engine '{engine}'. Supported: {string.Join(", ", _adapters.Keys)}.");

        return adapter;
    }
}
