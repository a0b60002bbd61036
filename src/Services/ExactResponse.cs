using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    /// <summary>
    /// Represents a response from Exact Online.
    /// </summary>
    public class ExactResponse<TResult>
    {
        #region Properties

        /// <summary>
        /// Value indicating whether the request was completed successfully.
        /// </summary>
        public bool IsSuccess { get; set; }

        /// <summary>
        /// Status code of the request, use IsSuccess to determine if request was successful.
        /// </summary>
        public int StatusCode { get; set; }

        /// <summary>
        /// Method used for the request.
        /// </summary>
        public string Method { get; set; } = null!;

        /// <summary>
        /// Url that was requested.
        /// </summary>
        public string Url { get; set; } = null!;

        /// <summary>
        /// Body of the http request message.
        /// </summary>
        public string RequestBody { get; set; } = null!;

        /// <summary>
        /// Body returned inside response message.
        /// </summary>
        public string? Body { get; set; }

        /// <summary>
        /// Returned result data from Exact Online.
        /// </summary>
        public TResult? Data { get; set; }

        /// <summary>
        /// Next url to retrieve following the current url.
        /// </summary>
        public string? NextUrl { get; set; }

        /// <summary>
        /// True if no next Url was returned by Exact Online.
        /// </summary>
        public bool IsComplete { get; set; }

        /// <summary>
        /// In case of error, the Exact Online error is stored here.
        /// Should be looked at in combination with IsValidationError
        /// or IsAuthorizationError.
        /// </summary>
        public string Error { get; set; } = null!;

        /// <summary>
        /// Error code from Exact Online.
        /// </summary>
        public string? ErrorCode { get; set; }

        /// <summary>
        /// Value indicating whether a validation error occurred.
        /// </summary>
        public bool IsValidationError { get; set; }

        /// <summary>
        /// Value indicating whether 401 (authorization) was thrown during request, often indicates
        /// a connection/oauth problem.
        /// </summary>
        public bool IsAuthorizationError { get; set; }

        /// <summary>
        /// Value indicating whether 404 (not found) was thrown during request.
        /// </summary>
        public bool IsNotFound { get; set; }

        /// <summary>
        /// Value indicating whether a timeout occured and therefore request was never received.
        /// </summary>
        public bool IsTimeout { get; set; }

        /// <summary>
        /// Value indicating whether the outcome of the request is uncertain.
        /// </summary>
        public bool IsUncertain { get; set; }

        /// <summary>
        /// Value indicating whether the rate limit of the requests was hit.
        /// </summary>
        public bool IsRateLimited { get; set; }

        /// <summary>
        /// Value indicating whether the daily limit was reached.
        /// </summary>
        public bool DailyLimitReached { get; set; }

        /// Retry moment (UTC) when the limits are lifted.
        public DateTime? RetryAtUtc { get; set; }

        /// Rate-limit values (RateLimit-Remaining etc.).
        public long? MinutelyLimit { get; set; }
        public long? MinutelyRemaining { get; set; }
        public DateTime? MinutelyResetUtc { get; set; }
        public long? DailyLimit { get; set; }
        public long? DailyRemaining { get; set; }
        public DateTime? DailyResetUtc { get; set; }

        /// <summary>
        /// Value indicating wheter a Connection problem occured, this can happen 
        /// because of disabling or inactivity in Exact Online.
        /// </summary>
        public bool IsConnectionProblem
        {
            get => IsAuthorizationError || IsRateLimited || DailyLimitReached;
        }

        /// <summary>
        /// Division of which the request and response is.
        /// </summary>
        public int Division { get; set; } = 0;

        /// <summary>
        /// Duration in ms.
        /// </summary>
        public int DurationMs { get; set; }

        /// <summary>
        /// Format request/response information to a string value.
        /// </summary>
        public string FormatDetails()
        {
            // Initialize message
            var message = new StringBuilder();

            // Construct request and response details
            message.AppendLine($"{Method} {Url}");

            // Check if any request body was included
            if (!string.IsNullOrEmpty(RequestBody))
            {
                // Append message
                message.AppendLine("\r\nRequest body:");
                message.AppendLine(ExtractJson(RequestBody));
            }

            // Append message
            message.AppendLine();

            // Construct status, series and (if any) remaining message
            message.AppendLine($"Response status code: {StatusCode}, duration: {DurationMs}ms" +
                $"{(DailyRemaining.HasValue ? $", daily remaining: {DailyRemaining}{(DailyLimit.HasValue ? $"/{DailyLimit}" : string.Empty)}" : string.Empty)}" +
                $"{(MinutelyRemaining.HasValue ? $", minutely remaining: {MinutelyRemaining}" : string.Empty)}");

            // Check if body exists
            if (!string.IsNullOrEmpty(Body))
            {
                // Append response details
                message.AppendLine(ExtractJson(Body.Length > 50000
                    ? Body.Substring(0, 50000) : Body));
            }

            // Check if error message exists
            if (!string.IsNullOrEmpty(Error))
            {
                // Append message
                message.AppendLine();

                // Append message
                message.AppendLine($"ERROR: {Error}");
            }

            // Return
            return message.ToString().TrimEnd();
        }

        /// <summary>
        /// Method to extract json-string from http body.
        /// </summary>
        static string ExtractJson(string body)
        {
            // Error check and return
            try
            {
                return JToken.Parse(body).ToString(Formatting.Indented);
            }
            catch
            {
                return body;
            }
        }

        #endregion
    }
}
