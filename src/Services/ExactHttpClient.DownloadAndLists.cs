/*
 * Downloads binary files from Exact with the bearer token, and reads the current user and the
 * lookup lists that the settings need. DownloadAsync first checks that the URL is trusted for the
 * connection. It then loops: get a token, wait for the division's request slot, send, and either
 * return or retry after a delay. One 401 is answered by fetching a new token in place of the
 * declined one. Timeouts, connection errors and errors that ApplyError marks as retryable are
 * retried until MaxAttemptsPerRequest is reached.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    public partial class ExactHttpClient
    {
        /// <summary>
        /// Returns the response record plus the raw bytes and media type; the bytes and type are
        /// null when the call fails or is refused.
        /// </summary>
        public virtual async Task<(ExactResponse<object> Response, byte[] Content, string ContentType)> DownloadAsync(ExactConnection connection, string url)
        {
            // The check comes before any token is fetched, so an untrusted URL never receives the
            // access token; the refusal is marked as a validation error.
            if (!IsTrustedUrl(connection, url))
            {
                return (new ExactResponse<object>
                {
                    Method = HttpMethod.Get.Method,
                    Url = url,
                    Division = connection?.Division ?? 0,
                    IsValidationError = true,
                    Error = "Refusing to send the Exact access token to an untrusted URL. Only URLs originating from " + connection?.BaseUrl + " are permitted.",
                }, null, null);
            }

            // Holds the token that Exact rejected with a 401 and is passed to GetAccessTokenAsync
            // on later loops; it is set at most once.
            string declinedToken = null;
            var attempt = 1;
            while (true)
            {
                // A fresh result is made for each attempt, so the status, body and error of an
                // earlier attempt never carry into the returned one.
                var result = new ExactResponse<object>
                {
                    Method = HttpMethod.Get.Method,
                    Url = url,
                    Division = connection?.Division ?? 0,
                };

                var (token, error) = await GetAccessTokenAsync(connection, declinedToken);
                // Without a token nothing is sent, and the call ends as an authorization error.
                if (string.IsNullOrEmpty(token))
                {
                    result.Error = error;
                    result.IsAuthorizationError = true;
                    return (result, null, null);
                }

                // Only a known division is throttled; a division of 0, including a null
                // connection, skips the wait.
                if (result.Division > 0)
                {
                    await WaitForSlotAsync(result.Division);
                }

                using (var request = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/*+json"));
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*", 0.5));

                    // A new timeout is created for each attempt, so every try gets the full
                    // RequestTimeoutSeconds.
                    using (var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(ExactOnlineDefaults.RequestTimeoutSeconds)))
                    {
                        byte[] content = null;
                        string contentType = null;
                        var retry = false;

                        var stopwatch = Stopwatch.StartNew();
                        try
                        {
                            using (var response = await _httpClient.SendAsync(request, requestTimeout.Token))
                            {
                                result.StatusCode = (int)response.StatusCode;
                                result.IsSuccess = response.IsSuccessStatusCode;

                                // Rate limit headers are read from every response, including
                                // failures.
                                ReadRateLimits(result, response);
                                // The first 401 retries at once with a new token. The continue
                                // skips the increment at the end of the loop, so attempt is raised
                                // here instead. A second 401 falls through and is handled as an
                                // ordinary error.
                                if (response.StatusCode == HttpStatusCode.Unauthorized && declinedToken == null)
                                {
                                    declinedToken = token;
                                    attempt++;
                                    continue;
                                }

                                if (result.IsSuccess)
                                {
                                    // Body records only the size and media type, so the binary
                                    // content does not go into the log.
                                    content = await response.Content.ReadAsByteArrayAsync(requestTimeout.Token);
                                    contentType = response.Content.Headers.ContentType?.MediaType;
                                    result.Body = content.Length + " bytes (" + contentType;
                                }
                                else
                                {
                                    result.Body = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                                    // ApplyError records the error on the result, and its return
                                    // value decides whether to retry.
                                    retry = ApplyError(result, response, true);
                                }
                            }
                        }
                        catch (OperationCanceledException)
                        {
                            // The per-attempt timeout surfaces as an OperationCanceledException
                            // and is retried.
                            result.Error = "The call to Exact timed out after " + ExactOnlineDefaults.RequestTimeoutSeconds + " seconds.";
                            result.IsTimeout = true;
                            retry = true;
                        }
                        catch (HttpRequestException ex)
                        {
                            // Network failures are retried in the same way as timeouts.
                            result.Error = "Connection error: " + ex.Message;
                            retry = true;
                        }
                        finally
                        {
                            stopwatch.Stop();
                        }

                        result.DurationMs = (int)stopwatch.ElapsedMilliseconds;

                        // Each attempt is logged with a masked token and at most 2000 characters
                        // of body.
                        await LogMessageAsync($"API GET attempt {attempt} on {url} : {result.StatusCode} in {result.DurationMs} ms with token {Mask(token)}{Environment.NewLine}. {Truncate(result.Body, 2000)}"
                            + (string.IsNullOrEmpty(result.Error) ? string.Empty : Environment.NewLine + "Error: " + result.Error));

                        // Example: a timeout on attempt 1 with a higher maximum waits
                        // GetRetryDelay(1) and loops as attempt 2; once attempt reaches the
                        // maximum, the last result is returned with its error.
                        if (!retry || attempt >= ExactOnlineDefaults.MaxAttemptsPerRequest)
                        {
                            return (result, content, contentType);
                        }

                        await Task.Delay(GetRetryDelay(attempt));
                    }
                }

                attempt++;
            }
        }

        public virtual async Task<ExactResponse<ExactMe>> GetMeAsync(ExactConnection connection)
        {
            // The current/Me URL is built straight from the base URL and API path rather than
            // through BuildApiUrl with a division.
            var url = connection.BaseUrl + ExactOnlineDefaults.ApiPath + "current/Me" + BuildQuery(
                new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("$select", "CurrentDivision,FullName,UserName,Email,PackageCode") });

            return ToResponse(await SendAsync(connection, HttpMethod.Get, url, null, 0), ReadEntity<ExactMe>);
        }

        /// <summary>The signed-in user and administration, for the settings' app credentials and the shared tokens</summary>
        public virtual async Task<ExactResponse<ExactCurrentConnection>> GetCurrentConnectionAsync(ExactOnlineSettings settings)
        {
            // Reads the tokens shared under store 0 and wires callbacks so that any refresh saves
            // to, and reloads from, that same shared state.
            var (refreshToken, accessToken, expiresOnUtc) = await _stateService.GetTokensAsync(0);
            var connection = new ExactConnection
            {
                Region = settings.Region,
                ClientId = settings.ClientId?.Trim(),
                ClientSecret = settings.ClientSecret?.Trim(),
                RefreshToken = refreshToken,
                AccessToken = accessToken,
                AccessTokenExpiresOnUtc = expiresOnUtc,
                Division = settings.Division,
                SaveTokensAsync = (newRefreshToken, newAccessToken, newExpiresOnUtc) => _stateService.SaveTokensAsync(0, newRefreshToken, newAccessToken, newExpiresOnUtc),
                ReloadTokensAsync = () => _stateService.GetTokensAsync(0)
            };

            var me = await GetMeAsync(connection);
            // Copies the status, URL, body and error of the Me call; Data stays null when Me
            // returned no user.
            return new ExactResponse<ExactCurrentConnection>
            {
                IsSuccess = me.IsSuccess, StatusCode = me.StatusCode, Method = me.Method, Url = me.Url, Body = me.Body, Error = me.Error,
                Data = me.Data == null ? null : new ExactCurrentConnection { Me = me.Data, CurrentDivision = me.Data.CurrentDivision }
            };
        }

        public class ExactCurrentConnection
        {
            public ExactMe Me { get; set; }
            public int? CurrentDivision { get; set; }
        }

        public virtual Task<ExactResponse<List<ExactDivision>>> GetDivisionsAsync(ExactConnection connection, int division)
        {
            // The division argument is passed on to GetListAsync instead of using the connection's
            // own division.
            return GetListAsync<ExactDivision>(connection,
                "system/Divisions",
                new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("$select", "Code,Description,Country,Currency,VATNumber,Status,IsPrimary") },
                20, division);
        }

        public virtual Task<ExactResponse<List<ExactJournal>>> GetSalesJournalsAsync(ExactConnection connection)
        {
            // Only journals of the sales journal type are listed.
            return GetListAsync<ExactJournal>(connection,
                "financial/Journals",
               [
                   new KeyValuePair<string, string>("$filter", $"Type eq {ExactOnlineDefaults.SalesJournalType}"),
                   new KeyValuePair<string, string>("$select", "Code,Description,Type,ReportingSubType")
               ],
               10);
        }

        public virtual async Task<ExactResponse<List<ExactGLAccount>>> GetGLAccountsAsync(ExactConnection connection)
        {
            var response = await GetListAsync<ExactGLAccount>(connection,
                "financial/GLAccounts",
               [
                    new KeyValuePair<string, string>("$select", "ID,Code,Description,IsBlocked,Status"),
                    new KeyValuePair<string, string>("$filter", "Status eq 'A'")
               ],
               20);

            // On a validation error the request is repeated without $select, keeping only the
            // active-status filter.
            if (!response.IsSuccess && response.IsValidationError)
            {
                response = await GetListAsync<ExactGLAccount>(connection,
                "financial/GLAccounts",
               [
                    new KeyValuePair<string, string>("$filter", "Status eq 'A'")

               ],
               20);
            }

            return response;
        }

        public virtual Task<ExactResponse<List<ExactVatCode>>> GetVatCodesAsync(ExactConnection connection)
        {
            // VAT codes are read with no filter, so blocked codes are included and IsBlocked is
            // returned for the caller to judge.
            return GetListAsync<ExactVatCode>(connection,
                "vat/VATCodes",
               [
                   new KeyValuePair<string, string>("$select", "Code,Description,Percentage,IsBlocked,VATTransactionType,OssCountry,EUSalesListing,Charged"),
               ],
               20);
        }

        public virtual Task<ExactResponse<List<ExactPaymentCondition>>> GetPaymentConditionsAsync(ExactConnection connection)
        {
            return GetListAsync<ExactPaymentCondition>(connection,
                "cashflow/PaymentConditions",
               [
                   new KeyValuePair<string, string>("$select", "Code,Description,PaymentDays"),
               ],
               10);
        }

        public virtual Task<ExactResponse<List<ExactLayout>>> GetLayoutsAsync(ExactConnection connection)
        {
            return GetListAsync<ExactLayout>(connection,
                "reportsandlayouts/Layouts",
               [
                   new KeyValuePair<string, string>("$select", "ID,Description"),
               ],
               10);
        }

        public virtual Task<ExactResponse<List<ExactDocumentType>>> GetDocumentTypesAsync(ExactConnection connection)
        {
            // Only document types of class S are listed.
            return GetListAsync<ExactDocumentType>(connection,
                "documents/DocumentTypes",
                [
                    new KeyValuePair<string, string>("$select", "ID,Description"),
                    new KeyValuePair<string, string>("$filter", "Class eq 'S'"),
                ],
               10);
        }

        public virtual Task<ExactResponse<List<ExactAccount>>> FindAccountsByEmailAsync(ExactConnection connection, string email)
        {
            // The email is escaped for an OData string literal before it is quoted into the
            // filter.
            return GetListAsync<ExactAccount>(connection,
                "crm/Accounts",
                [
                    new KeyValuePair<string, string>("$filter", "Email eq '" + EscapeODataString(email) + "'"),
                    new KeyValuePair<string, string>("$select", ExactSelect.Account),
                ],
               2);
        }

        public virtual Task<ExactResponse<List<ExactAccount>>> GetSalesAccountsAsync(ExactConnection connection)
        {
            // Reads the accounts whose Status is C, with only their identity fields.
            return GetListAsync<ExactAccount>(connection,
                "crm/Accounts",
                [
                    new KeyValuePair<string, string>("$filter", "Status eq 'C'"),
                    new KeyValuePair<string, string>("$select", "ID,Code,Name,Status"),
                ],
               5);
        }
    }
}
