/*
 * Marks an order's sync record as uploaded once an Exact document id is known, whether the
 * document was just created or found from an earlier attempt. It resets the retry state, copies
 * the draft and account data and saves, then reads details back from Exact. A sales entry is read
 * and can get the order PDF attached. An invoice without a draft is read in full, and an invoice
 * built from a draft is completed through CompleteInvoiceAsync. Afterwards it logs, adds an order
 * note, requeues refunds, runs cancellation handling for cancelled orders and returns the result
 * with the warnings it collected.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Services.Directory;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Exact Online service implementation
/// </summary>
public partial class ExactOnlineService : IExactOnlineService
{
        private async Task<ExactUploadResult> LinkUploadedAsync(
            ExactOrderSync record,
            Order order,
            ExactOnlineSettings settings,
            ExactConnection connection,
            string documentId,
            ExactInvoiceDraft? draft = null,
            AccountOutcome? account = null,
            string? requestDetails = null,
            bool alreadyExisted = true,
            ExactSalesEntry? createdEntry = null)
        {
            // ToList makes a new list, so warnings added here do not change the draft's list.
            var warnings = draft?.Warnings.ToList() ?? new List<string>();
            var details = new List<string>();
            if (!string.IsNullOrWhiteSpace(requestDetails))
                details.Add(requestDetails);

            // The record is saved as uploaded before any further Exact call, so a failure in the
            // read-back steps below still leaves the document id stored.
            record.Status = ExactSyncStatus.Uploaded;
            record.DocumentType = settings.DocumentType;
            record.InvoiceId = CommonHelper.EnsureMaximumLength(documentId, 100);
            record.Division = connection.Division;
            // Without a draft or an account outcome, the earlier tax type, VAT codes and account
            // are kept.
            record.TaxType = draft?.TaxType.ToString() ?? record.TaxType;
            record.VatCodes = CommonHelper.EnsureMaximumLength(draft?.GetVatCodes() ?? record.VatCodes, 200);
            record.CurrencyCode = string.IsNullOrWhiteSpace(settings.DivisionCurrency)
                ? record.CurrencyCode
                : settings.DivisionCurrency.Trim();
            record.AccountId = account?.AccountId ?? record.AccountId;
            record.AccountCode = account?.AccountCode ?? record.AccountCode;
            record.UploadedOnUtc ??= DateTime.UtcNow;
            // Clearing the attempts, error, next attempt time and uncertain time ends any retry
            // cycle for this order.
            record.Attempts = 0;
            record.LastError = null;
            record.NextAttemptOnUtc = null;
            record.UncertainSinceUtc = null;
            // Until Exact reports its own amount, the total is the draft's expected total, or else
            // the order total rounded to two decimals.
            record.InvoiceTotal = draft?.ExpectedTotal ?? ExactInvoiceBuilder.Round2(order.OrderTotal);
            record.ExactStatusId = ExactOnlineDefaults.InvoiceStatusOpen;
            record.InvoiceStatus = GetStatusText(record.ExactStatusId);
            record.DocumentStatus = ExactDocumentStatus.None;
            await _orderSyncService.UpdateAsync(record);

            string? id = null;

            if (settings.DocumentType == DocumentType.SalesEntry)
            {
                var entry = createdEntry;
                // A created entry that already has an entry number is used as it is. Otherwise the
                // entry is fetched, and a failed read only adds a warning.
                if (entry?.EntryNumber is null)
                {
                    var entryResult = await _exactHttpClient.GetSalesEntryAsync(connection, documentId);
                    if (entryResult.IsSuccess)
                        entry = entryResult.Data;
                    else
                        warnings.Add($"Could not read back the Exact sales entry: {entryResult.Error}");
                }

                if (entry is not null)
                {
                    // The entry number is preferred over the invoice number, and a zero or missing
                    // number leaves the stored number unchanged.
                    var number = entry.EntryNumber ?? entry.InvoiceNumber;
                    if (number is > 0)
                        record.InvoiceNumber = number.Value.ToString();
                    if (entry.AmountFC is not null)
                        record.InvoiceTotal = entry.AmountFC!.Value;
                    if (entry.Status is not null)
                    {
                        record.ExactStatusId = entry.Status.Value;
                        record.InvoiceStatus = GetStatusText(entry.Status) ?? record.InvoiceStatus;
                    }
                    record.AccountId = entry.Customer ?? record.AccountId;
                }

                record.PaymentStatus = ExactPaymentStatus.Open;
                await _orderSyncService.UpdateAsync(record);

                // The PDF is attached only to newly created entries, so relinking an existing
                // entry does not attach it again.
                if (settings.AttachPdfToEntry && !alreadyExisted)
                {
                    var (pdfDocumentId, pdfError) = await AttachOrderPdfAsync(
                        order, settings, connection, documentId,
                        record.AccountId, record.InvoiceNumber,
                        draft?.DocumentDate ?? ExactHttpClient.GetToday());
                    if (!string.IsNullOrEmpty(pdfDocumentId))
                    {
                        record.DocumentId = CommonHelper.EnsureMaximumLength(pdfDocumentId, 100);
                        await _orderSyncService.UpdateAsync(record);
                    }
                    if (!string.IsNullOrEmpty(pdfError))
                        warnings.Add(pdfError);
                }
            }
            else if (draft is null)
            {
                // Without a draft the invoice was found rather than built here, so its full state
                // is read back instead of completing it.
                var invoiceResult = await _exactHttpClient.GetSalesInvoiceAsync(connection, documentId);
                if (invoiceResult.IsSuccess && invoiceResult.Data is not null)
                {
                    ApplyInvoice(record, invoiceResult.Data);
                    // Only a processed invoice gets the open payment status on this path.
                    if (record.ExactStatusId == ExactOnlineDefaults.InvoiceStatusProcessed)
                        record.PaymentStatus = ExactPaymentStatus.Open;
                    await _orderSyncService.UpdateAsync(record);
                    warnings.Add("Read the existing Exact invoice back in full.");
                }
                else
                    warnings.Add($"Could not read back the Exact invoice: {invoiceResult.Error}");
            }
            else
            {
                // A newly created invoice is completed. A non-empty text returned by
                // ApplyCompletionAsync becomes a warning and does not fail the upload.
                var completion = await CompleteInvoiceAsync(record, order, settings, connection);
                details.AddRange(completion.Details);
                warnings.AddRange(completion.Warnings);

                id = await ApplyCompletionAsync(record, order, settings, completion);
                if (!string.IsNullOrEmpty(id))
                    warnings.Add($"Exact refused to complete the invoice too: {id}");
            }

            var documentLabel = settings.DocumentType == DocumentType.SalesEntry ? "sales entry" : "invoice";
            // Without an invoice number the status is shown in its place, for example "(status
            // New)".
            var numberLabel = string.IsNullOrWhiteSpace(record.InvoiceNumber)
                ? $"(status {record.InvoiceStatus})"
                : record.InvoiceNumber;

            var statusMessage = alreadyExisted
                ? $"Order {order.CustomOrderNumber}: found existing Exact {documentLabel} {numberLabel}. Order total may differ from Exact total."
                : $"Order {order.CustomOrderNumber}: created Exact {documentLabel} {numberLabel}, status {record.InvoiceStatus}, "
                  + $"{record.InvoiceTotal:0.00} {record.CurrencyCode}, "
                  + $"tax {record.TaxType}, VAT {record.VatCodes} (division {record.Division})";

            // The log is a warning when the document already existed or any warning was collected.
            // The details join the request details and the draft summary, and blank parts are
            // skipped.
            await _logService.LogAsync(
                settings, order.StoreId, ExactLogType.OrderUpload,
                warnings.Any() || alreadyExisted ? ExactLogLevel.Warning : ExactLogLevel.Success,
                statusMessage + (warnings.Any() ? $". Warnings: {string.Join(" ", warnings)}" : ""),
                JoinDetails(details.Concat(new[] { draft?.FormatSummary() }).ToArray()),
                order.Id);

            var note = $"Exact: {documentLabel} {numberLabel}, status {record.InvoiceStatus}, ID {record.InvoiceId}";
            await AddOrderNoteAsync(order.Id, note);
            // Refunds for the order are requeued, and a cancelled order is handled again, once the
            // document is linked.
            await RequeueSkippedRefundsAsync(order.Id);

            if (order.OrderStatus == OrderStatus.Cancelled)
                await HandleOrderCancelledAsync(order);

            return new ExactUploadResult
            {
                Outcome = alreadyExisted ? ExactUploadResult.UploadOutcome.AlreadyExists : ExactUploadResult.UploadOutcome.Uploaded,
                InvoiceId = record.InvoiceId,
                InvoiceNumber = record.InvoiceNumber,
                InvoiceStatus = record.InvoiceStatus,
                InvoiceTotal = record.InvoiceTotal,
                AccountId = record.AccountId,
                Warnings = warnings.Any() ? string.Join(Environment.NewLine, warnings) : null
            };
        }
}
