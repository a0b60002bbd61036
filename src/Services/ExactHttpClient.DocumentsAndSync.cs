/*
 * Adds the Exact Online calls for sales entries, documents and attachments, receivables and the
 * sync endpoints to the HTTP client. Each call builds its path or OData query and hands it to the
 * shared list, post, put or send helpers. The static fields hold process-wide state shared by
 * every client instance: cached access tokens, rotated refresh tokens, one token lock and a
 * throttle per division. GetSyncTimestampAsync returns a timestamp for a UTC moment, which is the
 * kind of value the change calls take as their lower bound.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.Security;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    public partial class ExactHttpClient
    {
        #region Fields

        /// <summary>
        /// Nulls are ignored, so null properties are left out when serializing. Date strings are
        /// kept unparsed, and floating numbers are read as decimal so that amounts are not rounded
        /// through double.
        /// </summary>
        public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None,
            Culture = CultureInfo.InvariantCulture,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal
        };

        // access tokens, refresh tokens, the token lock, the division throttles, blocked-until and flags
        private static readonly ConcurrentDictionary<string, (string AccessToken, DateTime ExpiresOnUtc)> _accessTokens = new ConcurrentDictionary<string, (string AccessToken, DateTime ExpiresOnUtc)>();
        /// <summary>
        /// These fields are static, so the caches and locks are shared by every client instance in
        /// the process, not held per request.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _rotatedRefreshTokens = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// With a count of one, only a single caller can hold it at a time.
        /// </summary>
        private static readonly SemaphoreSlim _tokenLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Keyed by division number, so each administration is paced separately.
        /// </summary>
        private static readonly ConcurrentDictionary<int, DivisionThrottle> _divisionThrottles = new ConcurrentDictionary<int, DivisionThrottle>();
        private static readonly ConcurrentDictionary<int, DateTime> _dailyLimitResets = new ConcurrentDictionary<int, DateTime>();
        private static readonly ConcurrentDictionary<int, bool> _dailyLimitsLoaded = new ConcurrentDictionary<int, bool>();

        // a division throttle: its lock and the next free request slot
        private class DivisionThrottle
        {
            public readonly object Lock = new object();
            /// <summary>
            /// Starts at DateTime.MinValue, which is earlier than any real time.
            /// </summary>
            public DateTime NextSlotUtc = DateTime.MinValue;
        }

        #endregion

        #region Api

        /// <summary>
        /// Returns the newest entries first by entry date, filtered on the customer's GUID.
        /// </summary>
        public virtual Task<ExactResponse<List<ExactSalesEntry>>> FindSalesEntriesByCustomerAsync(
            ExactConnection connection,
            string customerId)
        {
            return GetListAsync<ExactSalesEntry>(connection, ExactApiPaths.SalesEntries, new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("$filter", $"Customer eq {GuidLiteral(customerId)}"),
                new KeyValuePair<string, string>("$select", ExactSelect.SalesEntry),
                new KeyValuePair<string, string>("$orderby", "EntryDate desc")
            }, 1, null);
        }

        public virtual Task<ExactResponse<List<ExactSalesEntryLine>>> GetSalesEntryLinesAsync(
            ExactConnection connection,
            string entryId)
        {
            // Reads the lines of one sales entry, found by its GUID, with a fixed field list.
            return GetListAsync<ExactSalesEntryLine>(connection, "salesentry/SalesEntryLines", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("$filter", $"EntryID eq {GuidLiteral(entryId)}"),
                new KeyValuePair<string, string>("$select", "ID,LineNumber,GLAccount,VATCode,AmountFC,VATAmountFC,Description")
            }, 10, null);
        }

        public virtual Task<ExactResponse<JToken>> SetSalesEntryDocumentAsync(
            ExactConnection connection,
            string entryId,
            string documentId)
        {
            // Updates the entry addressed by its GUID key with a body object on which only
            // Document is set, which links the document to that entry.
            return PutAsync(
                connection,
                $"{ExactApiPaths.SalesEntries}({GuidLiteral(entryId)})",
                new ExactSalesEntry { Document = documentId });
        }

        public virtual Task<ExactResponse<ExactDocument>> CreateDocumentAsync(
            ExactConnection connection,
            ExactDocument document)
        {
            return PostAsync<ExactDocument>(connection, "documents/Documents", document);
        }

        public virtual Task<ExactResponse<ExactDocumentAttachment>> CreateDocumentAttachmentAsync(
            ExactConnection connection,
            ExactDocumentAttachment attachment)
        {
            return PostAsync<ExactDocumentAttachment>(connection, "documents/DocumentAttachments", attachment);
        }

        public virtual Task<ExactResponse<List<ExactDocumentAttachment>>> GetDocumentAttachmentsAsync(
            ExactConnection connection,
            string documentId)
        {
            // Lists the attachments of one document, including the Attachment and Url fields.
            return GetListAsync<ExactDocumentAttachment>(connection, "documents/DocumentAttachments", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("$filter", $"Document eq {GuidLiteral(documentId)}"),
                new KeyValuePair<string, string>("$select", "ID,FileName,Attachment,Url")
            }, 1, null);
        }

        public virtual async Task<long?> GetSyncTimestampAsync(
            ExactConnection connection,
            string endPoint,
            DateTime modifiedFromUtc)
        {
            // modifiedFromUtc is written with a literal Z and no conversion, so it must already
            // hold UTC; both parameters go in as quoted OData literals.
            var response = await SendAsync(
                connection,
                HttpMethod.Get,
                BuildApiUrl(connection, connection.Division, "CurrentTimestamp", new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("modifiedFromTimestamp", $"datetimeoffset'{modifiedFromUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)}'"),
                    new KeyValuePair<string, string>("endPoint", $"'{endPoint}'")
                }),
                null,
                null);

            // A failed call or an empty body returns null, the same as an unreadable timestamp.
            if (!response.IsSuccess || response.Data == null)
                return null;

            // Looks first inside the OData d.results wrapper and then at the top level, so either
            // response shape is read.
            var value = response.Data.SelectTokens("$.d.results.CurrentTimestamp").FirstOrDefault()
                        ?? response.Data.SelectTokens("$.CurrentTimestamp").FirstOrDefault();
            // Only a positive integer is returned; zero, a negative value or non-numeric text
            // gives null.
            return value != null && long.TryParse(value.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var timestamp) && timestamp > 0
                ? timestamp
                : null;
        }

        public virtual async Task<ExactResponse<List<ExactSyncSalesInvoiceRow>>> GetSalesInvoiceChangesAsync(
            ExactConnection connection,
            long timestamp)
        {
            // Math.Max lifts a zero or negative timestamp to 1, so a timestamp of 0 asks for
            // Timestamp gt 1L; the L suffix marks an Int64 literal.
            var url = BuildApiUrl(connection, connection.Division, "sync/SalesInvoice/SalesInvoices", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("$filter", $"Timestamp gt {Math.Max(1L, timestamp).ToString(CultureInfo.InvariantCulture)}L"),
                new KeyValuePair<string, string>("$select", "Timestamp,InvoiceID,LineNumber,InvoiceNumber,Status,Type,AmountFC,Document,OrderNumber,YourRef,Modified")
            });

            // The raw send result is parsed into rows with ReadList.
            return ToResponse(await SendAsync(connection, HttpMethod.Get, url, null, null), ReadList<ExactSyncSalesInvoiceRow>);
        }

        public virtual async Task<ExactResponse<List<ExactSyncPaymentTermRow>>> GetPaymentTermChangesAsync(
            ExactConnection connection,
            long timestamp)
        {
            // Follows the same pattern as the invoice changes, with a payment term field list.
            var url = BuildApiUrl(connection, connection.Division, "sync/Cashflow/PaymentTerms", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("$filter", $"Timestamp gt {Math.Max(1L, timestamp).ToString(CultureInfo.InvariantCulture)}L"),
                new KeyValuePair<string, string>("$select", "Timestamp,ID,LineType,Status,IsFullyPaid,EndDate,LastPaymentDate,InvoiceNumber,EntryNumber,Journal,TransactionEntryID,TransactionAmountDC,AmountDC,Account,YourRef")
            });

            return ToResponse(await SendAsync(connection, HttpMethod.Get, url, null, null), ReadList<ExactSyncPaymentTermRow>);
        }

        public virtual Task<ExactResponse<List<ExactReceivable>>> GetReceivablesAsync(
            ExactConnection connection,
            int invoiceNumber)
        {
            // The invoice number is formatted with the invariant culture, so no group separators
            // enter the filter.
            return GetListAsync<ExactReceivable>(connection, "cashflow/Receivables", new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("$filter", $"InvoiceNumber eq {invoiceNumber.ToString(CultureInfo.InvariantCulture)}"),
                new KeyValuePair<string, string>("$select", "ID,InvoiceNumber,EntryNumber,IsFullyPaid,Status,LastPaymentDate,AmountDC,TransactionAmountDC,YourRef,Account")
            }, 1, null);
        }

        #endregion
    }
}
