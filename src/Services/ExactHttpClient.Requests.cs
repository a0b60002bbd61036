/*
 * Obtains OAuth tokens for Exact Online and provides the generic entity helpers that the
 * per-entity calls use. ExchangeCodeAsync trades an authorization code for tokens at the region's
 * token endpoint. GetAccessTokenAsync first tries the cached token without locking; it then
 * serializes refreshes with the in-process _tokenLock and a lock shared across instances, keyed on
 * a hash of the client ID. A refresh can rotate the refresh token, so the code records the
 * old-to-new mapping, updates the connection and persists the tokens. The entity helpers build the
 * URL, call SendAsync, and turn the JToken envelope into typed data with ToResponse plus
 * ReadEntity or ReadList.
 */
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Represents a typed Exact Online REST client.
/// </summary>
public partial class ExactHttpClient
{
    #region OAuth

    /// <summary>
    /// Exchanges an authorization code for tokens.
    /// </summary>
    public virtual async Task<(ExactTokenResponse token, string error)> ExchangeCodeAsync(
        ExactRegion region,
        string clientId,
        string clientSecret,
        string code,
        string redirectUri)
    {
        // Both credentials are checked before any network call; they are trimmed only when sent.
        if (string.IsNullOrWhiteSpace(clientId) || string.IsNullOrWhiteSpace(clientSecret))
            return (null, "Exact Online client ID and client secret are required.");

        // No connection exists yet, so the token endpoint comes from the region base URL; the
        // third tuple element, the OAuth error code, is not used here.
        var (tokenData, error, _) = await RequestTokenAsync(
            ExactOnlineDefaults.GetRegionBaseUrl(region),
            [
                new KeyValuePair<string, string>("grant_type", "authorization_code"),
                new KeyValuePair<string, string>("code", code),
                new KeyValuePair<string, string>("redirect_uri", redirectUri),
                new KeyValuePair<string, string>("client_id", clientId.Trim()),
                new KeyValuePair<string, string>("client_secret", clientSecret.Trim()),
            ]);

        if (tokenData == null)
            return (null, error);

        // An exchange without a refresh token is a failure, because GetAccessTokenAsync refuses
        // connections that lack one.
        if (string.IsNullOrWhiteSpace(tokenData.RefreshToken))
            return (null, "Exact Online did not return a refresh token.");

        return (tokenData, null);
    }

