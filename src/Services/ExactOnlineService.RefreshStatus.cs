/*
 * Refreshes one order's Exact Online mapping on demand. It loads the mapping and store settings,
 * checks authorisation and division, then reads the sales entry or the sales invoice depending on
 * the mapping's document type. If Exact reports the document as not found, the mapping is marked
 * voided and a warning is logged; otherwise the number, total and status are copied back onto the
 * mapping. For mappings still Uploaded with a positive numeric invoice number, it then reads the
 * receivables, keeps the rows that match this order, and passes the combined paid flag and latest
 * payment date to ApplyPaymentStatusAsync.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping.Tracking;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public partial class ExactOnlineService : IExactOnlineService
{
    /// <summary>
    /// The mapping is returned with every message, even on failure, and is null when the order has
    /// no mapping; a null message means the refresh ran through.
    /// </summary>
    public async Task<(ExactOrderSync, string)> RefreshStatusManuallyAsync(int orderId)
    {
        var mapping    = await _orderSyncService.GetByOrderIdAsync(orderId);
        var invoiceNum = mapping?.InvoiceId;
        // A mapping without an InvoiceId has nothing to look up in Exact, so it stops here like a
        // missing mapping.
        if (mapping == null || string.IsNullOrWhiteSpace(invoiceNum))
            return (mapping, $"No Exact Online mapping found for order {orderId}.");

        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(mapping.StoreId);

        if (!await IsConnectedAsync(settings, mapping.StoreId))
            return (mapping, "Exact Online not authorised.");

        // The comparison runs only when both divisions are positive, so a zero on either side lets
        // the refresh continue; for example, mapping division 2 with setting 3 stops here.
        if (mapping.Division > 0 && settings.Division > 0 && mapping.Division != settings.Division)
            return (mapping, $"Payment status skipped: mapping was uploaded to division {mapping.Division} but current setting is {settings.Division}.");

        var conn = await CreateConnectionAsync(settings, mapping.StoreId);
        // Reads go to the division the document was uploaded to, including when the settings hold
        // no division.
        if (mapping.Division > 0) conn.Division = mapping.Division;

        if (mapping.DocumentType == DocumentType.SalesEntry)
        {
            var entryResponse = await _exactHttpClient.GetSalesEntryAsync(conn, mapping.InvoiceId);
            if (!entryResponse.IsSuccess || entryResponse.Data == null)
            {
                // Only a not-found response voids the mapping; any other failure returns the error
                // and leaves the mapping unchanged.
                if (entryResponse.IsNotFound)
                {
                    mapping.Status   = ExactSyncStatus.Voided;
                    mapping.InvoiceStatus = "Void";
                    mapping.PaymentStatus = ExactPaymentStatus.Voided;
                    await _orderSyncService.UpdateAsync(mapping);
                    await _logService.LogAsync(settings, mapping.StoreId, ExactLogType.PaymentStatus,
                        ExactLogLevel.Warning, $"Exact no longer has SalesEntry '{mapping.InvoiceNumber}' for order {mapping.OrderId}.",
                        entryResponse.FormatDetails(), mapping.OrderId);
                    return (mapping, "Mapping marked voided.");
                }
                return (mapping, entryResponse.Error ?? "Could not read SalesEntry.");
            }

            // EntryNumber is preferred and InvoiceNumber is the fallback; a null or zero result
            // keeps the stored number.
            var entryNum = entryResponse.Data.EntryNumber ?? entryResponse.Data.InvoiceNumber;
            if (entryNum is > 0) mapping.InvoiceNumber = entryNum.Value.ToString();
            if (entryResponse.Data.AmountFC is { } entryTotal) mapping.InvoiceTotal = entryTotal;
            if (entryResponse.Data.Status is { } entryStatus)
            {
                mapping.ExactStatusId     = entryStatus;
                // When no text is found for the status id, the previous InvoiceStatus text is
                // kept.
                mapping.InvoiceStatus     = GetStatusText(entryResponse.Data.Status) ?? mapping.InvoiceStatus;
            }

            await _orderSyncService.UpdateAsync(mapping);
        }
        else
        {
            var invResponse = await _exactHttpClient.GetSalesInvoiceAsync(conn, mapping.InvoiceId);
            if (!invResponse.IsSuccess || invResponse.Data == null)
            {
                if (invResponse.IsNotFound)
                {
                    mapping.Status           = ExactSyncStatus.Voided;
                    mapping.InvoiceStatus    = "Void";
                    mapping.PaymentStatus    = ExactPaymentStatus.Voided;
                    mapping.NextAttemptOnUtc = null;
                    await _orderSyncService.UpdateAsync(mapping);

                    await _logService.LogAsync(settings, mapping.StoreId, ExactLogType.PaymentStatus,
                        ExactLogLevel.Warning,
                        $"Exact no longer has the mapped invoice '{mapping.InvoiceNumber ?? mapping.InvoiceId}' for order {mapping.OrderId}.",
                        invResponse.FormatDetails(), mapping.OrderId);

                    return (mapping, "Mapping marked voided (invoice no longer exists in Exact).");
                }

                return (mapping, invResponse.Error ?? "Could not read invoice status.");
            }

            // The invoice branch hands copying the invoice data onto the mapping to
            // ApplyInvoiceStatusAsync.
            await ApplyInvoiceStatusAsync(mapping, invResponse.Data, settings);
        }

        // A mapping voided above is no longer Uploaded and skips the receivables lookup; "1234"
        // parses to 1234 with the invariant culture, while an empty or non-numeric number skips it
        // too.
        if (int.TryParse(mapping.InvoiceNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out var invoiceNumber)
            && invoiceNumber > 0
            && mapping.Status == ExactSyncStatus.Uploaded)
        {
            var recResponse = await _exactHttpClient.GetReceivablesAsync(conn, invoiceNumber);
            if (recResponse.IsSuccess)
            {
                var allForInvoice = recResponse.Data ?? new List<ExactReceivable>();
                var relevant = new List<ExactReceivable>();
                // Each row is kept only if MatchesReceivableAsync accepts its account and YourRef
                // against this mapping and order.
                foreach (var row in allForInvoice)
                    if (await MatchesReceivableAsync(mapping, row.Account, row.YourRef))
                        relevant.Add(row);

                // The warning fires only when Exact returned rows but none matched, and quotes the
                // first row's references for comparison.
                if (!relevant.Any() && allForInvoice.Any())
                {
                    await _logService.LogAsync(settings, mapping.StoreId, ExactLogType.PaymentStatus,
                        ExactLogLevel.Warning,
                        $"Receivables lookup for invoice #{invoiceNumber}: no match on AccountID '{allForInvoice[0].Account ?? "-"}' or YourRef '{allForInvoice[0].YourRef ?? "-"}'; this Exact account is {mapping.AccountId ?? "-"}.",
                        recResponse.FormatDetails(), mapping.OrderId);
                }

                if (relevant.Any())
                {
                    // The invoice counts as paid only when every matching row is fully paid or has
                    // the matched payment-term status.
                    var allPaid = relevant.All(item => item.IsFullyPaid == true || item.Status == ExactOnlineDefaults.PaymentTermStatusMatched);
                    // Rows without a parseable payment date are dropped, and when none remain, Max
                    // over the nullable dates yields null.
                    var lastPayment = relevant
                        .Select(item => ExactHttpClient.ParseDate(item.LastPaymentDate))
                        .Where(date => date.HasValue)
                        .Max();

                    await ApplyPaymentStatusAsync(mapping, allPaid, lastPayment, settings);
                }
            }
            else
            {
                // A failed receivables read is logged but still ends with a null message, because
                // the invoice status was already refreshed.
                await _logService.LogAsync(settings, mapping.StoreId, ExactLogType.PaymentStatus,
                    ExactLogLevel.Warning, $"Could not read receivables for invoice #{mapping.InvoiceNumber}: {recResponse.Error}",
                    recResponse.FormatDetails(), mapping.OrderId);
            }
        }

        return (mapping, null);
    }
}
