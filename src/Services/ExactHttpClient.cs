/*
 * Client-side support for calling the Exact Online REST API. It builds division-scoped URLs and
 * escaped query strings, and paces requests per division through throttle state keyed by division.
 * It remembers when a daily limit lifts, both in memory and through the state service, and copies
 * rate-limit headers onto results. It also requests OAuth tokens under a 30-second timeout,
 * returning failures as error values rather than throwing, and follows refresh-token rotations to
 * the newest known token. The throttle, daily-limit and rotation collections are static, so every
 * instance of the class shares them.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Newtonsoft.Json;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Logger;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    /// <summary>Authenticated, rate-limit aware HTTP client for the Exact Online REST API.</summary>
    public partial class ExactHttpClient
    {
        #region Fields

        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly HttpClient _httpClient;
        protected readonly IExactOnlineStateService _stateService;
        protected readonly ILocker _locker;
        protected readonly ILogger _logger;
        protected readonly ISettingService _settingService;

        /// <summary>
        /// Caches the showDebugInfo setting after the first read, so a later change to the setting
        /// is not seen by this instance.
        /// </summary>
        private bool? _debugEnabled;

        /// <summary>
        /// Comma-separated field names, one constant for sales invoices and one for sales entries.
        /// </summary>
        internal const string SalesInvoiceFields = "InvoiceID,InvoiceNumber,Status,Type,AmountFC,AmountDC,VATAmountFC,Document,DocumentNumber,YourRef,OrderNumber,InvoiceTo,OrderedBy,DeliverTo,Journal,Description,Currency,InvoiceDate,DueDate,PaymentCondition";
        internal const string SalesEntryFields = "EntryID,EntryNumber,InvoiceNumber,Status,Type,AmountFC,AmountDC,VATAmountFC,Customer,Journal,EntryDate,DueDate,YourRef,OrderNumber,Description,Currency,Document";

        #endregion

        #region Ctor

        public ExactHttpClient(ZENDATRALogger zendatraLogger,
            HttpClient httpClient,
            IExactOnlineStateService stateService,
            ILocker locker,
            ILogger logger,
            ISettingService settingService)
        {
            // The injected HttpClient gets no overall timeout, so it is shared by every caller of
            // that instance; token requests bound themselves with their own cancellation token
            // instead.
            httpClient.Timeout = Timeout.InfiniteTimeSpan;
            // TryParseAdd returns false instead of throwing when the value cannot be parsed.
            httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd(ExactOnlineDefaults.Http.UserAgent);

            _zendatraLogger = zendatraLogger;
            _httpClient = httpClient;
            _stateService = stateService;
            _locker = locker;
            _logger = logger;
            _settingService = settingService;
        }

        #endregion

        #region Utilities

        /// <summary>Masks a secret for safe logging: keeps only a short tail.</summary>
        public static string Mask(string secret)
        {
            if (string.IsNullOrEmpty(secret))
                return string.Empty;

            // Only secrets longer than 12 characters reveal anything, and then only the last four
            // characters of the trimmed value. A 40-character token logs as "…" followed by its
            // final four characters, while an 8-character one logs as a bare "…".
            return secret.Length > 12 ? $"…{secret.Trim()[^4..]}" : "…";
        }

        public static string GetHash(string? text)
        {
            // Hashes the trimmed UTF-8 text with SHA-256 and keeps the first 32 hex characters
            // (128 bits). Null and whitespace-only input both hash like the empty string.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text?.Trim() ?? string.Empty)))[..32];
        }

        protected static string GetTokenKey(ExactConnection connection, string? refreshToken)
        {
            // Joining the client id and token with a newline keeps equal refresh tokens under
            // different clients on separate keys.
            return GetHash($"{connection.ClientId?.Trim()}\n{refreshToken?.Trim()}");
        }

        /// <summary>
        /// Follows the token rotation chain and resolves a refresh token to the newest known
        /// rotation (cycle- and depth-bounded).
        /// </summary>
        protected static string? GetNewestRefreshToken(ExactConnection connection, string? refreshToken)
        {
            var current = refreshToken?.Trim();
            // At most 1000 hops are made. The loop stops at the first token with no recorded
            // successor, an empty successor, or a successor equal to itself. With A→B and B→C
            // recorded, A resolves to C, and a token with no entry comes back trimmed.
            for (var i = 0; i < 1000 && !string.IsNullOrEmpty(current); i++)
            {
                if (!_rotatedRefreshTokens.TryGetValue(GetTokenKey(connection, current), out var next) ||
                    string.IsNullOrEmpty(next) || next == current)
                    break;

                current = next;
            }

            return current;
        }

        protected async Task<bool> IsDebugEnabledAsync()
        {
            // The ??= loads settings only while the cache is empty.
            _debugEnabled ??= (await _settingService.LoadSettingAsync<ExactOnlineSettings>()).showDebugInfo;
            return _debugEnabled.Value;
        }

        protected async Task LogMessageAsync(string message)
        {
            if (await IsDebugEnabledAsync())
                await _zendatraLogger.LogMessageAsync(message);
        }

        protected static long? ReadLongHeader(HttpResponseMessage response, string name)
        {
            // Returns null when the response is null, the header is absent, or its first value is
            // not a plain invariant-culture integer.
            return response != null &&
                response.Headers.TryGetValues(name, out var values) &&
                long.TryParse(values.FirstOrDefault(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
                    ? value
                    : null;
        }

        /// <summary>Converts a unix timestamp (seconds or milliseconds) to a UTC instant.</summary>
        protected static DateTime? FromEpoch(long? value)
        {
            if (value is null or <= 0)
                return null;

            try
            {
                // Values above 100,000,000,000 are read as milliseconds. For example, 1700000000
                // is taken as seconds and 1700000000000 as milliseconds.
                return value.Value > 100000000000
                    ? DateTimeOffset.FromUnixTimeMilliseconds(value.Value).UtcDateTime
                    : DateTimeOffset.FromUnixTimeSeconds(value.Value).UtcDateTime;
            }
            catch
            {
                // Values outside the range DateTimeOffset accepts throw, and that becomes null
                // here.
                return null;
            }
        }

        /// <summary>Builds an escaped query string, skipping parameters without a value.</summary>
        public static string BuildQuery(IEnumerable<KeyValuePair<string, string>>? query)
        {
            // Values are escaped but keys are not. Pairs with a null or empty value are dropped,
            // so ("$top","5") and ("$filter","") give "?$top=5".
            var parameters = query?.Where(parameter => !string.IsNullOrEmpty(parameter.Value))
                .Select(parameter => $"{parameter.Key}={Uri.EscapeDataString(parameter.Value)}")
                .ToList();

            // Null input or all-empty values give an empty string, so BuildApiUrl adds no trailing
            // "?".
            return parameters?.Any() == true ? $"?{string.Join('&', parameters)}" : string.Empty;
        }

        protected static string BuildApiUrl(ExactConnection connection,
            int division,
            string path,
            IEnumerable<KeyValuePair<string, string>>? query = null)
        {
            // The division is written in invariant culture between the API path and the resource
            // path. Division 123 and path "crm/Accounts" give "{BaseUrl}{APIPath}123/crm/Accounts"
            // plus any query.
            return $"{connection.BaseUrl}{ExactOnlineDefaults.Http.APIPath}{division.ToString(CultureInfo.InvariantCulture)}/{path}{BuildQuery(query)}";
        }

        /// <summary>Only HTTPS links (or links on the configured base URL's scheme) to the configured host are trusted.</summary>
        protected static bool IsTrustedUrl(ExactConnection connection, string? url)
        {
            // Both strings must parse as absolute URIs. The host comparison ignores case, and the
            // scheme must be HTTPS or match the base URL's scheme.
            return connection is not null &&
                Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                Uri.TryCreate(connection.BaseUrl, UriKind.Absolute, out var baseUri) &&
                (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == baseUri.Scheme) &&
                string.Equals(uri.Host, baseUri.Host, StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        #region Rate limiting

        /// <summary>
        /// Proactive pacing: a reservation is made under a brief lock so concurrent callers
        /// queue up instead of all firing at once.
        /// </summary>
        protected static async Task WaitForSlotAsync(int division)
        {
            // A division is given a throttle on first use, and from then on every caller for that
            // division shares it.
            var state = _divisionThrottles.GetOrAdd(division, _ => new DivisionThrottle());
            TimeSpan delay;

            lock (state.Lock)
            {
                var now = DateTime.UtcNow;
                var slot = state.NextSlotUtc > now ? state.NextSlotUtc : now;
                state.NextSlotUtc = slot.Add(ExactOnlineDefaults.MinRequestInterval);
                delay = slot - now;
            }

            // The wait happens outside the lock, so the lock is held only for the reservation
            // itself.
            if (delay > TimeSpan.Zero)
                await Task.Delay(delay);
        }

        /// <summary>Defers the next slot.</summary>
        protected static void DelaySlots(int division, TimeSpan delay)
        {
            var state = _divisionThrottles.GetOrAdd(division, _ => new DivisionThrottle());

            lock (state.Lock)
            {
                var until = DateTime.UtcNow.Add(delay);
                // The reservation only moves later, never earlier, so a short delay cannot cancel
                // a longer deferral already in place.
                if (until > state.NextSlotUtc)
                    state.NextSlotUtc = until;
            }
        }

        /// <summary>
        /// Returns the moment the per-division <b>daily</b> limit lifts, or <c>null</c> when the
        /// plugin has not hit it. Persisted so the limit is respected across restarts.
        /// </summary>
        public virtual async Task<DateTime?> GetDailyLimitResetAsync(int division)
        {
            if (!_dailyLimitsLoaded.ContainsKey(division))
            {
                // The division is marked as loaded before the read, so a failed or empty read is
                // not tried again in this process.
                _dailyLimitsLoaded[division] = true;
                try
                {
                    var stored = await _stateService.GetValueAsync($"DailyLimitReset_{division}", 0, false);
                    // The stored value is UTC ticks. Non-numeric, zero or already-passed values
                    // are ignored.
                    if (long.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ticks) && ticks > 0)
                    {
                        var until = new DateTime(ticks, DateTimeKind.Utc);
                        if (until > DateTime.UtcNow)
                            _dailyLimitResets[division] = until;
                    }
                }
                catch { }
            }

            if (_dailyLimitResets.TryGetValue(division, out var resetUtc))
            {
                // A reset that has passed is removed, and null is returned, meaning no daily limit
                // is active.
                if (resetUtc > DateTime.UtcNow)
                    return resetUtc;

                _dailyLimitResets.TryRemove(division, out _);
            }

            return null;
        }

        protected virtual async Task SetDailyLimitReachedAsync(int division, DateTime untilUtc)
        {
            // Memory is updated first, so the limit applies in this process even if persisting
            // fails. Marking the division as loaded stops GetDailyLimitResetAsync from overwriting
            // this value with an older stored one.
            _dailyLimitResets[division] = untilUtc;
            _dailyLimitsLoaded[division] = true;

            try
            {
                // Ticks are written in invariant culture, the form GetDailyLimitResetAsync parses
                // back.
                await _stateService.SetValueAsync($"DailyLimitReset_{division}", untilUtc.Ticks.ToString(CultureInfo.InvariantCulture));
            }
            catch (Exception exception)
            {
                await LogMessageAsync($"ExactHttpClient: unable to persist the daily limit for division {division} ({exception.Message}");
            }
        }

        /// <summary>Mirrors the rate limit headers onto a response.</summary>
        protected static void ReadRateLimits<TResult>(ExactResponse<TResult> result, HttpResponseMessage response)
        {
            // A header that is missing or unparseable leaves its property null. Reset headers pass
            // through FromEpoch, so they may be seconds or milliseconds.
            result.MinutelyLimit = ReadLongHeader(response, ExactOnlineDefaults.Http.MinutelyLimitHeader);
            result.MinutelyRemaining = ReadLongHeader(response, ExactOnlineDefaults.Http.MinutelyRemainingHeader);
            result.MinutelyResetUtc = FromEpoch(ReadLongHeader(response, ExactOnlineDefaults.Http.MinutelyResetHeader));
            result.DailyLimit = ReadLongHeader(response, ExactOnlineDefaults.Http.DailyLimitHeader);
            result.DailyRemaining = ReadLongHeader(response, ExactOnlineDefaults.Http.DailyRemainingHeader);
            result.DailyResetUtc = FromEpoch(ReadLongHeader(response, ExactOnlineDefaults.Http.DailyResetHeader));
        }

        protected static TimeSpan GetRetryDelay(int attempt)
        {
            // Exponential backoff in seconds: attempt 1 waits 1 s, attempt 2 waits 2 s and attempt
            // 3 waits 4 s. Zero or negative attempts also wait 1 s.
            return TimeSpan.FromSeconds(Math.Pow(2, Math.Max(0, attempt - 1)));
        }

        #endregion

        #region Tokens

        /// <summary>Requests a token set; returns error information when it fails.</summary>
        protected virtual async Task<(ExactTokenResponse? Token, string? Error, string? ErrorCode)> RequestTokenAsync(string baseUrl, IList<KeyValuePair<string, string>> form)
        {
            var url = $"{baseUrl}{ExactOnlineDefaults.TokenPath}";
            using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new FormUrlEncodedContent(form) };
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(ExactOnlineDefaults.Http.JsonMediaType));

            // This is the only time bound on the call, since the constructor disabled the client's
            // timeout. It covers sending the request and reading the body.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // grant_type and client_id are read only for the log lines, and are null when the form
            // lacks them.
            var grantType = form.FirstOrDefault(field => field.Key == "grant_type").Value;
            var clientId = form.FirstOrDefault(field => field.Key == "client_id").Value;

            try
            {
                using var response = await _httpClient.SendAsync(request, timeout.Token);
                var json = await response.Content.ReadAsStringAsync(timeout.Token);

                if (!response.IsSuccessStatusCode)
                {
                    // The HTTP status and body go to ParseError, which supplies the message and
                    // code for the caller.
                    var (message, code) = ParseError((int)response.StatusCode, json);
                    await LogMessageAsync($"ExactOnline {grantType} {url} client {clientId}{Environment.NewLine}response: {message}");
                    return (null, message, code);
                }

                ExactTokenResponse token;
                try
                {
                    // Malformed JSON is returned as an error with no code instead of being thrown.
                    token = JsonConvert.DeserializeObject<ExactTokenResponse>(json, SerializerSettings);
                }
                catch (Exception exception)
                {
                    return (null, $"Unable to read the token response: {exception.Message}", null);
                }

                // A body with no access token counts as a failure. The provider's error and
                // description are used when present, with the error as the code, and otherwise a
                // generic message.
                if (string.IsNullOrEmpty(token?.AccessToken))
                    return (null, string.IsNullOrEmpty(token?.Error) ? "No access token was returned." : $"{token.Error} {token.ErrorDescription}".Trim(), token?.Error);

                // Both tokens pass through Mask before being logged.
                await LogMessageAsync($"ExactOnline {grantType} {url} client {clientId} => token {Mask(token.AccessToken)} expires in {token.ExpiresIn}s refresh {Mask(token.RefreshToken)}");

                return (token, null, null);
            }
            catch (OperationCanceledException)
            {
                // Only the 30-second timeout and transport errors become error tuples here; any
                // other exception reaches the caller.
                return (null, "The token request timed out.", null);
            }
            catch (HttpRequestException exception)
            {
                return (null, $"The token request failed: {exception.Message}", null);
            }
        }

        #endregion
    }
}
