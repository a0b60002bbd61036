/*
 * Delivers Exact invoice and credit note PDFs to the shop. SendDocumentAsync fetches the invoice
 * PDF and, depending on settings, stores it as an order note with a download and queues it by
 * email. It records the outcome on the sync record's document status, attempts and next-attempt
 * time. GetInvoicePdfAsync and GetCreditNotePdfAsync serve PDFs on demand; the credit note path
 * resolves the Exact document id once, stores it, and then caches the file on disk.
 * SendDocumentManuallyAsync guards a manual resend with configuration, license and per-store lock
 * checks before running the core send. Small helpers format order numbers, compute postpone times
 * and test the shipping state.
 */
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Exact Online service
/// </summary>
public partial class ExactOnlineService : IExactOnlineService
{
    #region Methods

    /// <summary>
    /// success means a note or an email was produced. retryable is true only when the PDF fetch
    /// asked to stop the run, and error carries the reason.
    /// </summary>
    protected virtual async Task<(bool success, bool retryable, string? error)> SendDocumentAsync(ExactOrderSync record, Order order, ExactOnlineSettings settings, ExactConnection connection, bool manual)
    {
        // The order may be passed in. Otherwise it is loaded from the record's order id.
        order ??= await _orderService.GetOrderByIdAsync(record.OrderId);
        // A missing or deleted order marks the document as skipped and is reported as not
        // retryable.
        if (order is null || order.Deleted)
        {
            record.DocumentStatus = ExactDocumentStatus.Skipped;
            await _orderSyncService.UpdateAsync(record);

            return (false, false, ExactOnlineDefaults.Resources.Messages.StatusDeletedManual);
        }

        var sendEmail = manual || settings.SendInvoiceEmail;
        // OrderNoteId 0 means no note has been added yet, so a resend does not add a second note.
        var addNote = settings.AddInvoiceToOrderNotes && record.OrderNoteId == 0;

        // With neither output enabled, the status is set to None and nothing is fetched from
        // Exact.
        if (!sendEmail && !addNote)
        {
            record.DocumentStatus = ExactDocumentStatus.None;
            await _orderSyncService.UpdateAsync(record);

            return (false, false, null);
        }

        var documentLanguage = await _invoiceBuilder.GetDocumentLanguageAsync(order, settings);
        var pdf = await GetInvoicePdfAsync(record, connection, documentLanguage);

        if (pdf.Content is null)
        {
            // StopRun only postpones the record, with the document status unchanged. Example: a
            // retry time five minutes from now gives a next attempt in six minutes; no retry time
            // gives 30 minutes.
            if (pdf.StopRun)
            {
                record.NextAttemptOnUtc = GetPostponeUntilUtc(pdf.RetryAtUtc);
                await _orderSyncService.UpdateAsync(record);

                return (false, true, pdf.Error);
            }

            // The invoice is not yet processed in Exact, so the document is left pending without
            // counting a failure.
            if (pdf.NotProcessed)
            {
                record.DocumentStatus = ExactDocumentStatus.Pending;
                await _orderSyncService.UpdateAsync(record);

                return (false, false, ExactOnlineDefaults.Resources.Messages.PdfNotProcessed);
            }

            // Other fetch errors fail the document through FailDocumentAsync as retryable. The
            // caller still receives retryable false, because only StopRun reports true.
            await FailDocumentAsync(record, order, settings, ExactOnlineDefaults.Resources.Messages.PdfRetrieveError + pdf.Error, retryable: true);

            return (false, false, pdf.Error);
        }

        var messages = new List<string>();

        if (addNote)
        {
            // The PDF bytes are stored in the download record itself, not behind a URL.
            var download = new Download
            {
                DownloadGuid = Guid.NewGuid(),
                UseDownloadUrl = false,
                DownloadUrl = string.Empty,
                DownloadBinary = pdf.Content,
                ContentType = MimeTypes.ApplicationPdf,
                Filename = Path.GetFileNameWithoutExtension(pdf.FileName),
                Extension = NopCommonDefaults.PdfFileExtension,
                IsNew = true
            };

            await _downloadService.InsertDownloadAsync(download);

            // The note id is saved at once, so a later email failure and resend will not add the
            // note again.
            record.OrderNoteId = await AddOrderNoteAsync(order.Id, ExactDocumentTexts.Format(documentLanguage, ExactOnlineDefaults.Resources.Messages.OrderNoteInvoiceFormat, record.InvoiceNumber), true, download.Id);
            await _orderSyncService.UpdateAsync(record);

            messages.Add(ExactOnlineDefaults.Resources.Messages.OrderNoteInvoiceAdded);
        }

        string? emailError = null;
        var emailRetryable = false;

        if (sendEmail)
        {
            (emailError, emailRetryable) = await QueueInvoiceEmailAsync(order, record, pdf.Path, pdf.FileName);

            // The queued message is added only when queuing returned no error.
            if (string.IsNullOrEmpty(emailError))
                messages.Add(ExactOnlineDefaults.Resources.Messages.EmailQueued);
        }

        // The log entry, summary note and sent time are written only when at least one output
        // succeeded.
        if (messages.Any())
        {
            record.DocumentSentOnUtc = DateTime.UtcNow;

            await _logService.LogAsync(settings, record.StoreId, ExactLogType.Document, ExactLogLevel.Success, $"{ExactOnlineDefaults.Resources.Prefixes.InvoicePrefix} {record.InvoiceNumber}, {ExactOnlineDefaults.Resources.Prefixes.OrderNumberPrefix} {order.CustomOrderNumber}: {ExactOnlineDefaults.Resources.Messages.StatusCompleted} {string.Join(", ", messages)}", orderId: order.Id);
            await AddOrderNoteAsync(order.Id, $"{ExactOnlineDefaults.Resources.Prefixes.InvoicePrefix} {record.InvoiceNumber} {ExactOnlineDefaults.Resources.Messages.StatusCompleted} {string.Join(", ", messages)}");
        }

        if (!string.IsNullOrEmpty(emailError))
        {
            // An email failure after a successful note still returns success true, together with
            // the email error. The email's own retryable flag decides how the record fails.
            await FailDocumentAsync(record, order, settings, ExactOnlineDefaults.Resources.Messages.EmailFailedPrefix + emailError, retryable: emailRetryable);

            return (messages.Any(), false, emailError);
        }

        // Full success clears the retry state. At this point messages always holds at least one
        // entry, so true is returned.
        record.DocumentStatus = ExactDocumentStatus.Sent;
        record.Attempts = 0;
        record.NextAttemptOnUtc = null;
        await _orderSyncService.UpdateAsync(record);

        return (messages.Any(), false, null);
    }

