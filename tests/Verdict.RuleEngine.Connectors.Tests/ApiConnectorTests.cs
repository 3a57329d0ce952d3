/*
 * Exercises the API connector and its factory against a fake HTTP handler. The handler records
 * each sent request with its body and answers with a fixed status and body or with a delegate.
 * Api.Create builds one connector over an operation. Api.Record and Api.Factory are used when
 * several connectors must share factory state, such as the OAuth token cache or a circuit breaker.
 * Assertions check the URIs, headers and bodies as sent, and the result's Success, Status,
 * Attempts and Outputs as JSON text.
 */
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Verdict.RuleEngine.Connectors.Api;

namespace Verdict.RuleEngine.Connectors.Tests;

public class ApiConnectorTests
{
    private const string Ok = """{"ok":true}""";

    [Fact]
    public async Task Invoke_sends_templated_request_and_maps_typed_outputs()
    {
        // The answer holds one value for each FieldType, including a Boolean written as the text
        // TRUE and nested fields to reach by path.
        var handler = new FakeHandler(HttpStatusCode.OK, """
            {"customer":{"name":"Ann"},"score":712.5,"ok":"TRUE","seen":"2026-01-02","tags":[1,2],"meta":{"tier":"gold"}}
            """);
        var op = new ApiOperation
        {
            Name = "score",
            Method = "post",
            PathTemplate = "/customers/{id}/score",
            Headers = new Dictionary<string, string> { ["X-Env"] = "op" },
            BodyTemplate = """{"amount": {amount}, "note": "{note}"}""",
            Outputs =
            [
                new("name", FieldType.String), new("score", FieldType.Number), new("ok", FieldType.Boolean),
                new("seen", FieldType.Date), new("tags", FieldType.List), new("meta", FieldType.Object),
            ],
            ResponseMap =
            [
                new("name", "$.customer.name"), new("score", "$.score"), new("ok", "$['ok']"),
                new("seen", "$.seen"), new("tags", "$.tags"), new("meta", "$.meta"),
            ],
        };

        // The id holds a slash and a space, and the note holds double quotes, to test escaping in
        // the path and in the body.
        var result = await Api.Create(op, handler).Call(
            "score", ("id", JsonValue.Create("a/b c")), ("amount", JsonValue.Create(12.50m)), ("note", JsonValue.Create("say \"hi\"")));

        var (request, body) = Assert.Single(handler.Sent);
        Assert.Equal(HttpMethod.Post, request.Method);
        // The slash and the space are percent-encoded, so the id stays one path segment, and the
        // path is joined after the /v1 of the production base URL.
        Assert.Equal("https://prod.test/v1/customers/a%2Fb%20c/score", request.RequestUri!.AbsoluteUri);
        Assert.Equal("op", Assert.Single(request.Headers.GetValues("X-Env")));
        // The decimal 12.50 is written as the JSON number 12.5 in the unquoted placeholder, and
        // the note's quotes are escaped inside the quoted one.
        Assert.Equal("""{"amount": 12.5, "note": "say \"hi\""}""", body);
        Assert.True(result.Success);
        Assert.Equal(("ok", 1), (result.Status, result.Attempts));
        // The text TRUE became true, the bracket path $['ok'] resolved like a dotted one, and the
        // date, list and object came through unchanged.
        Assert.Equal(
            """{"name":"Ann","score":712.5,"ok":true,"seen":"2026-01-02","tags":[1,2],"meta":{"tier":"gold"}}""",
            result.Outputs.ToJsonString());

        var climbed = await Api.Create(op, handler).Call(
            "score", ("id", JsonValue.Create("..")), ("amount", JsonValue.Create(1)), ("note", JsonValue.Create("")));

        // An id of ".." fails with status error, and the single sent request shows that no second
        // request went out.
        Assert.Equal((false, "error"), (climbed.Success, climbed.Status));
        Assert.Single(handler.Sent);
    }

    /// <summary>
    /// The config sets Secret, ClientId and ClientSecret together, so one config serves all three
    /// auth kinds.
    /// </summary>
    [Theory]
    [InlineData(ApiAuthType.ApiKeyHeader, "X-Api-Key", "p4ss")]
    [InlineData(ApiAuthType.Bearer, "Authorization", "Bearer p4ss")]
    [InlineData(ApiAuthType.Basic, "Authorization", "Basic dXNlcjpwNHNz")]
    public async Task Auth_header_carries_the_resolved_secret(ApiAuthType type, string header, string expected)
    {
        var handler = new FakeHandler(HttpStatusCode.OK, Ok);
        var auth = new ApiAuthConfig { Type = type, Secret = "secret:key", ClientId = "user", ClientSecret = "secret:key" };

        var result = await Api.Create(Api.Op(auth), handler, new MapSecrets(new() { ["key"] = "p4ss" })).Call("check");

        Assert.True(result.Success);
        Assert.Equal(expected, Assert.Single(handler.Sent[0].Request.Headers.GetValues(header)));
    }

