/*
 * Finishes an order whose Exact sales invoice already exists, then writes the result back to the
 * sync record. The invoice is re-read, its total is reconciled with the order total, and it is
 * optionally printed. CompleteInvoiceAsync only talks to Exact and fills a CompletionOutcome, and
 * ApplyCompletionAsync then turns that outcome into saved record state, so they run in that order
 * on the same record. Connection problems set StopRun and postpone the record without counting an
 * attempt, while other failures go through the attempt counter. SkipRecordAsync handles problems
 * that concern one order only, so the rest of the batch can continue.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Directory;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Default implementation of <see cref="IExactOnlineService"/>.
/// </summary>
public partial class ExactOnlineService : IExactOnlineService
{
    #region Private methods - order completion

    /// <summary>
    /// Aligns the Exact invoice with the paid order, optionally prints it and refreshes the record.
    /// </summary>
    protected virtual async Task<CompletionOutcome> CompleteInvoiceAsync(ExactOrderSync record,
        Order order, ExactOnlineSettings settings, ExactConnection connection)
    {
        // Every return path fills this outcome, but nothing is saved here; ApplyCompletionAsync
        // persists the record afterwards.
        var outcome = new CompletionOutcome();

        var invoiceResult = await _exactHttpClient.GetSalesInvoiceAsync(connection, record.InvoiceId);
        if (!invoiceResult.IsSuccess || invoiceResult.Data == null)
        {
            outcome.Details.Add(invoiceResult.FormatDetails());
            // Only connection problems stop the whole run; other lookup failures stay limited to
            // this record.
            outcome.StopRun = invoiceResult.IsConnectionProblem;
            outcome.RetryAtUtc = invoiceResult.RetryAtUtc;
            // A removed invoice will never reappear, so keeping it pending just spams the log
            outcome.Retryable = !invoiceResult.IsNotFound;
            outcome.Error = invoiceResult.IsNotFound
                ? $"The Exact invoice {record.InvoiceId.ToString()} no longer exists"
                : $"The Exact invoice could not be retrieved: {invoiceResult.Error ?? "unknown error"}";

            return outcome;
        }

        ApplyInvoice(record, invoiceResult.Data);

        // An invoice already at the processed status ends the step as done, with no rounding line,
        // print or re-read.
        if (record.ExactStatusId == ExactOnlineDefaults.InvoiceStatusProcessed)
        {
            outcome.Done = true;

            return outcome;
        }

        // Example: an order total of 100.00 against an invoice of 98.50 gives a difference of
        // 1.50, which is above 1.00 and ends the step as non-retryable. A missing AmountFC counts
        // as 0, so any order above 1.00 ends up there too.
        var expectedTotal = ExactInvoiceBuilder.Round2(order.OrderTotal);

        //align the invoice total with the order total. rounding is the only difference allowed
        var difference = expectedTotal - (invoiceResult.Data.AmountFC ?? 0m);
        if (Math.Abs(difference) > 1.00m)
        {
            //the invoice no longer matches the real order, aligning it would only create a separate problem
            outcome.Details.Add(invoiceResult.FormatDetails());
            outcome.Retryable = false;
            outcome.Error =
                $"The invoice total differs too much from the order total: {invoiceResult.Data.AmountFC:0.00}, " +
                $"expected {expectedTotal:0.00}, difference {difference:0.00}. " +
                "Automatic alignment was skipped because it could mask a missing, incorrect or manually changed invoice line";

            return outcome;
        }

        // A difference of up to 1.00 in either direction is booked as one line with quantity 1 and
        // the difference as unit price, so a negative difference lowers the invoice.
        if (difference != 0m)
        {
            // Example: 100.00 against 99.97 gives 0.03, which is described as rounding; against
            // 99.90 it gives 0.10, which is above 0.05, so the line is described as an adjustment
            // and a warning is added.
            var isSignificant = Math.Abs(difference) > 0.05m;
            var language = await _invoiceBuilder.GetDocumentLanguageAsync(order, settings);

            var roundingLineResult = await _exactHttpClient.CreateSalesInvoiceLineAsync(connection,
                new ExactSalesInvoiceLine
                {
                    InvoiceID = record.InvoiceId,
                    Item = ExactInvoiceBuilder.GetStandardItem(settings, ExactLineKind.Rounding),
                    Description = ExactDocumentTexts.Get(language,
                        isSignificant ? ExactDocumentTexts.Adjustment : ExactDocumentTexts.Rounding),
                    Quantity = 1,
                    UnitPrice = difference,
                    VATCode = GetRoundingVatCode(settings, record.TaxType, record.VatCodes),
                    GLAccount = ExactInvoiceBuilder.GetLedgerAccount(settings, ExactLineKind.Rounding)
                });

            // Details are recorded before the success check, so they also reach the log when the
            // line fails.
            outcome.Details.Add(roundingLineResult.FormatDetails());
            if (!roundingLineResult.IsSuccess)
            {
                outcome.StopRun = roundingLineResult.IsConnectionProblem;
                outcome.RetryAtUtc = roundingLineResult.RetryAtUtc;
                outcome.Error = $"The rounding line ({difference:0.00}) " +
                    $"could not be added: {roundingLineResult.Error}";

                return outcome;
            }

            if (isSignificant)
                outcome.Warnings.Add(
                    $"A rounding line makes the invoice match the order total, expected {expectedTotal:0.00}, " +
                    $"difference {difference:0.00}. " +
                    "The rounding is significant. Please check this order and review the automation settings");

            // When FinalizeInvoices is off, the record keeps this locally set total, because no
            // re-read follows.
            record.InvoiceTotal = expectedTotal;
        }

        if (!settings.FinalizeInvoices)
        {
            //leave the invoice editable, by choice of the store owner
            outcome.Done = true;

            return outcome;
        }

        // A blank layout id is sent as null and a filled one is trimmed; whether Exact emails the
        // customer follows ExactSendsEmail.
        var printResult = await _exactHttpClient.PrintSalesInvoiceAsync(connection,
            new ExactPrintedSalesInvoice
            {
                InvoiceID = record.InvoiceId,
                DocumentLayout = string.IsNullOrWhiteSpace(settings.InvoiceLayoutId)
                    ? null
                    : settings.InvoiceLayoutId.Trim(),
                SendEmailToCustomer = settings.ExactSendsEmail
            });

        outcome.Details.Add(printResult.FormatDetails());
        if (!printResult.IsSuccess)
        {
            outcome.StopRun = printResult.IsConnectionProblem;
            outcome.RetryAtUtc = printResult.RetryAtUtc;
            outcome.Error = $"Exact could not print the invoice: {printResult.Error}" +
                (printResult.IsUncertain ? " It might have been printed already; please verify in Exact" : string.Empty);

            return outcome;
        }

        // A missing PDF or a failed email does not fail the print; these problems become warnings
        // only.
        if (!string.IsNullOrWhiteSpace(printResult.Data?.DocumentCreationError))
            outcome.Warnings.Add($"Exact created the invoice, but not a PDF: {printResult.Data.DocumentCreationError}");

        if (settings.ExactSendsEmail)
        {
            if (!string.IsNullOrWhiteSpace(printResult.Data?.EmailCreationError))
                outcome.Warnings.Add($"Exact could not send the invoice email: {printResult.Data.EmailCreationError}");
        }

        // The document id is cut to 100 characters, and a missing one leaves any earlier value in
        // place.
        if (!string.IsNullOrWhiteSpace(printResult.Data?.Document))
            record.DocumentId = CommonHelper.EnsureMaximumLength(printResult.Data.Document, 100);

        //refresh once more so the record shows the final booked state
        var refreshedResult = await _exactHttpClient.GetSalesInvoiceAsync(connection, record.InvoiceId);
        // A failed re-read does not undo the print; it only adds a warning.
        if (refreshedResult.IsSuccess && refreshedResult.Data != null)
        {
            ApplyInvoice(record, refreshedResult.Data);

            // The comparison is exact, so even a 0.01 gap left after the rounding line is flagged.
            if (refreshedResult.Data.AmountFC.HasValue && refreshedResult.Data.AmountFC.Value != expectedTotal)
                outcome.Warnings.Add(
                    $"The invoice total is {refreshedResult.Data.AmountFC.Value:0.00}, " +
                    $"expected {expectedTotal:0.00}");
        }
        else
        {
            outcome.Warnings.Add($"The printed invoice could not be re-read: {refreshedResult.Error}");
        }

        // After a successful print the record is marked processed even if the re-read did not
        // report that status, so a later completion stops at the processed check.
        if (record.ExactStatusId != ExactOnlineDefaults.InvoiceStatusProcessed)
        {
            record.ExactStatusId = ExactOnlineDefaults.InvoiceStatusProcessed;
            record.InvoiceStatus = GetStatusText(record.ExactStatusId);
            // An existing processed time is kept; only a missing one gets the current UTC time.
            record.ProcessedOnUtc ??= DateTime.UtcNow;
        }

        outcome.Done = true;

        return outcome;
    }

    /// <summary>
    /// Saves the outcome of the completion step and decides what to do next.
    /// </summary>
    /// <returns>The error message to report for the order, or <c>null</c> when it succeeded.</returns>
    protected virtual async Task<string> ApplyCompletionAsync(ExactOrderSync record, Order order,
        ExactOnlineSettings settings, CompletionOutcome outcome)
    {
        // The checks run Done, then StopRun, then failure, so a done outcome wins even if StopRun
        // is also set.
        if (outcome.Done)
        {
            record.Attempts = 0;
            record.LastError = null;
            record.NextAttemptOnUtc = null;

            if (record.ExactStatusId == ExactOnlineDefaults.InvoiceStatusProcessed)
            {
                // The document step is queued only when invoice email or order notes are enabled.
                // In that case None becomes Pending and any other state is kept, so a document
                // already under way is not restarted. With both options off, the status goes back
                // to None.
                record.DocumentStatus =
                    settings.SendInvoiceEmail || settings.AddInvoiceToOrderNotes
                        ? record.DocumentStatus == ExactDocumentStatus.None
                            ? ExactDocumentStatus.Pending
                            : record.DocumentStatus
                        : ExactDocumentStatus.None;

                // Payment tracking starts at Open only for records that have no payment status
                // yet.
                if (record.PaymentStatus == ExactPaymentStatus.None)
                    record.PaymentStatus = ExactPaymentStatus.Open;
            }

            await _orderSyncService.UpdateAsync(record);

            return null;
        }

        if (outcome.StopRun)
        {
            record.LastError = CommonHelper.EnsureMaximumLength(outcome.Error, 4000);
            // The error is cut to 4000 characters, and the next attempt time comes from
            // GetPostponeUntilUtc using the response's retry time when there is one.
            record.NextAttemptOnUtc = GetPostponeUntilUtc(outcome.RetryAtUtc);

            //the connection failed, there is nothing more to do, no attempt is counted
            await _orderSyncService.UpdateAsync(record);

            return outcome.Error;
        }

        // The Retryable flag goes to RegisterFailedAttempt, and its result chooses how the log
        // message ends.
        var abandoned = RegisterFailedAttempt(record, settings, outcome.Error, outcome.Retryable);
        await _orderSyncService.UpdateAsync(record);

        // Clamped to at least 1, so a zero or negative setting still shows a usable maximum in the
        // log.
        var maxAttempts = Math.Max(1, settings.MaxUploadAttempts);

        await _logService.LogAsync(settings, record.StoreId, ExactLogType.OrderUpload, ExactLogLevel.Warning,
            $"Order {GetOrderNumber(order, record)} was uploaded into Exact Online, but could not be completed. " +
            $"Attempt {record.Attempts}/{maxAttempts}. {outcome.Error}" +
            (abandoned ? " The automatic retries were exhausted. Retry the order manually from the order menu." : $" Retrying on {record.NextAttemptOnUtc:g}."),
            JoinDetails(outcome.Details.ToArray()), record.OrderId);

        return outcome.Error;
    }

    #endregion

    #region Private methods - result

    /// <summary>
    /// Registers a problem that only concerns this order and keeps going with the rest of the batch.
    /// </summary>
    protected virtual async Task<ExactUploadResult> SkipRecordAsync(ExactOrderSync record, Order order,
        ExactOnlineSettings settings, string reason)
    {
        // The record is marked skipped with no next attempt time. The result below is
        // non-retryable, so the batch moves on to the other orders.
        record.Status = ExactSyncStatus.Skipped;
        record.LastError = CommonHelper.EnsureMaximumLength(reason, 4000);
        record.NextAttemptOnUtc = null;
        await _orderSyncService.UpdateAsync(record);

        await _logService.LogAsync(settings, record.StoreId, ExactLogType.OrderUpload, ExactLogLevel.Warning,
            $"Order {GetOrderNumber(order, record)} was skipped: {reason}", null, record.OrderId);

        return new ExactUploadResult
        {
            Outcome = ExactUploadResult.UploadOutcome.Skipped,
            ErrorMessage = reason,
            Retryable = false
        };
    }

    #endregion
}