    /// <summary>
    /// Gets the invoice PDF
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>PDF content, file name and error message</returns>
    public virtual async Task<(byte[] Content, string FileName, string Error)> GetInvoicePdfAsync(int orderId)
    {
        var record = await _orderSyncService.GetByOrderIdAsync(orderId);
        // Only records with an Exact invoice id, of the sales-invoice type, in a connected store
        // can serve an invoice PDF.
        if (record is null || string.IsNullOrWhiteSpace(record.InvoiceId))
            return (null, null, ExactOnlineDefaults.Resources.Messages.InvoiceNotFound);

        if (record.DocumentType != DocumentType.SalesInvoice)
            return (null, null, ExactOnlineDefaults.Resources.Messages.DocumentNotInvoice);

        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(record.StoreId);
        if (!await IsConnectedAsync(settings, record.StoreId))
            return (null, null, ExactOnlineDefaults.Resources.Messages.NotConnected);

        var connection = await CreateConnectionAsync(settings, record.StoreId);
        // Reads from the division the order was booked in.
        if (record.Division > 0)
            connection.Division = record.Division;

        var pdf = await GetInvoicePdfAsync(record, connection, await GetDocumentLanguageAsync(record.OrderId, settings));

        return (pdf.Content, pdf.FileName, pdf.Error);
    }

    /// <summary>
    /// Gets the credit note PDF
    /// </summary>
    /// <param name="refundId">Refund identifier</param>
    /// <returns>PDF content, file name and error message</returns>
    public virtual async Task<(byte[] Content, string FileName, string Error)> GetCreditNotePdfAsync(int refundId)
    {
        var refund = await _orderSyncService.GetRefundByIdAsync(refundId);
        // Only refunds with an Exact credit note id have a PDF.
        if (refund is null || string.IsNullOrWhiteSpace(refund.CreditNoteId))
            return (null, null, ExactOnlineDefaults.Resources.Messages.CreditNoteNotFound);

        var order = await _orderSyncService.GetByOrderIdAsync(refund.OrderId);
        // Only a sales-entry order is rejected. A missing order sync record does not block the
        // request.
        if (order?.DocumentType == DocumentType.SalesEntry)
            return (null, null, ExactOnlineDefaults.Resources.Messages.DocumentNotCreditNote);

        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(refund.StoreId);
        if (!await IsConnectedAsync(settings, refund.StoreId))
            return (null, null, ExactOnlineDefaults.Resources.Messages.NotConnected);

        var connection = await CreateConnectionAsync(settings, refund.StoreId);
        if (refund.Division > 0)
            connection.Division = refund.Division;

        var fileName = GetPdfFileName(ExactDocumentTexts.Get(await GetDocumentLanguageAsync(refund.OrderId, settings), ExactOnlineDefaults.Resources.Messages.CreditNote), refund.CreditNoteNumber, refund.OrderId);

        // The document id is resolved only once. The note must be processed and carry a document,
        // and the id is then stored, cut to 100 characters.
        if (string.IsNullOrWhiteSpace(refund.DocumentId))
        {
            var response = await _exactHttpClient.GetSalesInvoiceAsync(connection, refund.CreditNoteId);

            if (!response.IsSuccess || response.Data is null)
                return (null, null, response.Error ?? ExactOnlineDefaults.Resources.Messages.RetrievingCreditNoteStatusError);

            // A null status is compared as its default value.
            if (response.Data.Status.GetValueOrDefault() != ExactOnlineDefaults.InvoiceStatusProcessed)
                return (null, null, ExactOnlineDefaults.Resources.Messages.CreditNoteNotBooked);

            if (string.IsNullOrWhiteSpace(response.Data.Document))
                return (null, null, ExactOnlineDefaults.Resources.Messages.CreditNoteNoDocument);

            refund.DocumentId = CommonHelper.EnsureMaximumLength(response.Data.Document, 100);
            await _orderSyncService.UpdateRefundAsync(refund);
        }

        // The cache path is built from the document id and file name. A file already on disk is
        // returned without calling Exact.
        var path = GetPdfPath(refund.DocumentId, fileName);
        if (_fileProvider.FileExists(path))
        {
            var content = await _fileProvider.ReadAllBytesAsync(path);

            return (content, fileName, null);
        }

        var pdf = await DownloadDocumentAsync(connection, refund.DocumentId);
        if (pdf.Content is null)
            return (null, null, pdf.Error ?? ExactOnlineDefaults.Resources.Messages.RetrievingCreditNoteError);

        // Written after download, so later requests use the cached file.
        await _fileProvider.WriteAllBytesAsync(path, pdf.Content);

        return (pdf.Content, fileName, null);
    }