    [Fact]
    public async Task Missing_secret_fails_without_a_request()
    {
        var handler = new FakeHandler(HttpStatusCode.OK, Ok);
        var auth = new ApiAuthConfig { Type = ApiAuthType.Bearer, Secret = "secret:absent" };

        // An empty secret map leaves the bearer secret unresolved.
        var result = await Api.Create(Api.Op(auth), handler, new MapSecrets([])).Call("check");

        Assert.False(result.Success);
        Assert.Equal("error", result.Status);
        Assert.Contains("missing 'secret'", result.Error);
        Assert.Empty(handler.Sent);
    }

    /// <summary>
    /// With 3600 s the first token serves both calls. With 30 s the token is already inside the 30
    /// s margin, so it is fetched again for the second call.
    /// </summary>
    [Theory]
    [InlineData(3600, 1)]
    [InlineData(30, 2)] // a token within 30 s of expiry is fetched again
    public async Task OAuth_token_is_cached_across_connectors_of_a_factory(int expiresIn, int tokenCalls)
    {
        // Requests to /token get a token with the row's lifetime; every other path gets the plain
        // ok body.
        var handler = new FakeHandler((request, _) => Task.FromResult(FakeHandler.Json(HttpStatusCode.OK,
            request.RequestUri!.AbsolutePath == "/token" ? $$"""{"access_token":"abc","expires_in":{{expiresIn}}}""" : Ok)));
        var auth = new ApiAuthConfig
        {
            Type = ApiAuthType.OAuth2ClientCredentials, TokenUrl = "https://auth.test/token", ClientId = "app", ClientSecret = "secret:cs",
        };
        var record = Api.Record(Api.Op(auth));
        var factory = Api.Factory(handler, record, new MapSecrets(new() { ["cs"] = "s3" }));

        // Two connectors from one factory share its token cache.
        await factory.Create(record, ExecutionMode.Production).Call("check");
        var result = await factory.Create(record, ExecutionMode.Production).Call("check");

        Assert.True(result.Success);
        var tokenRequests = handler.Sent.Where(s => s.Request.RequestUri!.AbsolutePath == "/token").ToList();
        Assert.Equal(tokenCalls, tokenRequests.Count);
        // The token request is form-encoded and carries the resolved client secret s3, not the
        // secret:cs reference.
        Assert.Equal("grant_type=client_credentials&client_id=app&client_secret=s3", tokenRequests[0].Body);
        // Every non-token request carries the fetched token as a Bearer header.
        Assert.All(handler.Sent.Except(tokenRequests), s => Assert.Equal("Bearer abc", s.Request.Headers.Authorization!.ToString()));
    }

    /// <summary>
    /// A 404 hits Deny and fails with null outputs. A truthy $.unknown hits Unknown, which succeeds
    /// as hit-false with Booleans false. A truthy $.review on a 422 hits Flag, which succeeds,
    /// keeps the mapped output and sets ForceFlag. An unmapped 500 gives http-error, and a body
    /// that is not JSON gives error.
    /// </summary>
    [Theory]
    [InlineData(404, "{}", false, "error", """{"ok":null}""")]
    [InlineData(200, """{"unknown":1}""", true, "hit-false", """{"ok":false}""")]
    [InlineData(422, """{"review":"yes","ok":true}""", true, "flagged", """{"ok":true}""")]
    [InlineData(500, "boom", false, "http-error", """{"ok":null}""")]
    [InlineData(200, "<html/>", false, "error", """{"ok":null}""")]
    public async Task Failures_are_classified(int status, string body, bool success, string expected, string outputs)
    {
        var errorMap = new ErrorMapping[] { new(404, null, ErrorAction.Deny), new(null, "$.unknown", ErrorAction.Unknown), new(null, "$.review", ErrorAction.Flag) };
        var handler = new FakeHandler((HttpStatusCode)status, body);

        var result = await Api.Create(Api.Op(errorMap: errorMap), handler).Call("check");

        Assert.Equal((success, expected, outputs), (result.Success, result.Status, result.Outputs.ToJsonString()));
        Assert.Equal(expected == "flagged", result.ForceFlag);
    }

    [Fact]
    public async Task Unknown_operation_is_a_failed_result()
    {
        var result = await Api.Create(Api.Op(), new FakeHandler(HttpStatusCode.OK, Ok)).Call("nope");

        // An unknown operation makes no attempt, so Attempts is 0.
        Assert.Equal((false, "error", 0), (result.Success, result.Status, result.Attempts));
        Assert.Contains("no API operation 'nope'", result.Error);
    }

    [Fact]
    public async Task Transient_failure_is_retried_then_succeeds()
    {
        var calls = 0;
        var handler = new FakeHandler((_, _) => Task.FromResult(
            FakeHandler.Json(++calls == 1 ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.OK, Ok)));

        // Up to two retries with a 1 ms backoff. The first attempt gets 503 and the retry gets
        // 200, so Attempts is 2.
        var result = await Api.Create(Api.Op(retry: new RetryPolicy(2, 1)), handler).Call("check");

        Assert.Equal((true, "ok", 2), (result.Success, result.Status, result.Attempts));
    }

