/*
 * Finishes a credit note that already exists in Exact Online for a refund.
 * CompleteKnownCreditNoteAsync is the entry point. For sales-invoice records it calls
 * CompleteCreditNoteAsync with the negated, rounded refund amount. That method rereads the note,
 * stops early if it is already processed, books a small total difference as an adjustment line
 * and, when finalizing is on, prints the note. For sales-entry records it only refreshes the
 * number and status from the entry. Both paths then mark a voided order and pass the collected
 * details and warning to CompleteRefundAsync.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Http.Extensions;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Payments;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;
public partial class ExactOnlineService : IExactOnlineService
{
    #region Nota is credit note
    /// <summary>
    /// A null Warning means success. ConnectionProblem and RetryAtUtc let the caller postpone
    /// instead of fail, and Details joins the diagnostics of the calls made. Example: expected
    /// -50.00 and note total -49.40 give a difference of -0.60, so one adjustment line of -0.60 is
    /// added. A note total of -48.50 gives -1.50, which exceeds the one-unit limit and returns a
    /// warning.
    /// </summary>
    protected virtual async Task<(string Warning, bool ConnectionProblem, DateTime? RetryAtUtc, string Details)> CompleteCreditNoteAsync(
        ExactRefundSync refund, ExactOrderSync record, ExactOnlineSettings settings, ExactConnection connection, decimal expectedTotal, string language)
    {
        // Collects FormatDetails of each write call, so the returned Details covers both the
        // adjustment line and the print.
        List<string> details = [];

        //toestand van de aanwezige nota ophalen om verder te gaan buiten waar het bleef
        ExactResponse<ExactSalesInvoice> existing = await _exactHttpClient.GetSalesInvoiceAsync(connection, refund.CreditNoteId);
        // A failed read passes on the response's connection flag and retry time, so a network
        // outage leads to postponement rather than failure.
        if (!existing.IsSuccess || existing.Data == null)
            return ($"Could not read the credit note in Exact: {existing.Error}", existing.IsConnectionProblem, existing.RetryAtUtc, existing.FormatDetails());

        // Copies the number and status onto the refund before any exit, so the processed early
        // return below also leaves the refund up to date.
        SetCreditNoteNumberAndStatus(existing.Data, refund);

        //al definitief verstuurd — verdere stappen overslaan, geen dubbelemail prikkelen
        if (existing.Data.Status == ExactOnlineDefaults.InvoiceStatusProcessed)
        {
            // No warning and no details is treated by the caller as a successful completion.
            return (null, false, null, null);
        }

        //verschil tussen totaal credit nota en restitutie: een afwijking in omrekening/plugin-berekening
        decimal difference = expectedTotal - (existing.Data.AmountFC ?? 0);

        //meer dan een euro wijst op een echte omrekeningsafwijking —
        //handmatig controleren en verwijderen in Exact, we verzinnen geen bedragen die niet kloppen
        if (Math.Abs(difference) > 1.00m)
        {
            // ConnectionProblem is false here, so the caller does not postpone; it completes the
            // refund with this warning. A null AmountFC counts as 0, so a note with no total lands
            // here whenever the expected total exceeds 1.00 in absolute terms.
            return ($"The credit note is {existing.Data.AmountFC:F2} but should be {expectedTotal:F2} — the amounts differ too much to book automatically. " +
                $"Remove the credit note in Exact and rebuild it to resend it.",
                false, null, existing.FormatDetails());
        }

        // Only a non-zero difference within ±1.00 reaches this point. An exact match adds no line.
        if (difference != 0)
        {
            // Quantity is 1, so UnitPrice carries the signed difference. Item, ledger and VAT code
            // come from the rounding settings and the order's tax type.
            ExactResponse<ExactSalesInvoiceLine> rounding = await _exactHttpClient.CreateSalesInvoiceLineAsync(connection, new ExactSalesInvoiceLine
            {
                InvoiceID = refund.CreditNoteId,
                Item = ExactInvoiceBuilder.GetStandardItem(settings, ExactLineKind.Rounding),
                Description = ExactDocumentTexts.Get(language, ExactDocumentTexts.Adjustment),
                Quantity = 1,
                UnitPrice = difference,
                VATCode = GetRoundingVatCode(settings, record.TaxType, record.VatCodes),
                GLAccount = ExactInvoiceBuilder.GetLedgerAccount(settings, ExactLineKind.Rounding)
            });
            // Details are recorded before the success check, so a failed adjustment still reports
            // its response.
            details.Add(rounding.FormatDetails());
            // Returns before printing, because printing in Exact makes the note final and its
            // total could no longer be corrected.
            if (!rounding.IsSuccess)
                return ($"Could not add the refund adjustment of {difference:F2} to the credit note in Exact: {rounding.Error}", rounding.IsConnectionProblem, rounding.RetryAtUtc, JoinDetails([.. details]));
        }

        // With finalizing off, the note is left unprinted in Exact and the call still counts as
        // success.
        if (!settings.FinalizeInvoices)
            return (null, false, null, JoinDetails([.. details]));

        //printen = definitief en mailen in Exact zelf: daarna zien we het niet meer
        //dat kan dus alleen als het verschil al verwerkt is en het totaal dan klopt
        ExactResponse<ExactPrintedSalesInvoice> printed = await _exactHttpClient.PrintSalesInvoiceAsync(connection, new ExactPrintedSalesInvoice
        {
            InvoiceID = refund.CreditNoteId,
            DocumentLayout = string.IsNullOrWhiteSpace(settings.InvoiceLayoutId) ? null : settings.InvoiceLayoutId.Trim(),
            SendEmailToCustomer = settings.ExactSendsEmail
        });
        // Added before the success check, so a failed print still reports its response.
        details.Add(printed.FormatDetails());
        // The note stays unprinted. A later run starts again from the reread above and recomputes
        // the difference from the note's current total.
        if (!printed.IsSuccess)
            return ("The credit note stays on saved because print and email of the credit note failed: " + printed.Error, printed.IsConnectionProblem, printed.RetryAtUtc, JoinDetails([.. details]));

        // Keeps the Exact document id, cut to 100 characters, so GetCreditNotePdfAsync can skip
        // its own status read.
        if (!string.IsNullOrWhiteSpace(printed.Data?.Document))
            refund.DocumentId = CommonHelper.EnsureMaximumLength(printed.Data.Document, 100);

        //na het printen opnieuw ophalen voor het definitieve nummer en de status
        ExactResponse<ExactSalesInvoice> definitive = await _exactHttpClient.GetSalesInvoiceAsync(connection, refund.CreditNoteId);
        // If the reread fails, the status is set to processed anyway, because the print call has
        // already succeeded.
        if (definitive.IsSuccess && definitive.Data != null)
            SetCreditNoteNumberAndStatus(definitive.Data, refund);
        else
            refund.CreditNoteStatus = GetStatusText(ExactOnlineDefaults.InvoiceStatusProcessed);

        return (null, false, null, JoinDetails([.. details]));
    }
    /// <summary>
    /// Returns (true, false) once the refund is completed, or (null, true) when it was postponed
    /// for a connection problem.
    /// </summary>
    protected virtual async Task<(bool? Completed, bool Postponed)> CompleteKnownCreditNoteAsync(ExactRefundSync refund,
        ExactOrderSync record, Order order, ExactOnlineSettings settings, ExactConnection connection)
    {
        string warning = null;
        string details = null;
        // Only sales-invoice records have a credit note that can take adjustment lines and be
        // printed.
        if (record.DocumentType == DocumentType.SalesInvoice)
        {
            // The language is needed for the adjustment line's description.
            string language = await _invoiceBuilder.GetDocumentLanguageAsync(order, settings);
            (warning, bool connectionProblem, DateTime? retryAtUtc, details) = await CompleteCreditNoteAsync(
                refund, record, settings, connection, -ExactInvoiceBuilder.Round2(refund.Amount), language);

            // Only connection problems postpone. Any other warning falls through and is stored
            // with the completed refund.
            if (connectionProblem)
            {
                await PostponeRefundAsync(refund, settings, warning, retryAtUtc);
                return (null, Postponed: true);
            }
        }
        else
        {
            // Sales-entry path: the entry is only read for its number and status. A failed read is
            // ignored and completion goes ahead with the stored values.
            ExactResponse<ExactSalesEntry> entry = await _exactHttpClient.GetSalesEntryAsync(connection, refund.CreditNoteId);
            if (entry.IsSuccess && entry.Data != null)
            {
                //soms is entrynummer leeg maar factuurnummer ingevuld — we pakken wat er is
                int? number = entry.Data.EntryNumber ?? entry.Data.InvoiceNumber;
                // A null or non-positive number leaves the stored number unchanged.
                if (number > 0)
                    refund.CreditNoteNumber = number.Value.ToString();
                // An unknown status, where GetStatusText gives null, keeps the previous status
                // text.
                refund.CreditNoteStatus = GetStatusText(entry.Data.Status) ?? refund.CreditNoteStatus;
            }
        }
        // A void refund marks the order sync record as voided. The check avoids a second update
        // when the record is already voided.
        if (refund.RefundType == ExactRefundType.Void && record.Status != ExactSyncStatus.Voided)
        {
            record.Status = ExactSyncStatus.Voided;
            await _orderSyncService.UpdateAsync(record);
        }

        // The Exact credit note id is used in the message when no number is known.
        await CompleteRefundAsync(refund, order, settings,
            DescribeRefund(refund, order) + $" was created (number {refund.CreditNoteNumber ?? refund.CreditNoteId}).",
            details, warning);
        return (true, Postponed: false);
    }
    #endregion
}
