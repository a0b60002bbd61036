using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Low-level REST client for the Exact Online API. Handles OAuth token refresh,
/// throttling handling (1 request in flight per connection, max 60/min) and standardized errors.
/// </summary>
public partial class ExactHttpClient
{
    #region Methods

    protected virtual async Task SaveTokensAsync(ExactConnection connection, string refreshToken, string accessToken, DateTime expiresOnUtc)
    {
        if (connection.SaveTokensAsync is null)
            return;

        //Exact rotates the refresh token: persist the new token right away so it survives a Blazor circuit loss / server restart. We retry once: if the save fails, the next call still holds the previous token and recovers.
        var attempt = 1;

        while (attempt <= 2)
        {
            try
            {
                await connection.SaveTokensAsync.Invoke(refreshToken, accessToken, expiresOnUtc);
                await LogMessageAsync($"Exact tokens saved for store {connection.StoreId} (refresh token {Mask(refreshToken)}).");

                break;
            }
            catch (Exception exception)
            {
                if (attempt == 2)
                    await _logger.ErrorAsync($"Exact tokens for store {connection.StoreId} could not be saved: they are valid in memory, but will be lost after a restart.", exception);
            }

            attempt++;
        }
    }

    /// <summary>
    /// Applies the last token that was saved: either by the call just returned
    /// or in parallel by another call in the same connection (i.e. order import while an import runs).
    /// Used to adopt a newer token when a call appears to already fail with it.
    /// </summary>
    protected virtual async Task ApplyRotationAsync(ExactConnection connection, bool save)
    {
        var newest = GetNewestRefreshToken(connection, connection.RefreshToken);

        if (string.IsNullOrEmpty(newest) || newest == connection.RefreshToken?.Trim())
            return;

        connection.RefreshToken = newest;

        if (_accessTokens.TryGetValue(GetTokenKey(connection, newest), out var cached))
        {
            connection.AccessToken = cached.AccessToken;
            connection.AccessTokenExpiresOnUtc = cached.ExpiresOnUtc;
        }

        if (save && connection.AccessTokenExpiresOnUtc.HasValue)
            await SaveTokensAsync(connection, newest, connection.AccessToken!, connection.AccessTokenExpiresOnUtc.Value);
    }