    /// <summary>
    /// Sends the document for a failed order
    /// </summary>
    /// <param name="orderId">Order identifier</param>
    /// <returns>Updated sync record and error message</returns>
    public virtual async Task<(ExactOrderSync Record, string Error)> SendDocumentManuallyAsync(int orderId)
    {
        var record = await _orderSyncService.GetByOrderIdAsync(orderId);
        if (record is null || record.Status != ExactSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
            return (record, ExactOnlineDefaults.Resources.Messages.DocumentNotProcessed);

        if (record.DocumentType != DocumentType.SalesInvoice)
            return (record, ExactOnlineDefaults.Resources.Messages.DocumentNotInvoice);

        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(record.StoreId);
        if (!await IsEnabledAndConfiguredAsync(settings, record.StoreId))
            return (record, ExactOnlineDefaults.Resources.Messages.NotConnected);

        var error = await CheckLicenseAsync();
        if (!string.IsNullOrEmpty(error))
            return (record, error);

        // Waits at most ManualRunWait for the store's semaphore. On timeout, it reports that a run
        // is already in progress.
        var storeLock = GetStoreLock(record.StoreId);
        if (!await storeLock.WaitAsync(ExactOnlineDefaults.ManualRunWait))
            return (record, ExactOnlineDefaults.Resources.Messages.RunAlreadyStarted);

        try
        {
            // Keeps the run-already-started message unless the callback runs and replaces it with
            // the core send's result.
            var outcome = (record, ExactOnlineDefaults.Resources.Messages.RunAlreadyStarted);

            // ReSharper disable once AccessToDisposedClosure
            await RunWithStoreLockAsync(record.StoreId, true, async () => outcome = await SendDocumentManuallyCoreAsync(orderId, settings!));

            return outcome;
        }
        finally
        {
            // Released only on the path where the wait succeeded.
            storeLock.Release();
        }
    }

    /// <summary>
    /// Gets the order number
    /// </summary>
    /// <param name="order">order</param>
    /// <param name="record">ExactOrderSync</param>
    /// <returns>Order number</returns>
    protected static string GetOrderNumber(Order order, ExactOrderSync record)
    {
        // Without an order, falls back to the id prefix plus the record's order id.
        return order?.CustomOrderNumber ?? $"{ExactOnlineDefaults.Resources.Prefixes.OrderIdPrefix} {record?.OrderId}";
    }

    /// <summary>
    /// Gets the time of the next attempt: one minute after a retry time that is still in the future,
    /// otherwise 30 minutes from now
    /// </summary>
    /// <param name="retryAtUtc">Scheduled retry time</param>
    /// <returns>Time of the next attempt</returns>
    protected static DateTime GetPostponeUntilUtc(DateTime? retryAtUtc)
    {
        // A retry time equal to now or in the past falls back to 30 minutes from now.
        return retryAtUtc.HasValue && retryAtUtc.Value > DateTime.UtcNow
            ? retryAtUtc.Value.AddMinutes(1)
            : DateTime.UtcNow.AddMinutes(30);
    }

    /// <summary>
    /// Determines whether the order is shipped
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>True if the order is shipped or delivered</returns>
    protected static bool IsShipped(Order order)
    {
        return order.ShippingStatus == ShippingStatus.Shipped || order.ShippingStatus == ShippingStatus.Delivered;
    }

    #endregion
}
