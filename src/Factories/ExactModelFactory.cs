/*
 * Turns an order sync record and its refund records into admin view models. Enum ids become
 * localized texts, amounts become two-decimal invariant strings and UTC times are converted to the
 * user's time zone. PrepareSyncModelAsync loads the record's store settings and the order's log
 * count, adds one refund model per refund (each judged against the order's document type) and
 * joins them into a one-line summary. Flags such as HasPdf, CanSend and CanEdit are derived here
 * from the stored statuses.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Nop.Core.Domain.Orders;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.ExactOnline.Factories;

/// <summary>
/// Prepares the admin models of the order sync records
/// </summary>
public class ExactModelFactory(IDateTimeHelper dateTimeHelper, IExactLogService logService,
    ILocalizationService localizationService, ISettingService settingService)
{
    /// <summary>
    /// Null stays null and a non-null UTC value is converted, so callers that pass a non-nullable
    /// time always get a value back and can take .Value.
    /// </summary>
    protected async Task<DateTime?> ToUserTimeAsync(DateTime? utc) =>
        utc.HasValue ? await dateTimeHelper.ConvertToUserTimeAsync(utc.Value, DateTimeKind.Utc) : null;

    /// <summary>
    /// HasPdf needs a created credit note with an id on a sales invoice, plus either a stored
    /// document id or a credit note status equal to the text of the processed invoice status.
    /// CanSend is true only for pending, failed and abandoned refunds.
    /// </summary>
    protected virtual async Task<ExactRefundModel> PrepareRefundModelAsync(ExactRefundSync refund, DocumentType documentType)
    {
        return new ExactRefundModel
        {
            Id = refund.Id,
            RefundType = await localizationService.GetLocalizedEnumAsync(refund.RefundType),
            StatusId = refund.StatusId,
            Status = await localizationService.GetLocalizedEnumAsync(refund.Status),
            Amount = refund.Amount.ToString("F2", CultureInfo.InvariantCulture),
            CreditNoteNumber = refund.CreditNoteNumber,
            CreditNoteStatus = refund.CreditNoteStatus,
            HasPdf = refund.Status == ExactRefundStatus.Created && !string.IsNullOrEmpty(refund.CreditNoteId) &&
                documentType == DocumentType.SalesInvoice && (!string.IsNullOrEmpty(refund.DocumentId) ||
                refund.CreditNoteStatus == ExactOnlineService.GetStatusText(ExactOnlineDefaults.InvoiceStatusProcessed)),
            CreditNoteUrl = $"/Admin/ExactOnlineOrderSync/DownloadCreditNote?refundId={refund.Id}",
            Attempts = refund.Attempts,
            LastError = refund.LastError,
            NextAttemptOn = await ToUserTimeAsync(refund.NextAttemptOnUtc),
            CreatedOn = (await ToUserTimeAsync(refund.CreatedOnUtc)).Value,
            CompletedOn = await ToUserTimeAsync(refund.CompletedOnUtc),
            CanSend = refund.Status is ExactRefundStatus.Pending or ExactRefundStatus.Failed or ExactRefundStatus.Abandoned
        };
    }

    /// <summary>
    /// Prepares the model of an order sync record, with its refunds
    /// </summary>
    public virtual async Task<ExactOrderSyncModel> PrepareSyncModelAsync(ExactOrderSync record, Order order, string storeName,
        IList<ExactRefundSync> refunds)
    {
        // Settings are loaded for the record's store, not the current one, so IsEnabled reflects
        // the store the order belongs to.
        var settings = await settingService.LoadSettingAsync<ExactOnlineSettings>(record.StoreId);
        // The count feeds both LogCount and CanViewLog, which is true only when at least one entry
        // exists.
        var logCount = await logService.CountByOrderAsync(record.OrderId);

        // CustomOrderNumber falls back to the numeric order id when the order is null. CanEdit is
        // false for a missing or deleted order. The order PDF is offered only for an uploaded
        // sales invoice whose Exact status is the processed one.
        var model = new ExactOrderSyncModel
        {
            Id = record.Id,
            OrderId = record.OrderId,
            CustomOrderNumber = order?.CustomOrderNumber ?? record.OrderId.ToString(),
            StoreName = storeName,
            StatusId = record.StatusId,
            Status = await localizationService.GetLocalizedEnumAsync(record.Status),
            DocumentTypeId = record.DocumentTypeId,
            DocumentType = await localizationService.GetLocalizedEnumAsync(record.DocumentType),
            PaymentStatusId = record.PaymentStatusId,
            PaymentStatus = await localizationService.GetLocalizedEnumAsync(record.PaymentStatus),
            DocumentStatusId = record.DocumentStatusId,
            DocumentStatus = await localizationService.GetLocalizedEnumAsync(record.DocumentStatus),
            InvoiceId = record.InvoiceId,
            InvoiceNumber = record.InvoiceNumber,
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = record.InvoiceTotal.ToString("F2", CultureInfo.InvariantCulture),
            TaxType = record.TaxType,
            VatCodes = record.VatCodes,
            ExactStatusId = record.ExactStatusId,
            Division = record.Division,
            AccountCode = record.AccountCode,
            ProcessedOn = await ToUserTimeAsync(record.ProcessedOnUtc),
            LastSource = await localizationService.GetLocalizedEnumAsync(record.LastSource),
            Attempts = record.Attempts,
            LastError = record.LastError,
            NextAttemptOn = await ToUserTimeAsync(record.NextAttemptOnUtc),
            UploadedOn = await ToUserTimeAsync(record.UploadedOnUtc),
            PaidOn = await ToUserTimeAsync(record.PaidOnUtc),
            MarkedPaidOn = await ToUserTimeAsync(record.MarkedPaidOnUtc),
            DocumentSentOn = await ToUserTimeAsync(record.DocumentSentOnUtc),
            UpdatedOn = (await ToUserTimeAsync(record.UpdatedOnUtc)).Value,
            IsEnabled = settings.Enabled,
            CanEdit = order is { Deleted: false },
            LogCount = logCount,
            CanViewLog = logCount > 0,
            HasPdf = record.Status == ExactSyncStatus.Uploaded && record.DocumentType == DocumentType.SalesInvoice &&
                record.ExactStatusId == ExactOnlineDefaults.InvoiceStatusProcessed
        };

        // A null refund list is treated as empty.
        foreach (var refund in refunds ?? [])
            model.Refunds.Add(await PrepareRefundModelAsync(refund, record.DocumentType));

        // Each refund becomes its amount, localized status and, when present, credit note number:
        // a Created refund of 12.50 with number CN7 gives "12.50 (Created CN7)", one without a
        // number gives "12.50 (Created)", and no refunds give an empty string.
        model.RefundsSummary = string.Join(", ", model.Refunds.Select(refund =>
            $"{refund.Amount} ({refund.Status}{(string.IsNullOrEmpty(refund.CreditNoteNumber) ? string.Empty : " " + refund.CreditNoteNumber)})"));

        return model;
    }
}