    /// <summary>
    /// A known, still-valid access token for the connection (no network call). The in-memory cache wins over the login token, because the latter belongs to a previous session.
    /// </summary>
    protected static bool TryGetValidToken(ExactConnection connection, string declinedToken, out string token)
    {
        token = null;

        var limit = DateTime.UtcNow.Add(ExactOnlineDefaults.TokenRefreshWindow);
        var cacheKey = GetTokenKey(connection, connection.RefreshToken);

        if (_accessTokens.TryGetValue(cacheKey, out var cached)
            && cached.ExpiresOnUtc > limit
            && cached.AccessToken != declinedToken)
        {
            token = cached.AccessToken;
            return true;
        }

        if (!string.IsNullOrWhiteSpace(connection.AccessToken)
            && connection.AccessTokenExpiresOnUtc.HasValue
            && connection.AccessTokenExpiresOnUtc.Value > limit
            && connection.AccessToken != declinedToken)
        {
            token = connection.AccessToken.Trim();
            _accessTokens[cacheKey] = (token, connection.AccessTokenExpiresOnUtc.Value);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Reloads the valid pair of tokens from the store settings when an OAuth call fails, i.e. a parallel process
    /// (background job, order import, other circuit) has in the meantime rotated tokens without that reaching
    /// the connection in memory.
    /// </summary>
    protected virtual async Task ReloadTokensAsync(ExactConnection connection)
    {
        if (connection.ReloadTokensAsync is null)
            return;

        try
        {
            var (refreshToken, accessToken, expiresOnUtc) = await connection.ReloadTokensAsync.Invoke();

            if (string.IsNullOrWhiteSpace(refreshToken))
                return;

            connection.RefreshToken = refreshToken.Trim();
            connection.AccessToken = accessToken?.Trim();
            connection.AccessTokenExpiresOnUtc = expiresOnUtc;
        }
        catch (Exception exception)
        {
            await LogMessageAsync($"Exact tokens for store {connection.StoreId} could not be reloaded: {exception.Message}");
        }
    }

    /// <summary>
    /// Applies the standard Exact error handling for a response: fills the
    /// error of <paramref name="result"/> and returns whether a failed result
    /// may nevertheless be retried (transient errors on GET requests).
    /// </summary>
    protected static bool ApplyError<TResult>(ExactResponse<TResult> result, HttpResponseMessage response, bool isGet)
    {
        (result.Error, result.ErrorCode) = ParseError(result.StatusCode, result.Body);

        switch (response.StatusCode)
        {
            case HttpStatusCode.BadRequest:
            case HttpStatusCode.MethodNotAllowed:
            case HttpStatusCode.NotAcceptable:
            case HttpStatusCode.Conflict:
            case HttpStatusCode.PreconditionFailed:
            case HttpStatusCode.UnsupportedMediaType:
                result.IsValidationError = true;
                return false;

            case HttpStatusCode.Unauthorized:
                result.IsAuthorizationError = true;
                result.Error += " Check the credentials and permissions of the Exact app.";
                return false;

            case HttpStatusCode.Forbidden:
                result.IsAuthorizationError = true;
                result.Error += " The Exact app/division is not allowed to use the API.";
                return false;

            case HttpStatusCode.NotFound:
                result.IsNotFound = true;
                return false;

            default:
                if (result.StatusCode >= 500)
                {
                    //With write requests we cannot know whether Exact has already processed them.
                    if (!isGet)
                        result.IsUncertain = true;

                    return isGet;
                }

                return false;
        }
    }

    /// <summary>
    /// Parses the error message and technical error code from an Exact error body.
    /// </summary>
    public static (string Error, string ErrorCode) ParseError(int statusCode, string body)
    {
        var message = statusCode > 0 ? $"Exact returned HTTP {statusCode}" : "No response received from Exact.";

        if (string.IsNullOrWhiteSpace(body))
            return (message, null);

        try
        {
            if (JToken.Parse(body) is JObject doc)
            {
                var error = doc["error"];

                //Flat error body: {"error":"...","code":"..."}
                if (error is JValue scalar)
                {
                    var legacyCode = doc.Value<string>("code");

                    return ($"{message} {scalar} {legacyCode}".TrimEnd(), scalar.ToString());
                }

                if (error is JObject errorObject)
                {
                    var code = errorObject.Value<string>("code");

                    var value = error["message"] is JObject messageObject ? messageObject.Value<string>("value") : error["message"] is JValue textValue ? textValue.ToString() : null;

                    //The inner message of Exact error bodies so often just repeats the outer message, so duplicates are removed.
                    var text = string.Join(" ", new[] { value, error["innererror"]?["message"]?.ToString() }.Where(part => !string.IsNullOrWhiteSpace(part)).Distinct());

                    if (!string.IsNullOrWhiteSpace(text))
                        return ($"{message} {text}", code);
                }

                //Other provider-/proxy-style bodies (e.g. {"message":"..."} or {"detail":"..."}).
                var fallback = doc.Value<string>("message") ?? doc.Value<string>("detail");
                if (!string.IsNullOrWhiteSpace(fallback))
                    return ($"{message} {fallback}", null);
            }
        }
        catch
        {
            //The body may be plain text, e.g. from a proxy or gateway.
        }

        return ($"{message} {(body.Length > 500 ? body[..500] : body)}", null);
    }

    /// <summary>
    /// Parses a JSON string while preserving floating point accuracy: an amount
    /// of 19.30 must stay 19.30 in VAT reporting and must not be truncated to a float number like 19.299999999999997.
    /// </summary>
    public static JToken ParseJson(string json)
    {
        using var reader = new JsonTextReader(new StringReader(json))
        {
            FloatParseHandling = FloatParseHandling.Decimal,
            DateParseHandling = DateParseHandling.None
        };

        return JToken.ReadFrom(reader);
    }

    /// <summary>
    /// Escapes a value for use as an OData string literal (single quotes).
    /// </summary>
    public static string EscapeODataString(string value)
        => (value ?? string.Empty).Trim().Replace("'", "''");

    /// <summary>
    /// Creates a guid()-literal for an OData query from the given value.
    /// </summary>
    public static string GuidLiteral(string id) => $"guid'{EscapeODataString(id)}'";

    /// <summary>
    /// Formats a date in ISO 8601 format as expected by Exact (&lt;yyyy-MM-dd&gt;).
    /// </summary>
    public static string FormatDate(DateTime date) => date.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// Parses an Exact date. Exact returns dates in OData format (/Date(1548287691470)/), but also sends an ISO 8601 string.
    /// </summary>
    public static DateTime? ParseDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var text = value.Trim();

        if (text.StartsWith("/Date(", StringComparison.InvariantCultureIgnoreCase))
        {
            var ticks = text[6..].TrimEnd(')', '/');

            var sign = ticks.IndexOfAny(['+', '-'], 1);

            if (sign > 0)
                ticks = ticks[..sign];

            if (!long.TryParse(ticks, NumberStyles.Integer, CultureInfo.InvariantCulture, out var milliseconds))
                return null;

            return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
        }

        return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed) ? parsed.UtcDateTime : null;
    }