    /// <summary>
    /// Gets a valid access token, refreshing shared tokens when needed.
    /// </summary>
    public virtual async Task<(string accessToken, string error)> GetAccessTokenAsync(
        ExactConnection connection,
        string declinedToken = null)
    {
        if (connection == null || !connection.HasCredentials)
            return (null, "Exact Online store configuration is incomplete.");

        if (string.IsNullOrWhiteSpace(connection.RefreshToken))
            return (null, "Exact Online is not connected for this store. Connect it in the plugin configuration.");

        // Fast path without locking: apply any recorded rotation, then reuse a cached token if one
        // is still valid.
        await ApplyRotationAsync(connection, true);

        // The token that SendAsync saw rejected with 401 arrives as declinedToken and is passed to
        // every validity check.
        if (TryGetValidToken(connection, declinedToken, out var access))
            return (access, null);

        // Only one refresh per process runs at a time; the finally block releases the semaphore on
        // every exit, including the returns inside the loop.
        await _tokenLock.WaitAsync();
        try
        {
            // Ten tries at the shared lock, each failure followed by a two-second wait, bound the
            // wait before the timeout message.
            for (var attempt = 0; attempt < 10; attempt++)
            {
                // Checked again after waiting, because another caller may have refreshed while
                // this one was blocked.
                await ApplyRotationAsync(connection, false);

                if (TryGetValidToken(connection, declinedToken, out access))
                    return (access, null);

                string result = null;
                string error = null;

                // The shared lock is named by a hash of the client ID and held for TokenLockTime;
                // the returned flag decides whether this pass produced a final outcome.
                var lockTaken = await _locker.PerformActionWithLockAsync(
                    "Exact.OAuth." + GetHash(connection.ClientId), ExactOnlineDefaults.TokenLockTime,
                    async () =>
                    {
                        // Tokens are reloaded from storage inside the lock because another
                        // instance may already have stored a newer refresh token.
                        await ReloadTokensAsync(connection);
                        await ApplyRotationAsync(connection, false);

                        if (TryGetValidToken(connection, declinedToken, out var validToken))
                        {
                            result = validToken;

                            return;
                        }

                        // a declined token is refreshed even when it has not expired yet; the request loop asks only once
                        var (tokenData, tokenError, tokenErrorCode) = await RequestTokenAsync(
                            connection.BaseUrl,
                            [
                                new KeyValuePair<string, string>("grant_type", "refresh_token"),
                                new KeyValuePair<string, string>("refresh_token", connection.RefreshToken.Trim()),
                                new KeyValuePair<string, string>("client_id", connection.ClientId.Trim()),
                                new KeyValuePair<string, string>("client_secret", connection.ClientSecret.Trim()),
                            ]);

                        if (tokenData == null)
                        {
                            // The OAuth error code picks the message: invalid_grant asks for a
                            // reconnect, invalid_client points at the credentials, and any other
                            // code gets the generic refresh failure.
                            error = string.Equals(tokenErrorCode, "invalid_grant", StringComparison.InvariantCultureIgnoreCase)
                                ? "Exact Online must be reconnected for this store. " + tokenError
                                : string.Equals(tokenErrorCode, "invalid_client", StringComparison.InvariantCultureIgnoreCase)
                                    ? "Exact Online rejected the configured client ID or client secret. " + tokenError
                                    : "Unable to refresh Exact Online access token. " + tokenError + " Please reconnect Exact Online.";

                            return;
                        }

                        // A missing or non-positive ExpiresIn falls back to the default lifetime;
                        // for example, ExpiresIn 600 gives an expiry ten minutes after now.
                        var expiresIn = tokenData.ExpiresIn > 0 ? tokenData.ExpiresIn : ExactOnlineDefaults.DefaultAccessTokenLifetimeSeconds;
                        var expiresOnUtc = DateTime.UtcNow.AddSeconds(expiresIn);
                        var oldToken = connection.RefreshToken.Trim();
                        // When the response carries no new refresh token, the old one stays in
                        // use.
                        var newToken = string.IsNullOrWhiteSpace(tokenData.RefreshToken)
                            ? oldToken
                            : tokenData.RefreshToken.Trim();

                        // Access tokens are cached under a key built from the connection and the
                        // current refresh token.
                        _accessTokens[GetTokenKey(connection, newToken)] = (tokenData.AccessToken, expiresOnUtc);

                        // On rotation, the old key is mapped to the new refresh token and its
                        // cached access token is dropped, so holders of the old token can be moved
                        // forward.
                        if (newToken != oldToken)
                        {
                            _rotatedRefreshTokens[GetTokenKey(connection, oldToken)] = newToken;
                            _accessTokens.TryRemove(GetTokenKey(connection, oldToken), out _);
                        }

                        // The connection is updated in place before the tokens are persisted.
                        connection.RefreshToken = newToken;
                        connection.AccessToken = tokenData.AccessToken;
                        connection.AccessTokenExpiresOnUtc = expiresOnUtc;

                        await SaveTokensAsync(connection, newToken, tokenData.AccessToken, expiresOnUtc);

                        result = tokenData.AccessToken;
                    });

                // Once the locked action has run, its result or error is final, with a generic
                // message when neither was set.
                if (lockTaken)
                    return string.IsNullOrEmpty(result)
                        ? (null, error ?? "Unable to get a valid Exact Online access token.")
                        : (result, null);

                // The lock was held elsewhere, so wait, pick up whatever the other holder stored,
                // and retry.
                await Task.Delay(TimeSpan.FromSeconds(2));
                await ReloadTokensAsync(connection);
            }

            return (null, "Timed out waiting for the Exact Online token refresh.");
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    #endregion

    #region Response handling

    /// <summary>
    /// Converts an Exact envelope into a typed response.
    /// </summary>
    public static ExactResponse<T> ToResponse<T>(
        ExactResponse<JToken> raw,
        Func<JToken, T> select)
    {
        // All status, error and rate-limit fields are copied from the raw envelope, so typed
        // callers see the same flags as raw ones.
        var response = new ExactResponse<T>
        {
            IsSuccess = raw.IsSuccess,
            StatusCode = raw.StatusCode,
            Method = raw.Method,
            Url = raw.Url,
            RequestBody = raw.RequestBody,
            Body = raw.Body,
            NextUrl = raw.NextUrl,
            Error = raw.Error,
            ErrorCode = raw.ErrorCode,
            IsValidationError = raw.IsValidationError,
            IsAuthorizationError = raw.IsAuthorizationError,
            IsNotFound = raw.IsNotFound,
            IsTimeout = raw.IsTimeout,
            IsUncertain = raw.IsUncertain,
            IsRateLimited = raw.IsRateLimited,
            DailyLimitReached = raw.DailyLimitReached,
            RetryAtUtc = raw.RetryAtUtc,
            MinutelyLimit = raw.MinutelyLimit,
            MinutelyRemaining = raw.MinutelyRemaining,
            MinutelyResetUtc = raw.MinutelyResetUtc,
            DailyLimit = raw.DailyLimit,
            DailyRemaining = raw.DailyRemaining,
            DailyResetUtc = raw.DailyResetUtc,
            Division = raw.Division,
            DurationMs = raw.DurationMs,
            IsComplete = raw.IsComplete,
        };

        // Data is only selected on success with a non-null payload; otherwise Data keeps its
        // default.
        if (!raw.IsSuccess || raw.Data == null)
            return response;

        // A selector failure turns the response into a failure; for anything but GET it is marked
        // uncertain because the server may already have applied the change.
        try { response.Data = select(raw.Data); }
        catch (Exception ex)
        {
            response.IsSuccess = false;
            response.IsUncertain = raw.Method != HttpMethod.Get.Method;
            response.Error = "Unable to read Exact Online response data. " + ex.Message;
        }

        return response;
    }

    /// <summary>
    /// Reads the first entity from an Exact data payload.
    /// </summary>
    public static T ReadEntity<T>(JToken data)
    {
        // Three payload shapes are accepted: an object with a results array gives its first
        // element, a bare array gives its first element, and anything else is converted directly;
        // empty arrays give the default value.
        var serializer = JsonSerializer.Create(SerializerSettings);

        if (data is JObject root && root["results"] is JArray results)
            return results.Count == 0 ? default : results[0].ToObject<T>(serializer);

        if (data is JArray array)
            return array.Count == 0 ? default : array[0].ToObject<T>(serializer);

        return data.ToObject<T>(serializer);
    }

    /// <summary>
    /// Reads list entities from an Exact data payload.
    /// </summary>
    public static List<T> ReadList<T>(JToken data)
    {
        var serializer = JsonSerializer.Create(SerializerSettings);

        // The payload is unwrapped the same way as in ReadEntity, but any non-array payload, such
        // as a single object, yields an empty list.
        JToken payload = data is JObject root && root["results"] is JArray results
            ? results
            : data;

        return payload is JArray array
            ? array.Select(item => item.ToObject<T>(serializer)).ToList()
            : [];
    }

    #endregion

    #region Entity helpers

    /// <summary>
    /// Gets a single entity.
    /// </summary>
    public virtual async Task<ExactResponse<T>> GetEntityAsync<T>(
        ExactConnection connection,
        string path,
        IEnumerable<KeyValuePair<string, string>> query = null)
    {
        // No division is passed to SendAsync, so both the URL and the throttling use
        // connection.Division.
        var raw = await SendAsync(connection, HttpMethod.Get, BuildApiUrl(connection, connection.Division, path, query));

        return ToResponse(raw, ReadEntity<T>);
    }

    /// <summary>
    /// Gets a list of entities, optionally following Exact's $skip token.
    /// </summary>
    public virtual async Task<ExactResponse<List<T>>> GetListAsync<T>(
        ExactConnection connection,
        string path,
        IEnumerable<KeyValuePair<string, string>> query = null,
        int maxPages = 10,
        int? division = null)
    {
        // An explicit division overrides the connection's for the URL, the quota check and the
        // throttling.
        var targetDivision = division ?? connection.Division;
        var url = BuildApiUrl(connection, targetDivision, path, query);
        var items = new List<T>();
        ExactResponse<List<T>> response = null;

        // A maxPages below 1 counts as 1; the loop also stops as soon as a page returns no next
        // link.
        for (var page = 1; page <= Math.Max(1, maxPages) && !string.IsNullOrEmpty(url); page++)
        {
            var raw = await SendAsync(connection, HttpMethod.Get, url, division : targetDivision);
            response = ToResponse(raw, ReadList<T>);

            // A failed page is returned as it stands, and items gathered from earlier pages are
            // dropped.
            if (!response.IsSuccess)
                return response;

            items.AddRange(response.Data ?? []);
            // Each next link is sent as is, so it passes the trusted-URL check in
            // ExecuteRequestAsync on every page.
            url = response.NextUrl;
        }

        // The response is only null here when the starting URL was empty and no request was sent.
        response ??= new() { IsSuccess = true, Method = HttpMethod.Get.Method, Url = url };
        response.Data = items;
        // IsComplete is true only when no next link is left; for example, with maxPages 5 and a
        // fifth page that still carries __next, it is false.
        response.IsComplete = string.IsNullOrEmpty(url);

        return response;
    }

    /// <summary>
    /// Posts an entity to Exact.
    /// </summary>
    public virtual async Task<ExactResponse<T>> PostAsync<T>(
        ExactConnection connection,
        string path,
        object body)
    {
        var raw = await SendAsync(connection, HttpMethod.Post, BuildApiUrl(connection, connection.Division, path, null), body);

        return ToResponse(raw, ReadEntity<T>);
    }

    /// <summary>
    /// Puts an entity to Exact.
    /// </summary>
    public virtual async Task<ExactResponse<JToken>> PutAsync(
        ExactConnection connection,
        string path,
        object body)
    {
        // PUT and DELETE skip ToResponse and hand back the raw JToken envelope.
        return await SendAsync(connection, HttpMethod.Put, BuildApiUrl(connection, connection.Division, path, null), body);
    }

    /// <summary>
    /// Deletes an entity from Exact.
    /// </summary>
    public virtual async Task<ExactResponse<JToken>> DeleteAsync(
        ExactConnection connection,
        string path)
    {
        return await SendAsync(connection, HttpMethod.Delete, BuildApiUrl(connection, connection.Division, path, null));
    }

    #endregion
}
