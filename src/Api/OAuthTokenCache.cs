/*
 * Fetches OAuth2 client-credentials access tokens and reuses them per token URL, client id and
 * scope. GetTokenAsync first checks the in-memory dictionary. On a miss it resolves the client id
 * and secret through the secret resolver and posts a form to the token endpoint. It then stores
 * the returned access_token with its computed expiry. The clock comes from an injectable
 * TimeProvider so expiry checks can be driven by a controlled time source, and Clear drops every
 * cached token.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Verdict.RuleEngine.Connectors.Api;

/// <summary>
/// Resolves and caches OAuth2 client-credentials access tokens. A token is cached per
/// (token URL, client id, scope) until 30 seconds before it expires. A missing token URL
/// fails loud here rather than sending an unauthenticated client-credentials request.
/// </summary>
public sealed class OAuthTokenCache
{
	private readonly TimeProvider _time;

	/// <summary>
	/// Each successful fetch overwrites the entry for its key rather than merging with it.
	/// </summary>
	private readonly ConcurrentDictionary<string, (string Token, DateTimeOffset Expires)> _tokens = new(StringComparer.Ordinal);

	public OAuthTokenCache(TimeProvider? timeProvider = null)
	{
		_time = timeProvider ?? TimeProvider.System;
	}

	/// <summary>Returns a valid bearer token, fetching or refreshing it as needed.</summary>
	public async Task<string> GetTokenAsync(ApiAuthConfig auth, HttpClient client, ISecretResolver secrets, CancellationToken ct)
	{
		ArgumentNullException.ThrowIfNull(auth);
		ArgumentNullException.ThrowIfNull(client);
		ArgumentNullException.ThrowIfNull(secrets);
		if (string.IsNullOrWhiteSpace(auth.TokenUrl) || string.IsNullOrWhiteSpace(auth.ClientId))
		{
			throw new ConnectorException("OAuth2 client credentials require 'tokenUrl' and 'clientId'.");
		}

		// The key uses the raw ClientId before secret resolution, and a null Scope leaves the last
		// segment empty, so the key ends in '|'.
		var key = $"{auth.TokenUrl}|{auth.ClientId}|{auth.Scope}";
		var now = _time.GetUtcNow();
		// The 30-second margin means a token with 31 seconds left is returned, while one with 29
		// seconds left is fetched again.
		if (_tokens.TryGetValue(key, out var cached) && cached.Expires > now.AddSeconds(30))
		{
			return cached.Token;
		}

		// An unresolved value becomes an empty string, so no form field is ever null.
		var clientId = await SecretReference.ResolveIfReferenceAsync(secrets, auth.ClientId, ct).ConfigureAwait(false) ?? string.Empty;
		var clientSecret = await SecretReference.ResolveIfReferenceAsync(secrets, auth.ClientSecret, ct).ConfigureAwait(false) ?? string.Empty;

		var form = new Dictionary<string, string>
		{
			["grant_type"] = "client_credentials",
			["client_id"] = clientId,
			["client_secret"] = clientSecret,
		};
		if (!string.IsNullOrWhiteSpace(auth.Scope))
		{
			form["scope"] = auth.Scope;
		}

		using var request = new HttpRequestMessage(HttpMethod.Post, auth.TokenUrl)
		{
			Content = new FormUrlEncodedContent(form),
		};

		using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
		// The body is read before the status check, but the failure message carries only the
		// status code.
		var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
		if (!response.IsSuccessStatusCode)
		{
			throw new ConnectorException($"OAuth2 token request to {auth.TokenUrl} failed with HTTP {(int)response.StatusCode}.");
		}

		JsonNode? parsed;
		try
		{
			parsed = JsonNode.Parse(body);
		}
		catch (JsonException ex)
		{
			throw new ConnectorException("OAuth2 token response is not JSON.", ex);
		}

		var accessToken = parsed?["access_token"]?.GetValue<string>();
		if (string.IsNullOrEmpty(accessToken))
		{
			throw new ConnectorException("OAuth2 token response has no 'access_token'.");
		}

		// A missing or non-numeric expires_in falls back to 3600 seconds. Expiry counts from
		// `now`, taken before the request: with expires_in 300, the token is served from cache
		// until about 270 seconds after that moment.
		var expiresIn = parsed?["expires_in"] is JsonValue ev
			&& Dsl.CanonicalJson.TryGetDecimal(ev, out var seconds) ? (double)seconds : 3600;
		_tokens[key] = (accessToken, now.AddSeconds(expiresIn));
		return accessToken;
	}

	public void Clear() => _tokens.Clear();
}
