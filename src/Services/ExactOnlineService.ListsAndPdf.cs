/*
 * Holds the admin-facing Exact setup operations and the invoice PDF handling. Division selection,
 * the connection test and the default proposals load the store's settings, call Exact through the
 * HTTP client and save the results. The list getters share GetCachedListAsync with one cache key
 * each, and ClearCacheAsync removes entries by prefix. GetInvoicePdfAsync waits for a processed
 * invoice and finds its document id, then serves a file already on disk or downloads the
 * attachment and writes it. FailDocumentAsync counts failed document attempts, and
 * QueueInvoiceEmailAsync sends the PDF by email.
 */
using System.Reflection;
using System.Text;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Infrastructure.Cache;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    /// <summary>
    /// Plugin service for communicating with Exact Online, exporting orders as invoices, downloading PDFs and creating invoice emails.
    /// </summary>
    public partial class ExactOnlineService : IExactOnlineService
    {
        #region Methods

        /// <summary>
        /// Validates and saves the selected division, clears the cache and proposes defaults.
        /// </summary>
        public virtual async Task<string> SelectDivisionAsync(int storeScope, int division, bool overrideForStore)
        {
            var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);

            // A division of zero or less is ignored. Null means no error to the caller.
            if (division <= 0)
                return null;

            // The division must appear in the list Exact returns for these credentials; otherwise
            // it is refused with a message.
            var (divisions, error) = await GetDivisionsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(error))
                return error;

            var selected = divisions.FirstOrDefault(item => item.Code == division);
            if (selected == null)
                return $"Division {division} was not found in Exact";

            // After saving, the plugin cache is cleared and defaults are proposed, so the lookups
            // that follow read from the new division.
            await SaveDivisionAsync(storeScope, selected, overrideForStore);
            await ClearCacheAsync();

            await _logService.LogAsync(settings, storeScope, ExactLogType.Connection, ExactLogLevel.Success,
                $"Division {selected.Code} selected ({selected.Description}, {selected.Country}, {selected.Currency})", null, 0, null);

            await ProposeDefaultsAsync(storeScope);

            return null;
        }

        /// <summary>
        /// Retrieves the current connection to Exact with a minimal API call.
        /// </summary>
        public virtual async Task<(ExactMe Me, ExactDivision Division, long? CurrentDivision, string Error)> TestCurrentConnectionAsync(int storeScope)
        {
            var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);

            // Always use the previously chosen divisioncode for a live test.
            var (divisions, divisionError) = await GetDivisionsAsync(settings, storeScope);
            // A division error or an empty list stops the test, and the returned error can be null
            // when the list was just empty.
            if (!string.IsNullOrWhiteSpace(divisionError) || divisions == null || divisions.Count == 0)
                return (null, null, null, divisionError);

            // Only the saved division is tested. If it is not among the divisions Exact lists, the
            // admin is asked to choose one and save.
            var division = settings.Division > 0 ? divisions.FirstOrDefault(item => item.Code == settings.Division) : null;
            if (division == null)
                return (null, null, null, GetString("Select a valid division and save the settings first", "Selecteer eerst een geldige divisie en sla de instellingen op"));

            // The call gets a separate settings object with only the credentials and the division.
            var withDivision = new ExactOnlineSettings
            {
                ClientId = settings.ClientId,
                ClientSecret = settings.ClientSecret,
                Division = division.Code
            };

            var result = await _exactHttpClient.GetCurrentConnectionAsync(withDivision);

            // Connection state is saved even when the call failed. Without user data the user
            // fields stay as they were, and because the saved division is already positive here,
            // it is not changed.
            SetConnectionState(settings, result.Data?.Me, result.Data?.CurrentDivision ?? division.Code);
            await _settingService.SaveSettingAsync(settings, storeScope);

            return (result.Data?.Me, division, result.Data?.CurrentDivision ?? division.Code, result.Error);
        }

        /// <summary>
        /// Disconnects the current OAuth connection and clears the tokens in the settings.
        /// </summary>
        public virtual async Task<(bool Success, string Error)> DisconnectStoreAsync(int storeScope)
        {
            // The result is success whenever DisconnectAsync returns without throwing.
            await DisconnectAsync(storeScope);

            return (true, null);
        }

        /// <summary>
        /// Gets the sales journals from Exact Online through the cache.
        /// </summary>
        public virtual Task<(IList<ExactJournal> Journals, string Error)> GetJournalsAsync(ExactOnlineSettings settings, int storeId)
        {
            // Each list getter pairs one cache key with one client call.
            return GetCachedListAsync(settings, storeId, ExactCacheKeys.JournalsCacheKey, connection => _exactHttpClient.GetSalesJournalsAsync(connection));
        }

        public virtual Task<(IList<ExactGLAccount> Accounts, string Error)> GetGLAccountsAsync(ExactOnlineSettings settings, int storeId)
        {
            return GetCachedListAsync(settings, storeId, ExactCacheKeys.GLAccountsCacheKey, connection => _exactHttpClient.GetGLAccountsAsync(connection));
        }

        public virtual Task<(IList<ExactVatCode> VatCodes, string Error)> GetVatCodesAsync(ExactOnlineSettings settings, int storeId)
        {
            return GetCachedListAsync(settings, storeId, ExactCacheKeys.VatCodesCacheKey, connection => _exactHttpClient.GetVatCodesAsync(connection));
        }

        public virtual Task<(IList<ExactPaymentCondition> PaymentConditions, string Error)> GetPaymentConditionsAsync(ExactOnlineSettings settings, int storeId)
        {
            return GetCachedListAsync(settings, storeId, ExactCacheKeys.PaymentConditionsCacheKey, connection => _exactHttpClient.GetPaymentConditionsAsync(connection));
        }

        public virtual Task<(IList<ExactLayout> Layouts, string Error)> GetLayoutsAsync(ExactOnlineSettings settings, int storeId)
        {
            return GetCachedListAsync(settings, storeId, ExactCacheKeys.LayoutsCacheKey, connection => _exactHttpClient.GetLayoutsAsync(connection));
        }

        public virtual Task<(IList<ExactDocumentType> DocumentTypes, string Error)> GetDocumentTypesAsync(ExactOnlineSettings settings, int storeId)
        {
            return GetCachedListAsync(settings, storeId, ExactCacheKeys.DocumentTypesCacheKey, connection => _exactHttpClient.GetDocumentTypesAsync(connection));
        }

        public virtual Task<(IList<ExactItem> Items, string Error)> GetSalesItemsAsync(ExactOnlineSettings settings, int storeId)
        {
            return GetCachedListAsync(settings, storeId, ExactCacheKeys.StandardItemsCacheKey, connection => _exactHttpClient.GetSalesItemsAsync(connection));
        }

        public virtual Task<(IList<ExactAccount> Accounts, string Error)> GetSalesAccountsAsync(ExactOnlineSettings settings, int storeId)
        {
            return GetCachedListAsync(settings, storeId, ExactCacheKeys.SalesAccountsCacheKey, connection => _exactHttpClient.GetSalesAccountsAsync(connection));
        }

        /// <summary>
        /// Proposes defaults for the Exact configuration values not chosen yet and stores them directly. Used after
        /// connection and at upload time; the admin has set up Exact the way they want but may not have
        /// filled in every setting. Existing values are not overwritten.
        /// </summary>
        public virtual async Task<IList<string>> ProposeDefaultsAsync(int storeScope)
        {
            var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);
            var changed = new List<string>();

            // Only an empty layout id is filled. The first layout whose description contains
            // "factuur" or "invoice", in any case, is chosen.
            if (string.IsNullOrWhiteSpace(settings.InvoiceLayoutId))
            {
                var layouts = (await GetLayoutsAsync(settings, storeScope)).Layouts;
                var layout = layouts?.FirstOrDefault(item => item.Description?.Contains("factuur", StringComparison.InvariantCultureIgnoreCase) == true
                    || item.Description?.Contains("invoice", StringComparison.InvariantCultureIgnoreCase) == true);
                if (layout != null)
                {
                    settings.InvoiceLayoutId = layout.ID;
                    // The layout is saved as a store override only when a specific store is in
                    // scope (storeScope > 0).
                    await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.InvoiceLayoutId, storeScope > 0, storeScope, false);
                    changed.Add(GetString("Layout", "Lay-out"));
                }
            }

            // the sales journal, the VAT codes and the payment condition
            changed.AddRange(await ExecuteVatSetupAsync(storeScope));

            // The names list what was filled in, and an empty list means nothing changed.
            return changed;
        }

        /// <summary>
        /// Creates in Exact Online the standard items for the different tax categories.
        /// Asks Exact which item codes already exist and only creates the missing ones.
        /// </summary>
        public virtual async Task<(bool Success, string Error)> CreateMissingStandardItemsAsync(int storeScope)
        {
            var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);

            // Any error reading the items stops before anything is created.
            var (items, error) = await GetSalesItemsAsync(settings, storeScope);
            if (error != null)
                return (false, error);

            var existing = (items ?? new List<ExactItem>()).Select(item => item.Code).ToHashSet();
            // The expected codes are the values of every field in ExactOnlineDefaults whose name
            // ends in ItemCode, read by reflection. Each code not among Exact's item codes counts
            // as missing.
            var missing = typeof(ExactOnlineDefaults).GetTypeInfo()
                .DeclaredFields
                .Where(field => field.Name.EndsWith("ItemCode"))
                .Select(field => field.GetRawConstantValue() as string)
                .Where(key => !existing.Contains(key))
                .ToList();

            // Creation stops at the first error, and each pass goes through
            // EnsureStandardItemAsync.
            foreach (var key in missing)
            {
                var itemError = await EnsureStandardItemAsync(settings, storeScope, key);
                if (itemError != null)
                    return (false, itemError);
            }

            // The count is the number of codes found missing; two missing codes give "Added 2
            // items in Exact Online." in English.
            if (missing.Count > 0)
                return (true, string.Format(GetString("Added {0} items in Exact Online.", "{0} artikel/artikelen aangemaakt in Exact Online."), missing.Count));

            return (true, GetString("All items are present in Exact Online.", "Alle wareartikelen staan al in Exact Online."));
        }

        /// <summary>
        /// Clears the cache for Exact Online.
        /// </summary>
        public virtual async Task ClearCacheAsync()
        {
            // Removes every cache entry whose key starts with the plugin's prefix.
            await _staticCacheManager.RemoveByPrefixAsync(ExactCacheKeys.ExactPrefix);
        }

        #endregion

        #region Support methods

        protected static string GetPdfFileName(string prefix, string number, int orderId)
        {
            // A blank number falls back to the order id. Invalid file name characters are removed
            // by splitting on them and joining the pieces, so prefix "Invoice" with number "12/7"
            // gives "Invoice_127.pdf".
            var value = (string.IsNullOrWhiteSpace(number) ? orderId.ToString() : number.Trim());

            return string.Concat((prefix + "_" + value).Split(Path.GetInvalidFileNameChars())) + ".pdf";
        }

        /// <summary>
        /// Builds the local file path for the invoice PDF; removes invalid file name characters from the document id.
        /// </summary>
        protected virtual string GetPdfPath(string documentId, string fileName)
        {
            // The documents folder is created on first use.
            var folder = _fileProvider.MapPath(ExactOnlineDefaults.DocumentsFolder);
            if (!_fileProvider.DirectoryExists(folder))
                _fileProvider.CreateDirectory(folder);

            // A null document id becomes empty, and characters not allowed in file names are
            // removed.
            var safeDocumentId = string.Concat((documentId ?? string.Empty).Split(Path.GetInvalidFileNameChars()));

            // The path starts with the cleaned document id, so two documents with the same display
            // file name get different files.
            return _fileProvider.Combine(folder, safeDocumentId + ".pdf_" + fileName);
        }

        /// <summary>
        /// Determines whether the bytes are a PDF document.
        /// </summary>
        protected static bool IsPdf(byte[] content) => content != null && content.Length > 4 && Encoding.ASCII.GetString(content, 0, 4) == "%PDF";

        /// <summary>
        /// Determines the document language based on the checkout language of the order.
        /// </summary>
        protected virtual async Task<string> GetDocumentLanguageAsync(int orderId, ExactOnlineSettings settings)
        {
            var order = await _orderService.GetOrderByIdAsync(orderId);
            // Without the order, the language follows the setting: "en" for English, "nl"
            // otherwise.
            if (order == null)
                return settings.DocumentLanguage == DocumentLanguage.English ? "en" : "nl";

            return await _invoiceBuilder.GetDocumentLanguageAsync(order, settings);
        }

        /// <summary>
        /// Get the attachment of Exact; first as attachment, otherwise via the URL with authentication.
        /// </summary>
        protected virtual async Task<PdfFile> DownloadDocumentAsync(ExactConnection connection, string documentId)
        {
            var result = new PdfFile();
            // The document's attachment list is read first. A failure there is returned with the
            // connection flag and the retry time.
            var attachments = await _exactHttpClient.GetDocumentAttachmentsAsync(connection, documentId);
            if (!attachments.IsSuccess)
            {
                result.Error = attachments.Error;
                result.StopRun = attachments.IsConnectionProblem;
                result.RetryAtUtc = attachments.RetryAtUtc;

                return result;
            }

            var items = attachments.Data ?? new List<ExactDocumentAttachment>();
            // An attachment whose file name ends in .pdf is preferred; otherwise the first
            // attachment is tried.
            var attachment = items.FirstOrDefault(item => item.FileName?.EndsWith(".pdf", StringComparison.InvariantCultureIgnoreCase) == true)
                ?? items.FirstOrDefault();
            if (attachment == null)
            {
                result.Error = "No PDF found in Exact";
                return result;
            }

            byte[] content = null;
            if (!string.IsNullOrWhiteSpace(attachment.Attachment))
            {
                // Invalid base64 leaves content null, so the URL download below can still be
                // tried.
                try
                {
                    content = Convert.FromBase64String(attachment.Attachment);
                }
                catch
                {
                    content = null;
                }
            }

            // The URL is fetched only when the inline content is missing or not a PDF. The $select
            // option is added with "?" or "&" depending on whether the URL already has a query.
            if (!IsPdf(content) && !string.IsNullOrWhiteSpace(attachment.Url))
            {
                var requestUrl = attachment.Url.Trim();
                requestUrl += requestUrl.Contains('?') ? "&" : "?";
                requestUrl += "$select=FileName,Attachment";

                var (response, downloadContent, contentType) = await _exactHttpClient.DownloadAsync(connection, requestUrl);
                if (!response.IsSuccess)
                {
                    result.Error = response.Error;
                    result.StopRun = response.IsConnectionProblem;
                    result.RetryAtUtc = response.RetryAtUtc;

                    return result;
                }

                content = downloadContent;
                if (!IsPdf(content))
                {
                    result.Error = $"No PDF content: {contentType}, {content?.Length ?? 0}";
                    return result;
                }
            }

            // Content from either route must begin with the %PDF signature.
            if (!IsPdf(content))
            {
                result.Error = "Attachment does not contain PDF content";
                return result;
            }

            result.Content = content;

            return result;
        }

        /// <summary>
        /// Gets the invoice PDF; uses the local file when it already exists, otherwise downloads and stores the document.
        /// </summary>
        protected virtual async Task<PdfFile> GetInvoicePdfAsync(ExactOrderSync record, ExactConnection connection, string language)
        {
            // The file name is built first, so every returned PdfFile carries it, including
            // failures.
            var fileName = GetPdfFileName(ExactDocumentTexts.Get(language, ExactDocumentTexts.InvoicePdf), record.InvoiceNumber, record.OrderId);

            // An invoice that is not processed returns NotProcessed with a message instead of
            // reading anything from Exact.
            if (record.ExactStatusId != ExactOnlineDefaults.InvoiceStatusProcessed)
            {
                // Invoice not yet processed in Exact: not an error, try again later.
                return new PdfFile { FileName = fileName, NotProcessed = true, Error = "Invoice not yet processed in Exact" };
            }

            // A missing document id is filled by reading the invoice again. The record is saved
            // even when no document id came back.
            if (string.IsNullOrWhiteSpace(record.DocumentId))
            {
                var invoice = await _exactHttpClient.GetSalesInvoiceAsync(connection, record.InvoiceId);
                if (!invoice.IsSuccess)
                    return new PdfFile { FileName = fileName, Error = invoice.Error, StopRun = invoice.IsConnectionProblem, RetryAtUtc = invoice.RetryAtUtc };

                ApplyInvoice(record, invoice.Data);
                await _orderSyncService.UpdateAsync(record);

                if (string.IsNullOrWhiteSpace(record.DocumentId))
                    return new PdfFile { FileName = fileName, Error = "No document found in Exact" };
            }

            var path = GetPdfPath(record.DocumentId, fileName);
            // A file already stored at this path is returned without contacting Exact.
            if (_fileProvider.FileExists(path))
                return new PdfFile { Content = await _fileProvider.ReadAllBytesAsync(path), Path = path, FileName = fileName };

            var pdf = await DownloadDocumentAsync(connection, record.DocumentId);
            pdf.FileName = fileName;
            // A failed download is returned as it is, with its error and retry data, and nothing
            // is written to disk.
            if (pdf.Content == null)
                return pdf;

            await _fileProvider.WriteAllBytesAsync(path, pdf.Content);
            pdf.Path = path;

            return pdf;
        }

        /// <summary>
        /// Saves the failure count and, after the maximum number of attempts, ends the status as error.
        /// </summary>
        protected virtual async Task FailDocumentAsync(ExactOrderSync record, Order order, ExactOnlineSettings settings, string error, string details = null, bool retryable = true)
        {
            if (string.IsNullOrWhiteSpace(error))
                error = "No error description received";

            // This value is used only for the log text, and RegisterFailedAttempt applies the same
            // lower bound of one.
            var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);
            var finalError = RegisterFailedAttempt(record, settings, error, retryable);
            // A final failure marks the document as abandoned; otherwise it is marked failed, with
            // the next attempt time set by RegisterFailedAttempt.
            record.DocumentStatus = finalError ? ExactDocumentStatus.Abandoned : ExactDocumentStatus.Failed;

            await _orderSyncService.UpdateAsync(record);
            await _logService.LogAsync(settings, record.StoreId, ExactLogType.Document, ExactLogLevel.Error,
                $"Document {record.InvoiceNumber} for order {GetOrderNumber(order, record)} rejected ({record.Attempts}/{maxAttempts}): {error}",
                details, record.OrderId, null);
        }

        /// <summary>
        /// Creates the email message with the invoice PDF attachment and the email message record.
        /// </summary>
        protected virtual async Task<(string Error, bool SenderError)> QueueInvoiceEmailAsync(Order order, ExactOrderSync record, string pdfPath, string fileName)
        {
            // Passes through the notification's error text and configuration flag unchanged.
            return await SendOrderConfirmationNotificationAsync(order, record, pdfPath, fileName);
        }

        #endregion
    }
}
