using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public partial class ExactOnlineService : IExactOnlineService
{
    protected virtual async Task<(bool? Handled, bool Postponed)> SendCreditNoteAsync(ExactRefundSync refund,
        ExactOrderSync record, Order order, ExactOnlineSettings settings, ExactConnection connection,
        IList<ExactRefundSync> orderRefunds)
    {
        //validate the original Exact invoice before selecting or creating the credit note
        ExactResponse<ExactSalesInvoice> invoiceLookup = await _exactHttpClient.GetSalesInvoiceAsync(connection, record.InvoiceId);
        ExactSalesInvoice exactInvoice = invoiceLookup.Data;

        if (!invoiceLookup.IsSuccess || exactInvoice == null)
        {
            //do not create a new credit note when the connection may have interrupted the lookup
            if (invoiceLookup.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, invoiceLookup.Error, invoiceLookup.RetryAtUtc);
                return (null, true);
            }

            //mark the sales invoice as no longer available in Exact
            if (invoiceLookup.IsNotFound)
            {
                record.Status = ExactSyncStatus.Voided;
                record.InvoiceStatus = "Verwijderd in Exact";
                record.PaymentStatus = ExactPaymentStatus.Voided;

                await _orderSyncService.UpdateAsync(record);
                await SkipRefundAsync(refund, order, settings,
                    $"Exact factuur {record.InvoiceNumber ?? record.InvoiceId} bestaat niet meer in Exact. Exact-creditering overgeslagen.");

                return (null, false);
            }

            await FailRefundAsync(refund, order, settings,
                $"Exact factuur {record.InvoiceNumber} kon niet worden geladen: {invoiceLookup.Error}",
                invoiceLookup.FormatDetails(), true);

            return (false, false);
        }

        ApplyInvoice(record, exactInvoice);
        await _orderSyncService.UpdateAsync(record);

        //recheck the invoice status before each attempt because Exact can change it outside nopCommerce
        if (refund.RefundType == ExactRefundType.Void)
        {
            //delete an unprocessed invoice when no other refund was credited yet
            if (exactInvoice.Status != ExactOnlineDefaults.InvoiceStatusProcessed && !orderRefunds.Any(item =>
                    item.Id != refund.Id && HasCredited(item)))
            {
                ExactResponse<JToken> deleteResponse =
                    await _exactHttpClient.DeleteSalesInvoiceAsync(connection, record.InvoiceId);

                if (!deleteResponse.IsSuccess)
                {
                    //retry the same running refund record after connection problems
                    if (deleteResponse.IsConnectionProblem)
                    {
                        await PostponeRefundAsync(refund, settings, deleteResponse.Error, deleteResponse.RetryAtUtc);
                        return (null, true);
                    }

                    await FailRefundAsync(refund, order, settings,
                        $"De Exact-factuur is niet verwijderd omdat deze al actief is bevestigd: {deleteResponse.Error}",
                        deleteResponse.FormatDetails(), true);

                    return (false, false);
                }

                record.Status = ExactSyncStatus.Voided;
                record.InvoiceStatus = "Verwijderd in Exact";
                record.ExactStatusId = 0;
                record.PaymentStatus = ExactPaymentStatus.Voided;
                record.NextAttemptOnUtc = null;
                record.DocumentStatus = ExactDocumentStatus.None;
                await _orderSyncService.UpdateAsync(record);

                refund.CreditNoteStatus = "Verwijderd in Exact";
                refund.Division = connection.Division;

                await CompleteRefundAsync(refund, order, settings,
                    $"{DescribeRefund(refund, order)} omdat de Exact-factuur al foutief is bevestigd",
                    deleteResponse.FormatDetails(), null);

                return (true, false);
            }
        }

        //determine the cumulative credit amount for partial and shipment-level refunds
        decimal? remainingAmount = null;

        //void refunds use the remaining invoice amount when earlier partial refunds were already credited
        if (refund.RefundType == ExactRefundType.Void)
        {
            //add only credits that are definitely present in Exact
            decimal alreadyCredited = orderRefunds
                .Where(item =>
                    item.Id != refund.Id &&
                    item.RefundType != ExactRefundType.Void &&
                    HasCredited(item))
                .Sum(item => item.Amount);

            if (alreadyCredited > 0)
            {
                //round the residual amount to avoid floating point noise in Exact invoice lines
                decimal invoiceTotal = exactInvoice.AmountFC ?? record.InvoiceTotal;

                remainingAmount = Math.Round(invoiceTotal - alreadyCredited, 2, MidpointRounding.AwayFromZero);
                //treat fully credited void refunds as handled before reading the invoice lines
                if (remainingAmount <= 0)
                {
                    await SkipRefundAsync(refund, order, settings,
                        $"Exact factuur {record.InvoiceNumber} is al volledig gecrediteerd. Exact-creditering overgeslagen.");
                    return (null, false);
                }

                //keep the credit memo and its send validation guard aligned with this residual amount
                refund.Amount = remainingAmount.Value;
            }
        }

        //load the original lines before building the credit note
        ExactResponse<List<ExactSalesInvoiceLine>> linesResponse =
            await _exactHttpClient.GetSalesInvoiceLinesAsync(connection, record.InvoiceId);

        if (!linesResponse.IsSuccess)
        {
            //retry the same running refund record after connection problems
            if (linesResponse.IsConnectionProblem)
            {
                await PostponeRefundAsync(refund, settings, linesResponse.Error, linesResponse.RetryAtUtc);
                return (null, true);
            }

            await FailRefundAsync(refund, order, settings,
                $"Regels van Exact factuur {record.InvoiceNumber} kon niet worden geladen: {linesResponse.Error}",
                linesResponse.FormatDetails(), true);

            return (false, false);
        }

        //build the document language
        string language = await _invoiceBuilder.GetDocumentLanguageAsync(order, settings);

        //build the credit note that matches this refund mode
        int creditNoteIndex = orderRefunds
            .Select(item => item.Id)
            .ToList()
            .IndexOf(refund.Id) + 1;
        (ExactSalesInvoice CreditNote, decimal expectedTotal) creditNoteData = _invoiceBuilder.BuildCreditNote(order, settings,
            exactInvoice, linesResponse.Data, refund, Math.Max(1, creditNoteIndex), remainingAmount,
            language);

        ExactSalesInvoice creditNote = creditNoteData.CreditNote;
        decimal expectedTotal = creditNoteData.expectedTotal;

        if (string.IsNullOrWhiteSpace(creditNote.InvoiceTo) || creditNote.SalesInvoiceLines == null || !creditNote.SalesInvoiceLines.Any())
        {
            await FailRefundAsync(refund, order, settings,
                "De creditnota kon niet veilig worden verstuurd omdat relatie of factuurregels ontbreken.",
                linesResponse.FormatDetails(),
                false);

            return (false, false);
        }

        List<string> details = new List<string>();
        string persistedCreditNoteId = null;

        //replace an interrupted creation marker with the existing unique document when it can be found
        if (refund.UncertainSinceUtc.HasValue)
        {
            DocumentLookup previousAttemptLookup = await FindCreatedCreditNoteAsync(refund, order, connection,
                false, creditNote.YourRef, creditNote.Description, null);

            //avoid a duplicate credit note while Exact is unavailable or timing out
            if (previousAttemptLookup.StopRun)
            {
                await PostponeRefundAsync(refund, settings, previousAttemptLookup.Error,
                    previousAttemptLookup.RetryAtUtc);
                return (null, true);
            }

            //retry the same refund when the previous outcome cannot be determined safely
            if (!string.IsNullOrEmpty(previousAttemptLookup.Error))
            {
                await FailRefundAsync(refund, order, settings,
                    $"De vorige Exact-aanmaakpoging kon niet worden gecontroleerd: {previousAttemptLookup.Error}",
                    previousAttemptLookup.Details, true);

                return (false, false);
            }

            persistedCreditNoteId = previousAttemptLookup.MatchId;
        }

        //create the credit note in Exact when no earlier attempt was found
        if (string.IsNullOrWhiteSpace(persistedCreditNoteId))
        {
            //mark the foreseeable uncertain outcome before Exact can generate a document number
            refund.UncertainSinceUtc = DateTime.UtcNow;
            await _orderSyncService.UpdateRefundAsync(refund);

            ExactResponse<ExactSalesInvoice> createResponse = await _exactHttpClient.CreateSalesInvoiceAsync(connection, creditNote);
            details.Add(createResponse.FormatDetails());

            //retry with document type 8021 when Exact rejects the credit note
            if (!createResponse.IsSuccess && createResponse.IsValidationError)
            {
                creditNote.Type = ExactOnlineDefaults.InvoiceTypeCreditNote;
                createResponse = await _exactHttpClient.CreateSalesInvoiceAsync(connection, creditNote);
                details.Add(createResponse.FormatDetails());
            }

            if (!createResponse.IsSuccess || string.IsNullOrWhiteSpace(createResponse.Data?.InvoiceID))
            {
                //keep the marker when Exact may already have stored the credit note
                //only failed responses with a certain outcome remove the marker
                bool uncertainCreate = createResponse.IsUncertain || createResponse.IsSuccess;
                if (!uncertainCreate)
                    refund.UncertainSinceUtc = null;

                //retry the same refund record after connection problems
                if (createResponse.IsConnectionProblem)
                {
                    await PostponeRefundAsync(refund, settings, createResponse.Error,
                        createResponse.RetryAtUtc);
                    return (null, true);
                }

                await FailRefundAsync(refund, order, settings,
                    (!createResponse.IsSuccess
                        ? createResponse.Error ?? "onbekende fout"
                        : "Exact heeft geen CreditNoteID teruggegeven") +
                    (uncertainCreate ? " De creditnota is mogelijk al aangemaakt." : string.Empty),
                    JoinDetails(details.ToArray()), true);

                return (false, false);
            }

            persistedCreditNoteId = createResponse.Data.InvoiceID;
        }

        refund.CreditNoteId = CommonHelper.EnsureMaximumLength(persistedCreditNoteId, 100);
        refund.Division = connection.Division;
        refund.CreditNoteStatus = GetStatusText(ExactOnlineDefaults.InvoiceStatusOpen);
        await _orderSyncService.UpdateRefundAsync(refund);

        //void refunds are finished when their own credit memo is confirmed
        if (refund.RefundType == ExactRefundType.Void)
        {
            record.Status = ExactSyncStatus.Voided;
            await _orderSyncService.UpdateAsync(record);
        }

        (string Warning, bool ConnectionProblem, DateTime? RetryAtUtc, string Detail) result =
            await CompleteCreditNoteAsync(refund, record, settings, connection, expectedTotal, language);

        details.Add(result.Detail);

        if (result.ConnectionProblem)
        {
            await PostponeRefundAsync(refund, settings, result.Warning, result.RetryAtUtc);
            return (null, true);
        }

        await CompleteRefundAsync(refund, order, settings,
            $"{DescribeRefund(refund, order)} naar Exact verstuurd: {refund.CreditNoteNumber ?? "(" + refund.CreditNoteStatus + ")"}, totaal {expectedTotal:0.##}",
            JoinDetails(details.ToArray()),
            result.Warning);

        return (true, false);
    }
}
