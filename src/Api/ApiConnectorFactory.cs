/*
 * Turns a stored connector version record into a runnable API connector for the requested
 * execution mode. Create checks that the definition is an API connector and picks the production
 * or test target JSON. ApiTarget.FromJson parses it, and Bind passes the result to a new
 * ApiConnector together with the HTTP factory, secret resolver, resilience pipelines and token
 * cache held by this factory. Sandbox mode returns a SandboxConnector every time; its test
 * connector is null when no test target is set.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Verdict.RuleEngine.Abstractions;

namespace Verdict.RuleEngine.Connectors.Api;

/// <summary>
/// Builds API connectors from definition records. Production mode binds the production
/// target to a production client; sandbox wraps the test target, when one is configured,
/// in a sandbox connector.
/// </summary>
public sealed class ApiConnectorFactory : IConnectorFactory
{
	private readonly IConnectorDefinitionStore _store;

	private readonly IHttpClientFactory _http;

	private readonly ISecretResolver _secrets;

	private readonly ApiResiliencePipelines _pipelines;

	/// <summary>
	/// This single cache is handed to every connector this factory builds, so connectors with the
	/// same token URL, client id and scope reuse one token.
	/// </summary>
	private readonly OAuthTokenCache _tokens;

	private readonly ILoggerFactory _loggerFactory;

	public ApiConnectorFactory(
		IConnectorDefinitionStore store,
		IHttpClientFactory httpClientFactory,
		ISecretResolver? secrets = null,
		ApiResiliencePipelines? pipelines = null,
		OAuthTokenCache? tokens = null,
		ILoggerFactory? loggerFactory = null)
	{
		_store = store ?? throw new ArgumentNullException(nameof(store));
		_http = httpClientFactory ?? throw new ArgumentNullException(nameof(httpClientFactory));
		// Only the store and HTTP factory are required; the other dependencies fall back to
		// defaults here.
		_secrets = secrets ?? NullSecretResolver.Instance;
		_pipelines = pipelines ?? new ApiResiliencePipelines();
		_tokens = tokens ?? new OAuthTokenCache();
		_loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
	}

	public ConnectorKind Kind => ConnectorKind.Api;

	public IConnector Create(ConnectorVersionRecord record, ExecutionMode mode)
	{
		ArgumentNullException.ThrowIfNull(record);
		var def = record.Definition;
		// A record of another kind is rejected before any target JSON is parsed.
		if (def.Kind != ConnectorKind.Api)
		{
			throw new ConnectorException($"Connector {record.Ref} is not an API connector.");
		}

		// A missing production target throws only in Production mode, and any mode other than
		// Production or Sandbox throws ArgumentOutOfRangeException.
		return mode switch
		{
			ExecutionMode.Production => Bind(
				def, record.Ref,
				ApiTarget.FromJson(def.ProdTarget ?? throw new ConnectorException($"Connector {record.Ref} has no production target."))),
			ExecutionMode.Sandbox => new SandboxConnector(
				_store, record.Ref, ConnectorKind.Api,
				testConnector: def.TestTarget is null ? null : Bind(def, record.Ref, ApiTarget.FromJson(def.TestTarget))),
			_ => throw new ArgumentOutOfRangeException(nameof(mode)),
		};
	}

	/// <summary>
	/// Each bound connector gets its own logger from the shared logger factory.
	/// </summary>
	private ApiConnector Bind(ConnectorDefinition def, ConnectorRef @ref, ApiTarget target)
		=> new(def, @ref, target, _http, _secrets, _pipelines, _tokens, _loggerFactory.CreateLogger<ApiConnector>());
}