    /// <summary>
    /// Converts an Exact rate to a percentage (0.19 becomes 19); values above 1 are already percentages.
    /// </summary>
    public static decimal ToPercent(decimal? value)
    {
        if (!value.HasValue)
            return decimal.Zero;

        return Math.Abs(value.Value) <= decimal.One ? Math.Round(value.Value * 100, 4) : value.Value;
    }

    /// <summary>
    /// Normalizes a VAT number by removing all characters except letters and numbers (spaces, dots, dashes).
    /// </summary>
    public static string NormalizeVatNumber(string value)
        => new string((value ?? string.Empty).Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

    /// <summary>
    /// Returns the time zone in which Exact dates are interpreted (falls back to UTC when it is not available).
    /// </summary>
    public static TimeZoneInfo GetTimeZone()
    {
        try
        {
            return TimeZoneInfo.FindSystemTimeZoneById(ExactOnlineDefaults.TimeZoneId);
        }
        catch
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(ExactOnlineDefaults.WindowsTimeZoneId);
            }
            catch
            {
                return TimeZoneInfo.Utc;
            }
        }
    }

    /// <summary>
    /// Today's date in the time zone used for Exact Online.
    /// </summary>
    public static DateTime GetToday() => TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, GetTimeZone()).Date;

    /// <summary>
    /// Converts a UTC timestamp to the date in the Exact Online time zone (Exact synchronizes by date, not by time).
    /// </summary>
    public static DateTime ToLocalDate(DateTime utcDate)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDate, DateTimeKind.Utc), GetTimeZone()).Date;

    /// <summary>
    /// Generates an anti-forgery state value for the OAuth authorization request.
    /// </summary>
    public static string CreateState()
        => Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// Builds the URL to request authorization from the given Exact region.
    /// </summary>
    /// <param name="region">Region whose authorization server to use</param>
    /// <param name="clientId">Client ID of the Exact app</param>
    /// <param name="redirectUri">Registered redirect URI</param>
    /// <param name="state">Anti-forgery value that is returned to the redirect URI</param>
    /// <returns>URL to request authorization</returns>
    public static string BuildAuthorizationUrl(ExactRegion region, string clientId, string redirectUri, string state)
    {
        var parameters = new List<KeyValuePair<string, string>>
        {
            new("client_id", clientId?.Trim()),
            new("redirect_uri", redirectUri),
            new("response_type", "code"),
            new("state", state),
            new("force_login", "0")
        };

        return $"{ExactOnlineDefaults.GetRegionBaseUrl(region)}{ExactOnlineDefaults.AuthorizePath}{BuildQuery(parameters)}";
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Clears the in-memory cache of access tokens (used when the connection settings are saved, e.g. because the credentials changed).
    /// </summary>
    public static void ClearAccessTokens()
    {
        _accessTokens.Clear();
        _dailyLimitResets.Clear();
        _dailyLimitsLoaded.Clear();
    }

    /// <summary>
    /// Stores a known (just issued) access token for the connection in the in-memory cache.
    /// </summary>
    public static void RememberAccessToken(ExactConnection connection, string accessToken, DateTime expiresOnUtc)
    {
        if (connection is null || string.IsNullOrEmpty(accessToken) || string.IsNullOrWhiteSpace(connection.RefreshToken))
            return;

        _accessTokens[GetTokenKey(connection, connection.RefreshToken)] = (accessToken, expiresOnUtc);
    }

    /// <summary>
    /// Shortens a long error message.
    /// </summary>
    public static string Truncate(string text, int maxLength)
        => string.IsNullOrEmpty(text) || text.Length <= maxLength ? text : $"{text[..maxLength]}…";

    #endregion
}
