/*
 * Sends declarative JSON-over-HTTP requests for one connector operation and turns each response
 * into a flat set of typed outputs. `InvokeAsync` delegates to `ProbeAsync`, which looks up the
 * operation and fetches a cached Polly pipeline. Inside every attempt, `BuildRequestAsync`
 * composes the URL, headers, body and auth, sends the request, and captures status, body and
 * content type as an `ApiExchange`. `Interpret` then applies the error map, the status check and
 * the response mapping through `MapOutputs` and `ConvertOutput`. An open breaker, a timeout, or a
 * transport or configuration failure comes back as a failed result rather than a thrown exception.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Polly;
using Polly.CircuitBreaker;
using Polly.Timeout;
using Verdict.RuleEngine.Abstractions;
using Verdict.RuleEngine.Dsl;

namespace Verdict.RuleEngine.Connectors.Api;

/// <summary>
/// The generic JSON-over-HTTP connector: declarative requests with templated path,
/// params-bag body, header and OAuth auth, response mapping to flat outputs, an error
/// map, and Polly resilience. Thread-safe — every invocation is independent.
/// </summary>
public sealed partial class ApiConnector : IConnector
{
    /// <summary>The named <see cref="HttpClient"/> used for OAuth2 token calls.</summary>
    public const string OAuthClientName = "verdict-oauth";

    private readonly ConnectorDefinition _definition;
    private readonly ConnectorRef _ref;
    private readonly IHttpClientFactory _http;
    private readonly ISecretResolver _secrets;
    /// <summary>
    /// Pipelines hold circuit-breaker state, so connector instances only share breaker state when
    /// they are handed the same registry; a registry created here is private to this instance.
    /// </summary>
    private readonly ApiResiliencePipelines _pipelines;
    /// <summary>
    /// OAuth tokens are cached here between requests; as with the pipelines, a cache created here
    /// is not shared with other instances.
    /// </summary>
    private readonly OAuthTokenCache _tokens;
    private readonly ILogger<ApiConnector> _logger;

    public ApiConnector(
        ConnectorDefinition definition,
        ConnectorRef @ref,
        ApiTarget target,
        IHttpClientFactory httpClientFactory,
        ISecretResolver? secrets = null,
        ApiResiliencePipelines? pipelines = null,
        OAuthTokenCache? tokens = null,
        ILogger<ApiConnector>? logger = null)
    {
        _definition = definition ?? throw new ArgumentNullException(nameof(definition));
        _ref = @ref;
        Target = target ?? throw new ArgumentNullException(nameof(target));
        _http = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
        _secrets = secrets ?? NullSecretResolver.Instance;
        _pipelines = pipelines ?? new ApiResiliencePipelines();
        _tokens = tokens ?? new OAuthTokenCache();
        _logger = logger ?? NullLogger<ApiConnector>.Instance;
    }

    /// <summary>The Environment's API target for this connector.</summary>
    public ApiTarget Target { get; }

    /// <inheritdoc />
    public ConnectorKind Kind => ConnectorKind.Api;

    /// <summary>The named <see cref="HttpClient"/> name for a connector.</summary>
    public static string ClientName(ConnectorRef @ref) => $"verdict-connector:{@ref}";

    /// <inheritdoc />
    public async Task<ConnectorResult> InvokeAsync(
        string operation,
        IReadOnlyDictionary<string, JsonValue?> parameters,
        ConnectorInvocationContext ctx,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(ctx);
        // Only the result is returned; the raw exchange and the duration of the probe are dropped.
        var probe = await ProbeAsync(operation, parameters, ct).ConfigureAwait(false);
        return probe.Result;
    }

    /// <summary>
    /// Invokes the connector and exposes the raw exchange beside the abstract result.
    /// <see cref="InvokeAsync"/> discards the exchange.
    /// </summary>
    public async Task<ApiProbe> ProbeAsync(
        string operation,
        IReadOnlyDictionary<string, JsonValue?> parameters,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // An unknown name, or an operation that is not an API operation, yields a failed result
        // with zero duration, and no pipeline is built for it.
        if (_definition.FindOperation(operation) is not ApiOperation op)
        {
            return new ApiProbe(null, new ConnectorResult
            {
                Success = false,
                Outputs = new JsonObject(),
                Status = "error",
                Error = $"Connector '{_definition.Id}' has no API operation '{operation}'.",
            }, 0);
        }

        // The elapsed time covers the whole call, including every retry and every backoff delay.
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var pipeline = _pipelines.Get(_ref, op, Target);
        // Counted inside the callback, so each retry increments it. The failure paths report at
        // least 1, because an open breaker rejects the call before the callback ever runs.
        var attempts = 0;
        // Keeps the most recent completed exchange so a later failure can still report it. For
        // example, a 503 on attempt 1 followed by a timeout on attempt 2 gives a timeout result
        // that carries the 503 exchange.
        ApiExchange? last = null;
        try
        {
            var exchange = await pipeline.ExecuteAsync(async token =>
            {
                attempts++;
                // The request is rebuilt on every attempt because an `HttpRequestMessage` can be
                // sent only once; secrets and OAuth tokens are therefore resolved again per
                // attempt.
                using var request = await BuildRequestAsync(op, parameters, token).ConfigureAwait(false);
                // `ResponseHeadersRead` returns once headers arrive. The body is read next under
                // the same token, so the per-attempt timeout also covers the body download.
                using var response = await _http.CreateClient(ClientName(_ref))
                    .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token)
                    .ConfigureAwait(false);
                var content = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
                last = new ApiExchange(
                    (int)response.StatusCode,
                    content,
                    response.Content.Headers.ContentType?.MediaType,
                    request.RequestUri?.ToString() ?? string.Empty);
                return last;
            }, ct).ConfigureAwait(false);

            // A transient status that exhausted its retries still arrives here as an exchange, and
            // `Interpret` turns it into an http-error result.
            return new ApiProbe(exchange, Interpret(op, exchange, attempts), Elapsed(started));
        }
        catch (BrokenCircuitException broken)
        {
            // The breaker rejected the call without sending anything, so `last` holds only an
            // exchange from an earlier attempt, if there was one.
            _logger.LogWarning("Circuit open for {Ref}/{Operation}", _ref, operation);
            return new ApiProbe(
                last,
                ConnectorResult.Failed(op, "Circuit breaker is open: " + broken.Message, "circuit-open", Math.Max(attempts, 1)),
                Elapsed(started));
        }
        catch (TimeoutRejectedException)
        {
            // Raised by the per-attempt timeout strategy once retries, which also treat this
            // exception as retryable, are used up.
            return new ApiProbe(
                last,
                ConnectorResult.Failed(
                    op,
                    $"Request timed out after {op.TimeoutMs ?? ApiResiliencePipelines.DefaultTimeoutMs} ms.",
                    "timeout",
                    Math.Max(attempts, 1)),
                Elapsed(started));
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The filter separates caller cancellation, which propagates, from other cancellations
            // such as the HttpClient's own timeout, which are reported as a timeout.
            return new ApiProbe(
                last,
                ConnectorResult.Failed(op, "Request timed out.", "timeout", Math.Max(attempts, 1)),
                Elapsed(started));
        }
        catch (Exception ex) when (ex is HttpRequestException or ConnectorException or InvalidOperationException or UriFormatException)
        {
            // Covers templating and auth errors (`ConnectorException`), a malformed URL and
            // transport failures; any other exception type propagates to the caller.
            _logger.LogWarning(ex, "API connector {Ref}/{Operation} failed", _ref, operation);
            return new ApiProbe(last, ConnectorResult.Failed(op, ex.Message, "error", Math.Max(attempts, 1)), Elapsed(started));
        }
    }

    private static double Elapsed(long started) =>
        System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds;

    /// <summary>Composes the outgoing request.</summary>
    public async Task<HttpRequestMessage> BuildRequestAsync(
        ApiOperation op,
        IReadOnlyDictionary<string, JsonValue?> parameters,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(op);
        ArgumentNullException.ThrowIfNull(parameters);

        var baseUri = new Uri(Target.BaseUrl.EndsWith('/') ? Target.BaseUrl : Target.BaseUrl + "/", UriKind.Absolute);
        // The leading slash is trimmed because "/users" would resolve against the host root and
        // drop the base path.
        var relative = ExpandPath(op.PathTemplate, parameters).TrimStart('/');
        var request = new HttpRequestMessage(new HttpMethod(op.Method.ToUpperInvariant()), new Uri(baseUri, relative));

        if (Target.Headers is not null)
        {
            foreach (var header in Target.Headers)
            {
                // Header values may be secret references, which are resolved before adding;
                // unvalidated adds allow values the typed header parsers would reject.
                request.Headers.TryAddWithoutValidation(header.Key, await SecretReference.ResolveIfReferenceAsync(_secrets, header.Value, ct).ConfigureAwait(false));
            }
        }

        if (op.Headers is not null)
        {
            foreach (var header in op.Headers)
            {
                // Removing first makes an operation header replace a target header of the same
                // name instead of adding a second value to it.
                request.Headers.Remove(header.Key);
                request.Headers.TryAddWithoutValidation(header.Key, await SecretReference.ResolveIfReferenceAsync(_secrets, header.Value, ct).ConfigureAwait(false));
            }
        }

        if (op.BodyTemplate is not null)
        {
            // A body is attached only when the operation declares a template; otherwise the
            // request has no content at all.
            request.Content = new StringContent(
                ExpandBody(op.BodyTemplate, parameters),
                System.Text.Encoding.UTF8,
                "application/json");
        }

        // Auth runs last, so Bearer, Basic and OAuth2 replace any Authorization header set from
        // the header maps. An API-key header is added alongside any existing header of that name.
        await ApplyAuthAsync(request, op.Auth, ct).ConfigureAwait(false);
        return request;
    }

    private async Task ApplyAuthAsync(HttpRequestMessage request, ApiAuthConfig? auth, CancellationToken ct)
    {
        // No auth block, or an explicit None, sends the request without credentials.
        if (auth is null || auth.Type == ApiAuthType.None)
        {
            return;
        }

        switch (auth.Type)
        {
            case ApiAuthType.ApiKeyHeader:
                request.Headers.TryAddWithoutValidation(
                    auth.HeaderName ?? "X-Api-Key",
                    await RequireSecretAsync(auth.Secret, "secret", ct).ConfigureAwait(false));
                break;
            case ApiAuthType.Bearer:
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer",
                    await RequireSecretAsync(auth.Secret, "secret", ct).ConfigureAwait(false));
                break;
            case ApiAuthType.Basic:
                // Basic auth uses ClientId and ClientSecret as user and password, joined by a
                // colon and Base64-encoded over UTF-8. For example, "a" and "b" become "YTpi".
                var user = await RequireSecretAsync(auth.ClientId, "clientId", ct).ConfigureAwait(false);
                var pass = await RequireSecretAsync(auth.ClientSecret, "clientSecret", ct).ConfigureAwait(false);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Basic",
                    Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(user + ":" + pass)));
                break;
            case ApiAuthType.OAuth2ClientCredentials:
                // Tokens come from the shared cache and are fetched through a separate named
                // client, not the connector's own client.
                var token = await _tokens.GetTokenAsync(auth, _http.CreateClient(OAuthClientName), _secrets, ct).ConfigureAwait(false);
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
                break;
            default:
                // `ProbeAsync` catches this and reports it as an "error" result.
                throw new ConnectorException($"Unsupported auth type {auth.Type}.");
        }
    }

    private async ValueTask<string> RequireSecretAsync(string? value, string what, CancellationToken ct)
    {
        // A value that is null or resolves to an empty string fails with the name of the missing
        // field, rather than sending blank credentials.
        var secret = await SecretReference.ResolveIfReferenceAsync(_secrets, value, ct).ConfigureAwait(false);
        return string.IsNullOrEmpty(secret)
            ? throw new ConnectorException($"Auth configuration of {_ref} is missing '{what}'.")
            : secret;
    }

    /// <summary>
    /// Only identifier-shaped names in braces match. "{1x}", "{a-b}" and the JSON braces in
    /// `{"a":1}` are left as literal text.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z_][A-Za-z0-9_]*)\}", RegexOptions.CultureInvariant)]
    private static partial Regex PlaceholderRegex();

    /// <summary>
    /// Replaces <c>{name}</c> path placeholders with percent-escaped parameter values. A value of
    /// "." or ".." is refused: escaping leaves dots as they are, and URI resolution would drop
    /// segments and send the request to another endpoint.
    /// </summary>
    public static string ExpandPath(string template, IReadOnlyDictionary<string, JsonValue?> parameters) =>
        Expand(template, parameters, value => Uri.EscapeDataString(PlainValue(value)) is var escaped and not ("." or "..")
            ? escaped
            : throw new ConnectorException("A path parameter cannot be '.' or '..'."));

    /// <summary>Replaces <c>{name}</c> placeholders inside a JSON body template with JSON-encoded values.</summary>
    public static string ExpandBody(string template, IReadOnlyDictionary<string, JsonValue?> parameters) =>
        Expand(template, parameters, value => JsonEncodedText.Encode(PlainValue(value), JavaScriptEncoderRelaxed.Encoder).ToString());

    private static string Expand(
        string template,
        IReadOnlyDictionary<string, JsonValue?> parameters,
        Func<JsonValue?, string> format)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(parameters);
        // Every placeholder must name a key in the bag, or the whole expansion throws. A key that
        // is present with a null value renders as an empty string.
        return PlaceholderRegex().Replace(template, match =>
        {
            // Group 1 is the bare name inside the braces, without the braces themselves.
            var name = match.Groups[1].Value;
            if (!parameters.TryGetValue(name, out var value))
            {
                throw new ConnectorException($"Template references unknown parameter '{name}'.");
            }

            return format(value);
        });
    }

    /// <summary>Renders a parameter value as plain text (path/query context, no JSON quoting).</summary>
    public static string PlainValue(JsonValue? value) => value is null
        ? string.Empty
        : value.GetValueKind() switch
        {
            JsonValueKind.String => value.GetValue<string>(),
            JsonValueKind.Number => CanonicalJson.TryGetDecimal(value, out var number)
                ? CanonicalJson.FormatNumber(number)
                : value.ToJsonString(),
            JsonValueKind.True => "true",
            JsonValueKind.False => "false",
            JsonValueKind.Null => string.Empty,
            _ => value.ToJsonString(),
        };

    /// <summary>
    /// Maps an exchange into a <see cref="ConnectorResult"/>: the error map first, then
    /// non-2xx, then JSON response mapping onto the declared outputs. Pure and
    /// side-effect free.
    /// </summary>
    public static ConnectorResult Interpret(ApiOperation op, ApiExchange exchange, int attempts)
    {
        ArgumentNullException.ThrowIfNull(op);
        ArgumentNullException.ThrowIfNull(exchange);

        // Even when parsing succeeds, the body can be null, because the JSON text "null" parses to
        // a null node.
        JsonNode? body = null;
        var bodyIsJson = false;
        if (!string.IsNullOrWhiteSpace(exchange.Body))
        {
            try
            {
                body = JsonNode.Parse(exchange.Body);
                bodyIsJson = true;
            }
            catch (JsonException)
            {
                // A non-JSON body is not an error by itself; it only matters for WhenPath matching
                // and for response mapping.
                body = null;
            }
        }

        // Mappings are tried in order and the first match decides. They run before the status
        // check, so a WhenPath can turn a 200 response into a denial.
        if (op.ErrorMap is not null)
        {
            foreach (var mapping in op.ErrorMap)
            {
                // A mapping matches on an exact status or on a truthy path. The path is only
                // evaluated when the body parsed as JSON.
                var match = mapping.WhenStatus == exchange.StatusCode
                    || (mapping.WhenPath is not null && bodyIsJson && JsonPathLite.IsTruthy(JsonPathLite.Select(body, mapping.WhenPath)));
                if (!match)
                {
                    continue;
                }

                // A Then value outside the three handled cases falls through to the next mapping.
                switch (mapping.Then)
                {
                    case ErrorAction.Deny:
                        return ConnectorResult.Failed(
                            op,
                            $"HTTP {exchange.StatusCode} matched an error mapping{(mapping.WhenPath is null ? string.Empty : " (" + mapping.WhenPath + ")")}.",
                            "error",
                            attempts);
                    // Unknown succeeds with every output null except boolean outputs, which are
                    // forced to false, and reports the status "hit-false".
                    case ErrorAction.Unknown:
                        var nullOutputs = ConnectorResult.NullOutputs(op);
                        foreach (var output in op.Outputs.Where(o => o.Type == FieldType.Boolean))
                        {
                            nullOutputs[output.Name] = false;
                        }

                        return ConnectorResult.Ok(nullOutputs, "hit-false", attempts);
                    // Flag still succeeds and maps outputs when the body is JSON, but sets
                    // ForceFlag for the caller.
                    case ErrorAction.Flag:
                        var flagged = bodyIsJson ? MapOutputs(op, body!) : ConnectorResult.NullOutputs(op);
                        return new ConnectorResult
                        {
                            Success = true,
                            Outputs = flagged,
                            Status = "flagged",
                            Attempts = attempts,
                            ForceFlag = true,
                            ResponseSummary = Summary(exchange),
                        };
                }
            }
        }

        // Reached only when no error mapping matched. The body is quoted in the message, cut to
        // 200 characters.
        if (exchange.StatusCode is < 200 or > 299)
        {
            return ConnectorResult.Failed(
                op,
                $"HTTP {exchange.StatusCode}{(string.IsNullOrWhiteSpace(exchange.Body) ? string.Empty : ": " + Truncate(exchange.Body))}",
                "http-error",
                attempts);
        }

        // JSON is required only when there is something to map. A 2xx response with a non-JSON
        // body and no response map succeeds with all outputs null.
        if (op.ResponseMap.Count > 0 && !bodyIsJson)
        {
            return ConnectorResult.Failed(op, "Response body is not JSON.", "error", attempts);
        }

        return new ConnectorResult
        {
            Success = true,
            Outputs = MapOutputs(op, body),
            Status = "ok",
            Attempts = attempts,
            ResponseSummary = Summary(exchange),
        };
    }

    private static JsonObject MapOutputs(ApiOperation op, JsonNode? body)
    {
        // Starting from nulls guarantees every declared output is present. Mappings to undeclared
        // names are skipped, and a later mapping to the same output overwrites an earlier one.
        var outputs = ConnectorResult.NullOutputs(op);
        var declared = op.Outputs.ToDictionary(o => o.Name, StringComparer.Ordinal);
        foreach (var mapping in op.ResponseMap)
        {
            if (!declared.TryGetValue(mapping.Output, out var declaredOutput))
            {
                continue;
            }

            JsonNode? selected;
            try
            {
                selected = JsonPathLite.Select(body, mapping.Path);
            }
            catch (FormatException)
            {
                // A malformed mapping path yields a neutral output rather than throwing.
                selected = null;
            }

            // A path that selects nothing, or a value of the wrong kind, leaves the output null.
            outputs[mapping.Output] = ConvertOutput(selected, declaredOutput.Type);
        }

        return outputs;
    }

    /// <summary>Converts a selected JSON node to the canonical <see cref="JsonValue"/> for a declared output type.</summary>
    public static JsonNode? ConvertOutput(JsonNode? node, FieldType type)
    {
        if (node is null)
        {
            return null;
        }

        switch (type)
        {
            case FieldType.String:
                // Scalars render as plain text; arrays and objects are serialized as compact JSON
                // text.
                return node is JsonValue sv
                    ? JsonValue.Create(PlainValue(sv))
                    : JsonValue.Create(CanonicalJson.Serialize(node, indented: false));
            case FieldType.Number:
                if (node is JsonValue nv)
                {
                    if (CanonicalJson.TryGetDecimal(nv, out var dv) && nv.GetValueKind() == JsonValueKind.Number)
                    {
                        return JsonValue.Create(dv);
                    }

                    // Numeric strings are parsed with the invariant culture and exponents allowed,
                    // so "1.5e3" becomes 1500. Text that cannot be parsed gives null.
                    if (nv.GetValueKind() == JsonValueKind.String
                        && decimal.TryParse(nv.GetValue<string>(), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                    {
                        return JsonValue.Create(parsed);
                    }
                }

                return null;
            case FieldType.Boolean:
                if (node is JsonValue bv)
                {
                    switch (bv.GetValueKind())
                    {
                        case JsonValueKind.True:
                            return JsonValue.Create(true);
                        case JsonValueKind.False:
                            return JsonValue.Create(false);
                        // `bool.TryParse` ignores case, so "TRUE" maps to true. Numbers such as 1
                        // are not booleans here and give null.
                        case JsonValueKind.String when bool.TryParse(bv.GetValue<string>(), out var parsed):
                            return JsonValue.Create(parsed);
                    }
                }

                return null;
            case FieldType.Date:
                // Date strings are passed through as they are, without any format check.
                return node is JsonValue dateV && dateV.GetValueKind() == JsonValueKind.String
                    ? JsonValue.Create(dateV.GetValue<string>())
                    : null;
            case FieldType.List:
                // Cloning is needed because a JsonNode can have only one parent; the selected node
                // still belongs to the response tree.
                return node is JsonArray ? node.DeepClone() : null;
            case FieldType.Object:
                return node is JsonObject ? node.DeepClone() : null;
            default:
                return null;
        }
    }

    /// <summary>
    /// Length counts UTF-16 characters of the decoded body, not bytes on the wire.
    /// </summary>
    private static JsonNode Summary(ApiExchange exchange) => new JsonObject
    {
        ["status"] = exchange.StatusCode,
        ["contentType"] = exchange.ContentType,
        ["bodyLength"] = exchange.Body.Length,
    };

    /// <summary>
    /// For example, a 250-character body becomes its first 200 characters followed by an ellipsis.
    /// </summary>
    private static string Truncate(string text) => text.Length <= 200 ? text : text[..200] + "…";

    private static class JavaScriptEncoderRelaxed
    {
        /// <summary>
        /// Relaxed escaping escapes only what JSON requires, leaving non-ASCII and HTML-sensitive
        /// characters as they are. Body templates must supply their own quotes around string
        /// placeholders.
        /// </summary>
        public static readonly JavaScriptEncoder Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
    }
}

/// <summary>
/// The result of <see cref="ApiConnector.ProbeAsync"/>: the raw exchange (null when no
/// exchange ever completed) beside the abstract connector result.
/// </summary>
public sealed record ApiProbe(ApiExchange? Exchange, ConnectorResult Result, double DurationMs);
