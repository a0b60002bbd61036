/*
 * Sends one Exact Online API request through a retry loop and reports the outcome as an
 * ExactResponse<JToken>. Each pass checks a stored daily-quota reset, obtains a bearer token,
 * waits for a per-division throttle slot, and sends with a per-attempt timeout. The response is
 * then classified. A first 401 forces a single token refresh through forceToken. A 429 either
 * records an exhausted daily quota or waits out the minutely limit a bounded number of times.
 * Other failures go through ApplyError with a growing delay, and timeouts or connection errors are
 * retried only where resending is considered harmless.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using MelveVo.Plugin.Misc.ExactOnline.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Wraps HttpClient with the Exact Online API protocol (bearer auth, JSON, retries,
/// debug logging, and tracking rate limits).
/// </summary>
public partial class ExactHttpClient
{
    #region Private

    protected virtual Task<ExactResponse<JToken>> SendAsync(ExactConnection connection, HttpMethod method, string url,
        object body = null, int? division = null)
    {
        return ExecuteRequestAsync(method, url, body, division, connection);
    }

    private async Task<ExactResponse<JToken>> ExecuteRequestAsync(HttpMethod method, string url, object body,
        int? division, ExactConnection connection)
    {
        // The body is serialized once, so every retry sends identical JSON.
        var json = body == null ? null : JsonConvert.SerializeObject(body, SerializerSettings);
        var isGet = method == HttpMethod.Get;
        // An explicit division wins, then the connection's; 0 turns off the quota check and the
        // throttling.
        var effectiveDivision = division ?? connection?.Division ?? 0;

        string forceToken = null;
        var errorRetries = 0;
        var rateRetries = 0;

        // The URL is validated before any token is fetched, so no credentials are attached to a
        // URL that fails the check.
        if (!IsTrustedUrl(connection, url))
        {
            return new ExactResponse<JToken>
            {
                Method = method.Method,
                Url = url,
                RequestBody = json,
                Division = effectiveDivision,
                IsValidationError = true,
                Error = $"Refusing to send the API credentials to a URL outside {connection?.BaseUrl}."
            };
        }

        while (true)
        {
            var result = new ExactResponse<JToken>
            {
                Method = method.Method,
                Url = url,
                RequestBody = json,
                Division = effectiveDivision
            };

            // Locally known empty daily quota: don't even ask the API.
            if (effectiveDivision > 0)
            {
                // This check runs on every pass, so a reset recorded by a 429 in the previous
                // attempt also stops the retry.
                var storedReset = await GetDailyLimitResetAsync(effectiveDivision);
                if (storedReset.HasValue)
                {
                    var resetUtc = storedReset.Value;
                    result.DailyLimitReached = true;
                    result.RetryAtUtc = resetUtc;
                    result.Error = $"Daily Exact quota for division {effectiveDivision} is exhausted (reset at {resetUtc:yyyy-MM-dd HH:mm} UTC). No retry until the reset.";

                    return result;
                }
            }

            // Resolve the access token (refreshed if missing or expired).
            var (accessToken, error) = await GetAccessTokenAsync(connection, forceToken);
            // A failed token fetch ends the request without retry, including a failed refresh
            // after a 401.
            if (string.IsNullOrEmpty(accessToken))
            {
                result.Error = error;
                result.IsAuthorizationError = true;
                return result;
            }

            // Throttle per division.
            if (effectiveDivision > 0)
                await WaitForSlotAsync(effectiveDivision);

            // A new request message is built on each pass, because an HttpRequestMessage cannot be
            // sent twice.
            using var httpRequest = new HttpRequestMessage(method, url);
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
            httpRequest.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

            if (json != null)
                httpRequest.Content = new StringContent(json, Encoding.UTF8, "application/json");

            // The timeout covers both sending and reading the body, and restarts for each attempt.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(ExactOnlineDefaults.RequestTimeoutSeconds));

            HttpResponseMessage response = null;
            var retryAfterError = false;
            var retryWait = TimeSpan.Zero;
            var stopwatch = Stopwatch.StartNew();

            try
            {
                response = await _httpClient.SendAsync(httpRequest, cts.Token);
                var responseBody = await response.Content.ReadAsStringAsync(cts.Token);

                stopwatch.Stop();

                result.StatusCode = (int)response.StatusCode;
                result.Body = responseBody;
                result.IsSuccess = response.IsSuccessStatusCode;

                // Rate-limit headers are read before branching, so the 429 handling and the quota
                // recording below can use them.
                ReadRateLimits(result, response);

                // forceToken is null only before the first 401, so a second 401 falls through to
                // ApplyError.
                if (response.StatusCode == HttpStatusCode.Unauthorized && forceToken == null)
                {
                    // Access token was stopped by Exact (e.g. 401 ExpiredAccessToken):
                    // refresh once and retry.
                    forceToken = accessToken;

                    await LogMessageAsync(
                        $"{method.Method} {url} -> 401 (token expired or stopped by Exact). Refreshing the access token and retrying once. ElapsedMs={stopwatch.ElapsedMilliseconds}; Authorization=Bearer {Mask(accessToken)}");

                    // The response is disposed by hand because continue skips the dispose at the
                    // end of the loop; this retry counts toward neither retry counter.
                    response.Dispose();

                    continue;
                }

                if (result.IsSuccess)
                {
                    if (!string.IsNullOrWhiteSpace(responseBody))
                    {
                        try
                        {
                            var parsed = ParseJson(responseBody);

                            // A payload wrapped in a "d" object is unwrapped, and its "__next"
                            // string becomes NextUrl for paging.
                            var data = parsed is JObject obj && obj["d"] != null ? obj["d"] : parsed;
                            result.Data = data;

                            if (data is JObject dataObj && dataObj["__next"] is JValue nextUrl && nextUrl.Type == JTokenType.String)
                                result.NextUrl = nextUrl.ToString();
                        }
                        catch (Exception ex)
                        {
                            result.IsSuccess = false;
                            // An unreadable body after a successful write is reported as
                            // uncertain, since the change may have been applied.
                            result.IsUncertain = !isGet;
                            result.Error = "Unreadable response: " + ex.Message;
                        }
                    }

                    // A success that reports zero daily calls left, with a future reset, stores
                    // that reset so later requests stop before calling the API.
                    if (effectiveDivision > 0 && result.DailyRemaining == 0 && result.DailyResetUtc > DateTime.UtcNow)
                        await SetDailyLimitReachedAsync(effectiveDivision, result.DailyResetUtc.Value);
                }
                else if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    var (message, code) = ParseError(result.StatusCode, responseBody);
                    result.Error = message;
                    result.ErrorCode = code;

                    // The daily quota of Exact is exhausted.
                    if (result.DailyRemaining == 0 || (result.DailyResetUtc != null && result.MinutelyRemaining == null && result.MinutelyResetUtc == null))
                    {
                        // A missing or past daily reset falls back to one hour from now.
                        var dailyReset = result.DailyResetUtc > DateTime.UtcNow ? result.DailyResetUtc.Value : DateTime.UtcNow.AddHours(1);

                        result.DailyLimitReached = true;
                        result.RetryAtUtc = dailyReset;

                        if (effectiveDivision > 0)
                            await SetDailyLimitReachedAsync(effectiveDivision, dailyReset);

                        result.Error = $"{result.Error} Wait until {dailyReset:yyyy-MM-dd HH:mm} UTC (reset Exact daily quota).";
                    }
                    else
                    {
                        // The wait runs until the minutely reset, or 60 seconds when no reset is
                        // given, and is clamped to at least one second; a reset 0.4 s away waits 1
                        // s.
                        var reset = result.MinutelyResetUtc != null
                            ? result.MinutelyResetUtc.Value - DateTime.UtcNow
                            : TimeSpan.FromSeconds(60);

                        if (reset < TimeSpan.FromSeconds(1))
                            reset = TimeSpan.FromSeconds(1);

                        retryWait = reset;

                        // The division's throttle slots are pushed back, so other requests for the
                        // division also wait.
                        if (effectiveDivision > 0)
                            DelaySlots(effectiveDivision, reset);

                        // Wait and try again on the first attempts; if the division stays
                        // rate limited, stop waiting and give control back to the caller.
                        rateRetries++;

                        // Retries continue only while under MaxRateLimitAttempts and while the
                        // wait stays within MaxMinutelyWait; otherwise the caller gets
                        // IsRateLimited with RetryAtUtc.
                        if (rateRetries < ExactOnlineDefaults.MaxRateLimitAttempts && reset <= ExactOnlineDefaults.MaxMinutelyWait)
                        {
                            retryAfterError = true;
                        }
                        else
                        {
                            result.IsRateLimited = true;
                            result.RetryAtUtc = DateTime.UtcNow.Add(reset);
                        }
                    }
                }
                else
                {
                    // ApplyError decides whether the failure is retryable, and GetRetryDelay grows
                    // the wait with the error retry count.
                    retryAfterError = ApplyError(result, response, isGet);

                    if (retryAfterError)
                    {
                        errorRetries++;
                        retryWait = GetRetryDelay(errorRetries);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Only a GET is retried after a timeout; for other methods the outcome is unknown,
                // so they are marked uncertain and returned.
                stopwatch.Stop();

                result.Error = $"The server did not respond within {ExactOnlineDefaults.RequestTimeoutSeconds} seconds.";
                result.IsTimeout = true;
                result.IsUncertain = !isGet;

                retryAfterError = isGet;

                if (retryAfterError)
                {
                    errorRetries++;
                    retryWait = GetRetryDelay(errorRetries);
                }
            }
            catch (HttpRequestException ex)
            {
                stopwatch.Stop();

                result.Error = "Connection error: " + ex.Message;

                // Connection and name-resolution failures are retried for every method; other
                // request errors on non-GET methods are returned and marked uncertain.
                var looksLikeTimeout = isGet || ex.HttpRequestError == HttpRequestError.ConnectionError || ex.HttpRequestError == HttpRequestError.NameResolutionError;

                retryAfterError = looksLikeTimeout;
                result.IsUncertain = !isGet && !retryAfterError;

                if (retryAfterError)
                {
                    errorRetries++;
                    retryWait = GetRetryDelay(errorRetries);
                }
            }

            result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

            if (await IsDebugEnabledAsync())
            {
                // Tokens are masked and bodies truncated to 20000 characters in the debug log.
                await _zendatraLogger.LogMessageAsync($"{method.Method} {url} -> {result.StatusCode} ({result.DurationMs}ms) Authorization=Bearer {Mask(accessToken)} CardMinute={result.MinutelyRemaining?.ToString() ?? "?"} CardDaily={result.DailyRemaining?.ToString() ?? "?"}{Environment.NewLine}Request: {Truncate(json, 20000)}{Environment.NewLine}Response: {Truncate(result.Body, 20000)}{(string.IsNullOrEmpty(result.Error) ? string.Empty : $"{Environment.NewLine}Fout: {result.Error}")}");
            }

            response?.Dispose();

            // The loop ends when no retry is wanted or error retries reach MaxAttemptsPerRequest;
            // rate-limit retries are bounded separately by rateRetries.
            if (!retryAfterError || errorRetries >= ExactOnlineDefaults.MaxAttemptsPerRequest)
                return result;

            if (retryWait > TimeSpan.Zero)
                await Task.Delay(retryWait);
        }
    }

    #endregion
}
