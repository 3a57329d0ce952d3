// The host's part and no more: builds connectors from definitions, calls one operation on each and
// prints the results. The API key comes from the environment variable SCORING_API_KEY.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Connectors.Api;
using Verdict.RuleEngine.Connectors.Db;

// Three arguments are required; a fourth one also runs the database operation.
if (args.Length < 3)
{
    Console.Error.WriteLine("usage: ConnectorExample <apiBaseUrl> <customerId> <amount> [<postgresConnectionString>]");
    return 1;
}

// The keys match the {customerId} and {amount} placeholders and the DB operation's declared
// parameters. The amount is parsed with the invariant culture, so "12.5" reads the same on any
// machine, and a malformed amount throws here.
var parameters = new Dictionary<string, JsonValue?>
{
    ["customerId"] = JsonValue.Create(args[1]),
    ["amount"] = JsonValue.Create(decimal.Parse(args[2], CultureInfo.InvariantCulture)),
};
var ctx = new ConnectorInvocationContext();

// The response map reads fields that the local API stub echoes back: the request path and the
// request body parsed as JSON. So amount and approved come back from this body template.
var score = new ApiOperation
{
    Name = "score",
    Method = "POST",
    PathTemplate = "customers/{customerId}/score",
    BodyTemplate = """{"amount": {amount}, "approved": true}""",
    Auth = new ApiAuthConfig { Type = ApiAuthType.ApiKeyHeader, Secret = "secret:SCORING_API_KEY" },
    Outputs = [new("path", FieldType.String), new("amount", FieldType.Number), new("approved", FieldType.Boolean)],
    ResponseMap = [new("path", "$.path"), new("amount", "$.body.amount"), new("approved", "$.body.approved")],
};
// The same record goes to the store and to Create, and SingleRecordStore returns it only for an
// equal ConnectorRef.
var record = new ConnectorVersionRecord(new("scoring", 1), new ConnectorDefinition
{
    Id = "scoring",
    Kind = ConnectorKind.Api,
    ProdTarget = new JsonObject { ["baseUrl"] = args[0] },
    Operations = [score],
});
// A bare service container exists here only to supply an IHttpClientFactory.
var http = new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
var factory = new ApiConnectorFactory(new SingleRecordStore(record), http, new EnvironmentSecrets());
// Production mode uses ProdTarget; this definition sets no TestTarget.
Print("api", await factory.Create(record, ExecutionMode.Production).InvokeAsync("score", parameters, ctx, CancellationToken.None));

if (args.Length > 3)
{
    // The declared parameter names omit the '@' that the command text uses. Output names match the
    // column aliases by exact ordinal name.
    var limit = new DbOperation
    {
        Name = "limit",
        CommandText = "SELECT upper(@customerId) AS customer, @amount * 3 AS credit_limit, @amount < 1000 AS auto_approve",
        Parameters = [new("customerId", FieldType.String), new("amount", FieldType.Number)],
        Outputs = [new("customer", FieldType.String), new("credit_limit", FieldType.Number), new("auto_approve", FieldType.Boolean)],
    };
    var ledger = new ConnectorDefinition { Id = "ledger", Kind = ConnectorKind.Database, Engine = "postgresql", Operations = [limit] };
    // This connector is built directly rather than through a factory. A query that returns no row
    // reports hit-false with its Boolean outputs set to false.
    Print("db", await new DatabaseConnector(ledger, new("ledger", 1), args[3]).InvokeAsync("limit", parameters, ctx, CancellationToken.None));
}

return 0;

// Only these four result fields are printed.
static void Print(string name, ConnectorResult result) => Console.WriteLine(name + ": " + JsonSerializer.Serialize(
    new { result.Success, result.Status, result.Error, result.Outputs },
    new JsonSerializerOptions { WriteIndented = true }));

/// <summary>Resolves <c>secret:NAME</c> from the environment variable NAME.</summary>
internal sealed class EnvironmentSecrets : ISecretResolver
{
    /// <summary>
    /// An unset variable resolves to null.
    /// </summary>
    public ValueTask<string?> ResolveAsync(string name, CancellationToken ct) =>
        ValueTask.FromResult(Environment.GetEnvironmentVariable(name));
}

/// <summary>The store the factory needs: it holds the one record.</summary>
internal sealed class SingleRecordStore(ConnectorVersionRecord record) : IConnectorDefinitionStore
{
    /// <summary>
    /// Any other reference gets null.
    /// </summary>
    public Task<ConnectorVersionRecord?> GetAsync(ConnectorRef @ref, CancellationToken ct) =>
        Task.FromResult(@ref == record.Ref ? record : null);
}