    [Fact]
    public async Task Breaker_opens_after_the_declared_failures()
    {
        // The test target fails while production answers: the sandbox's breaker must not stop production.
        var handler = new FakeHandler((request, _) => Task.FromResult(FakeHandler.Json(
            request.RequestUri!.Host == "sandbox.test" ? HttpStatusCode.InternalServerError : HttpStatusCode.OK, Ok)));
        // Two failures within 30 s open the breaker for 30 s. The test target points at the host
        // that the handler fails.
        var record = Api.Record(Api.Op(breaker: new CircuitBreakerPolicy(2, 30, 30)), new JsonObject { ["baseUrl"] = "https://sandbox.test/" });
        var factory = Api.Factory(handler, record);
        var connector = factory.Create(record, ExecutionMode.Sandbox);

        var statuses = new List<string>();
        for (var i = 0; i < 3; i++)
        {
            statuses.Add((await connector.Call("check")).Status);
        }

        // The third sandbox call is refused as circuit-open without sending a request.
        Assert.Equal(["http-error", "http-error", "circuit-open"], statuses);
        Assert.Equal("ok", (await factory.Create(record, ExecutionMode.Production).Call("check")).Status);
        // The three requests are the two failed sandbox calls and the production call.
        Assert.Equal(3, handler.Sent.Count);
    }

    [Fact]
    public async Task Slow_attempt_times_out()
    {
        var handler = new FakeHandler(async (_, ct) =>
        {
            // The delay ends only by cancellation, which throws, so the next line only gives the
            // lambda its return type.
            await Task.Delay(Timeout.Infinite, ct);
            throw new InvalidOperationException("unreachable");
        });

        var result = await Api.Create(Api.Op(timeoutMs: 50), handler).Call("check");

        // The timeout counts as one attempt.
        Assert.Equal((false, "timeout", 1), (result.Success, result.Status, result.Attempts));
    }

    [Fact]
    public async Task Probe_returns_the_exchange_beside_the_result()
    {
        var connector = (ApiConnector)Api.Create(Api.Op(), new FakeHandler(HttpStatusCode.Accepted, Ok));

        var probe = await connector.ProbeAsync("check", new Dictionary<string, JsonValue?>(), CancellationToken.None);

        // A 202 still counts as ok, and the exchange keeps the raw status, body and requested URI.
        Assert.Equal((202, Ok, "https://prod.test/v1/check"), (probe.Exchange!.StatusCode, probe.Exchange.Body, probe.Exchange.RequestUri));
        Assert.Equal("ok", probe.Result.Status);
        Assert.True(probe.DurationMs >= 0);
    }

    [Fact]
    public async Task Sandbox_uses_the_test_target_and_never_production()
    {
        var handler = new FakeHandler(HttpStatusCode.OK, Ok);
        var withTest = Api.Record(Api.Op(), new JsonObject { ["baseUrl"] = "https://sandbox.test/" });
        var withoutTest = Api.Record(Api.Op());

        var sandboxed = await Api.Factory(handler, withTest).Create(withTest, ExecutionMode.Sandbox).Call("check");
        // Without a test target the sandbox call is refused with null outputs and sends nothing.
        var refused = await Api.Factory(handler, withoutTest).Create(withoutTest, ExecutionMode.Sandbox).Call("check");
        await Api.Factory(handler, withTest).Create(withTest, ExecutionMode.Production).Call("check");

        Assert.True(sandboxed.Success);
        Assert.Equal((false, "error", """{"ok":null}"""), (refused.Success, refused.Status, refused.Outputs.ToJsonString()));
        Assert.Contains("no test target", refused.Error);
        // The test base URL ends in a slash and has no /v1, so check is appended to it directly.
        // The refused call adds no request.
        Assert.Equal(
            ["https://sandbox.test/check", "https://prod.test/v1/check"],
            handler.Sent.Select(s => s.Request.RequestUri!.AbsoluteUri));
        Assert.False(handler.Sent[0].Request.Headers.Contains("X-Env"));
    }

    [Theory]
    [InlineData(ConnectorKind.Database, "https://prod.test/v1")]
    [InlineData(ConnectorKind.Api, "/v1")]
    public void Factory_refuses_a_non_api_definition_or_a_relative_base_url(ConnectorKind kind, string baseUrl)
    {
        // The first row passes a Database definition to the API factory; the second row has a
        // relative base URL.
        var record = Api.Record(Api.Op(), kind: kind, baseUrl: baseUrl);

        // Both refusals throw in Create, before any call is made.
        Assert.Throws<ConnectorException>(() => Api.Factory(new FakeHandler(HttpStatusCode.OK, Ok), record).Create(record, ExecutionMode.Production));
    }
}
