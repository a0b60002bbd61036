/*
 * Sends a refund to Exact Online as a credit sales entry against the original invoice's entry. The
 * original entry and its lines are read first. A void refund is skipped when the order is already
 * fully credited, and is otherwise reduced to the uncredited remainder. Creation is guarded by an
 * uncertainty marker that is saved before the create call, so a later attempt searches for an
 * entry left by an interrupted earlier one instead of creating a second one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    public partial class ExactOnlineService : IExactOnlineService
    {
        /// <summary>
        /// Returns (true, false) when sent, (false, false) when failed, (null, false) when skipped
        /// and (null, true) when postponed.
        /// </summary>
        protected virtual async Task<(bool?, bool)> SendCreditEntryAsync(ExactRefundSync refund, ExactOrderSync record,
            Order order, ExactOnlineSettings settings, ExactConnection connection, IList<ExactRefundSync> orderRefunds)
        {
            var originalResponse = await _exactHttpClient.GetSalesEntryAsync(connection, record.InvoiceId);
            var originalEntry = originalResponse.Data;
            if (!originalResponse.IsSuccess || originalEntry == null)
            {
                // A connection problem postpones the refund instead of failing it, so the same
                // refund runs again later.
                if (originalResponse.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, originalResponse.Error, originalResponse.RetryAtUtc);
                    return (null, true);
                }

                // A missing entry voids the whole order record and skips this refund, since there
                // is nothing left to credit against.
                if (originalResponse.IsNotFound)
                {
                    record.Status = ExactSyncStatus.Voided;
                    record.InvoiceStatus = "Removed in Exact Online";
                    record.PaymentStatus = ExactPaymentStatus.Voided;
                    await _orderSyncService.UpdateAsync(record);
                    await SkipRefundAsync(refund, order, settings,
                        "Credit note not sent: invoice " + (record.InvoiceNumber ?? record.InvoiceId) + " is no longer in Exact Online.");

                    return (null, false);
                }

                await FailRefundAsync(refund, order, settings,
                    "Credit note not sent: invoice " + record.InvoiceNumber + ": " + originalResponse.Error,
                    originalResponse.FormatDetails(), true);
                return (false, false);
            }

            // Once another full refund has been credited, a void refund is skipped instead of
            // crediting the invoice a second time.
            if (refund.RefundType == ExactRefundType.Void &&
                orderRefunds.Any(item =>
                    item.Id != refund.Id &&
                    item.RefundType == ExactRefundType.Full &&
                    HasCredited(item)))
            {
                await SkipRefundAsync(refund, order, settings,
                    "Credit note not sent: order has already been credited completely.");
                return (null, false);
            }

            decimal? remainingAmount = null;
            if (refund.RefundType == ExactRefundType.Void)
            {
                // Only the other, non-void refunds that HasCredited accepts are counted.
                var usedAmount = orderRefunds
                    .Where(item =>
                        item.Id != refund.Id &&
                        item.RefundType != ExactRefundType.Void &&
                        HasCredited(item))
                    .Sum(item => item.Amount);
                if (usedAmount > decimal.Zero)
                {
                    var originalAmount = originalEntry.AmountFC ?? record.InvoiceTotal;
                    // Example: an original entry of 120.00 with earlier credits of 30.00 and 45.50
                    // leaves 44.50. Credits of 120.00 or more skip the refund. A missing AmountFC
                    // falls back to the record's invoice total.
                    remainingAmount = Math.Round(originalAmount - usedAmount, 2, MidpointRounding.AwayFromZero);
                    if (remainingAmount <= decimal.Zero)
                    {
                        await SkipRefundAsync(refund, order, settings,
                            "Credit note not sent: invoice " + record.InvoiceNumber + " has already been credited completely.");
                        return (null, false);
                    }
                    // From here on the refund itself carries the remainder, so the built entry and
                    // later saves use it.
                    refund.Amount = remainingAmount.Value;
                }
            }

            var linesResponse = await _exactHttpClient.GetSalesEntryLinesAsync(connection, record.InvoiceId);
            if (!linesResponse.IsSuccess)
            {
                if (linesResponse.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, linesResponse.Error, linesResponse.RetryAtUtc);
                    return (null, true);
                }

                await FailRefundAsync(refund, order, settings,
                    "Could not load lines for original sales invoice " + record.InvoiceNumber + ": " + linesResponse.Error,
                    linesResponse.FormatDetails(), true);
                return (false, false);
            }

            var documentLanguage = await _invoiceBuilder.GetDocumentLanguageAsync(order, settings);
            // The refund's 1-based position among the order's refunds. A refund missing from the
            // list gets IndexOf -1, which becomes 0 and is raised to 1. Example: the third refund
            // passes 3.
            var firstCreditLine = orderRefunds.Select(item => item.Id).ToList().IndexOf(refund.Id) + 1;
            var (creditEntry, expectedTotal) = _invoiceBuilder.BuildCreditEntry(order, settings, originalEntry,
                linesResponse.Data, refund, Math.Max(1, firstCreditLine), remainingAmount, documentLanguage);
            var details = new List<string>();
            string existingEntryId = null;
            ExactSalesEntry created = null;
            // A set UncertainSinceUtc means an earlier create may have reached Exact. The search
            // uses the entry's YourRef and description and the original customer.
            if (refund.UncertainSinceUtc != null)
            {
                var existing = await FindCreatedCreditNoteAsync(refund, order, connection, true, creditEntry.YourRef, creditEntry.Description, originalEntry.Customer);
                if (existing.StopRun)
                {
                    await PostponeRefundAsync(refund, settings, existing.Error, existing.RetryAtUtc);
                    return (null, true);
                }
                // A search error fails the refund instead of creating another entry.
                if (!string.IsNullOrEmpty(existing.Error))
                {
                    await FailRefundAsync(refund, order, settings, "Previous credit note attempt not found, or multiple matches: " + existing.Error, existing.Details, true);
                    return (false, false);
                }
                // An empty MatchId means no earlier entry was found, so the entry is created
                // below.
                existingEntryId = existing.MatchId;
            }

            if (string.IsNullOrWhiteSpace(existingEntryId))
            {
                // The marker is saved before the create call. If the call breaks off after Exact
                // has stored the entry, the next attempt searches for it instead of creating a
                // duplicate.
                refund.UncertainSinceUtc = DateTime.UtcNow;
                await _orderSyncService.UpdateRefundAsync(refund);
                var response = await _exactHttpClient.CreateSalesEntryAsync(connection, creditEntry);
                details.Add(response.FormatDetails());
                // On a validation error the entry is sent once more without a type.
                if (!response.IsSuccess && response.IsValidationError)
                {
                    creditEntry.Type = null;
                    response = await _exactHttpClient.CreateSalesEntryAsync(connection, creditEntry);
                    details.Add(response.FormatDetails());
                }

                if (!response.IsSuccess || string.IsNullOrWhiteSpace(response.Data?.EntryID))
                {
                    // An uncertain response, or a success without an entry id, may still have left
                    // an entry in Exact, so only a certain failure clears the marker.
                    var mayHaveDocument = response.IsUncertain || response.IsSuccess;
                    if (!mayHaveDocument) refund.UncertainSinceUtc = null;

                    if (response.IsConnectionProblem)
                    {
                        await PostponeRefundAsync(refund, settings, response.Error, response.RetryAtUtc);
                        return (null, true);
                    }

                    var error = response.IsSuccess ? "Exact did not return a credit note id" : response.Error ?? "unknown error";
                    await FailRefundAsync(refund, order, settings, error + (mayHaveDocument ? " If the credit note was created, enter the document number and choose Mark sent." : string.Empty), JoinDetails(details.ToArray()), true);
                    return (false, false);
                }

                // When an earlier entry was matched instead, created stays null, and the number
                // and status below fall back.
                existingEntryId = response.Data.EntryID;
                created = response.Data;
            }

            refund.CreditNoteId = CommonHelper.EnsureMaximumLength(existingEntryId, 100, null);
            refund.Division = connection.Division;
            var createdInvoiceNumber = created?.EntryNumber ?? created?.InvoiceNumber;
            // Only a positive EntryNumber, or InvoiceNumber when that is missing, replaces the
            // stored number.
            refund.CreditNoteNumber = createdInvoiceNumber > 0 ? createdInvoiceNumber.ToString() : refund.CreditNoteNumber;
            refund.CreditNoteStatus = GetStatusText(created?.Status) ?? GetStatusText(ExactOnlineDefaults.InvoiceStatusOpen);
            await _orderSyncService.UpdateRefundAsync(refund);

            // A sent void refund marks the whole order record voided.
            if (refund.RefundType == ExactRefundType.Void)
            {
                record.Status = ExactSyncStatus.Voided;
                await _orderSyncService.UpdateAsync(record);
            }

            await CompleteRefundAsync(refund, order, settings,
                $"{DescribeRefund(refund, order)} sent to Exact as credit note {refund.CreditNoteNumber ?? refund.CreditNoteId} for EUR {expectedTotal:F2}.",
                JoinDetails(details.ToArray()), null);
            return (true, false);
        }
    }
}
