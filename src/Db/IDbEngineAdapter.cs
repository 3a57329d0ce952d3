using System.Data.Common;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Abstractions;

namespace Verdict.RuleEngine.Connectors.Db;

/// <summary>
/// Vendor-specific behavior a database connector needs beyond raw ADO.NET. The core
/// <see cref="DatabaseConnector"/> never references a vendor type, so new engines slot in
/// without touching the executor.
/// </summary>
public interface IDbEngineAdapter
{
	/// <summary>Stable engine identifier stored in the connector definition.</summary>
	string Engine { get; }

	/// <summary>
	/// Creates a connection with all validation/safety settings already applied. Nothing is
	/// opened here — the executor owns the open so the command timeout always applies.
	/// </summary>
	DbConnection CreateReadOnlyConnection(string connectionString);

	/// <summary>
	/// Per-session statements executed once right after opening (read-only transaction,
	/// statement timeout, schema search path). Must not depend on the parameterized query
	/// being present.
	/// </summary>
	Task PrepareSessionAsync(DbConnection connection, CancellationToken ct);

	/// <summary>Creates a provider parameter for a DSL value, coerced to the field's type.</summary>
	DbParameter CreateParameter(DbCommand command, string name, JsonValue value, FieldType type);
}
