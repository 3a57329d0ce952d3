/*
 * Test doubles and helpers for the API connector. FakeHandler answers each request through a
 * responder and records what was sent. FakeHttpFactory gives every client that handler, and
 * MemoryStore and MapSecrets serve records and secrets from memory. The Api helpers pass a stored
 * record through ApiConnectorFactory to get a production IConnector. They also build a default
 * "check" operation, so a test changes only auth, error mapping, retry, breaker or timeout.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Connectors.Api;

namespace Verdict.RuleEngine.Connectors.Tests;

/// <summary>Answers each request through the responder and keeps what was sent.</summary>
internal sealed class FakeHandler(Func<HttpRequestMessage, CancellationToken, Task<HttpResponseMessage>> respond) : HttpMessageHandler
{
    /// <summary>
    /// Shortcut for a handler that gives every request the same status and JSON body.
    /// </summary>
    public FakeHandler(HttpStatusCode status, string body)
        : this((_, _) => Task.FromResult(Json(status, body)))
    {
    }

    /// <summary>
    /// Requests in arrival order, each with its body as text, or null when it had no content.
    /// </summary>
    public List<(HttpRequestMessage Request, string? Body)> Sent { get; } = [];

    public static HttpResponseMessage Json(HttpStatusCode status, string body) =>
        new(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read here so tests can check it after the call returns.
        Sent.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
        return await respond(request, ct);
    }
}

/// <summary>Every named client goes through the one fake handler.</summary>
internal sealed class FakeHttpFactory(HttpMessageHandler handler) : IHttpClientFactory
{
    /// <summary>
    /// With disposeHandler false, disposing a client leaves the shared handler, and its Sent list,
    /// usable by later clients.
    /// </summary>
    public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
}

internal sealed class MemoryStore(params ConnectorVersionRecord[] records) : IConnectorDefinitionStore
{
    /// <summary>
    /// Finds the record whose Ref equals the requested one; an unknown ref yields null.
    /// </summary>
    public Task<ConnectorVersionRecord?> GetAsync(ConnectorRef @ref, CancellationToken ct) =>
        Task.FromResult(records.FirstOrDefault(r => r.Ref == @ref));
}

internal sealed class MapSecrets(Dictionary<string, string> secrets) : ISecretResolver
{
    /// <summary>
    /// An unknown secret name yields null instead of throwing.
    /// </summary>
    public ValueTask<string?> ResolveAsync(string name, CancellationToken ct) =>
        ValueTask.FromResult(secrets.GetValueOrDefault(name));
}

/// <summary>Joins the real classes as a host does: a stored record through ApiConnectorFactory.</summary>
internal static class Api
{
    /// <summary>
    /// One shared ref, so records built by Record are found by MemoryStore lookups.
    /// </summary>
    public static readonly ConnectorRef Ref = new("bureau", 3);

    /// <summary>
    /// The prod target carries a baseUrl and an X-Env header. testTarget is null unless given, and
    /// kind defaults to Api.
    /// </summary>
    public static ConnectorVersionRecord Record(ApiOperation op, JsonObject? testTarget = null, ConnectorKind kind = ConnectorKind.Api, string baseUrl = "https://prod.test/v1") =>
        new(Ref, new ConnectorDefinition
        {
            Id = "bureau",
            Kind = kind,
            ProdTarget = new JsonObject { ["baseUrl"] = baseUrl, ["headers"] = new JsonObject { ["X-Env"] = "prod" } },
            TestTarget = testTarget,
            Operations = [op],
        });

    public static ApiConnectorFactory Factory(FakeHandler handler, ConnectorVersionRecord record, ISecretResolver? secrets = null) =>
        new(new MemoryStore(record), new FakeHttpFactory(handler), secrets);

    public static IConnector Create(ApiOperation op, FakeHandler handler, ISecretResolver? secrets = null)
    {
        var record = Record(op);
        // The same record is both stored and passed to Create.
        return Factory(handler, record, secrets).Create(record, ExecutionMode.Production);
    }

    /// <summary>
    /// Turns name/value pairs into the dictionary InvokeAsync takes, with an empty context and no
    /// cancellation; ToDictionary throws on a repeated name.
    /// </summary>
    public static Task<ConnectorResult> Call(this IConnector connector, string operation, params (string Name, JsonValue? Value)[] parameters) =>
        connector.InvokeAsync(operation, parameters.ToDictionary(p => p.Name, p => p.Value), new ConnectorInvocationContext(), CancellationToken.None);

    /// <summary>
    /// Default operation: a GET to "check" that maps $.ok to the Boolean output "ok".
    /// </summary>
    public static ApiOperation Op(
        ApiAuthConfig? auth = null,
        IReadOnlyList<ErrorMapping>? errorMap = null,
        RetryPolicy? retry = null,
        CircuitBreakerPolicy? breaker = null,
        int? timeoutMs = null) => new()
    {
        Name = "check",
        Method = "get",
        PathTemplate = "check",
        Outputs = [new("ok", FieldType.Boolean)],
        ResponseMap = [new("ok", "$.ok")],
        Auth = auth,
        ErrorMap = errorMap,
        RetryPolicy = retry,
        CircuitBreaker = breaker,
        TimeoutMs = timeoutMs,
    };
}
