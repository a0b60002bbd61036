/*
 * Polls Exact for sales invoices and payment terms changed since the stored cursors and applies
 * them to local order and refund records. Each of the two phases reads its cursor through
 * GetSyncTimestampAsync under a key that includes the division, reads at most MaxSyncPages pages,
 * and stores the highest timestamp seen after each page, so a later run resumes from there. A
 * connection problem ends the whole check and its error is returned; other API failures are logged
 * and end only that phase. Settings for each record's store are loaded once per run and reused.
 */
using System.Globalization;
using FluentMigrator.Infrastructure;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.ExportImport;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public partial class ExactOnlineService : IExactOnlineService
{
    protected virtual async Task<string?> CheckDocumentStatusAsync(ExactOnlineSettings settings, ExactConnection connection, ExactRunResult runResult)
    {
        var division = connection.Division;
        var settingsByStore = new Dictionary<int, ExactOnlineSettings>();

        var invoicesKey = $"{ExactOnlineDefaults.SyncTimestampSettingPrefix}.Invoices{division}";
        var invoicesStart = await GetSyncTimestampAsync(invoicesKey, connection, "SalesInvoiceSalesInvoices");
        // A null cursor means the lookup has neither succeeded nor given up yet; the page loop
        // below is skipped for this run.
        if (invoicesStart == null)
            await _logService.LogAsync(settings, connection.StoreId, ExactLogType.PaymentStatus, ExactLogLevel.Warning,
                "No prior SalesInvoices sync marker found. Defaulting to shallow window. Complete a manual sync to raise it.");
        var timestamp = invoicesStart ?? 0;
        var page = 0;

        while (invoicesStart != null && page < ExactOnlineDefaults.MaxSyncPages)
        {
            // Each request starts from the cursor; NextUrl is only used to decide whether another
            // page follows.
            var response = await _exactHttpClient.GetSalesInvoiceChangesAsync(connection, timestamp);
            if (!response.IsSuccess)
            {
                if (response.IsConnectionProblem)
                    return response.Error;

                await _logService.LogAsync(settings, connection.StoreId, ExactLogType.PaymentStatus, ExactLogLevel.Error, "Failed to receive SalesInvoices" + response.Error, response.FormatDetails());
                break;
            }

            var rows = response.Data ?? new();

            if (!rows.Any())
                break;

            // Keeps one row per invoice id, ignoring case: the one with the highest Timestamp.
            // Example: rows for the same invoice at 100 and 120 leave the row at 120.
            var latest = rows
                .Where(row => !string.IsNullOrWhiteSpace(row.InvoiceID))
                .GroupBy(row => row.InvoiceID!, StringComparer.InvariantCultureIgnoreCase)
                .ToDictionary(group => group.Key, group => group.OrderByDescending(row => row.Timestamp).First(), StringComparer.InvariantCultureIgnoreCase);

            var ids = latest.Keys.ToArray();

            var ordersByInvoiceId = await _orderSyncService.GetByInvoiceIdsAsync(ids);
            foreach (var record in ordersByInvoiceId)
            {
                // Only non-voided sales invoice records take their status from this feed.
                if (record.DocumentType != DocumentType.SalesInvoice || record.Status == ExactSyncStatus.Voided)
                    continue;

                if (!latest.TryGetValue(record.InvoiceId, out var row))
                    continue;

                var settingsInner = await GetSettingsForStoreAsync(record.StoreId);

                await ApplyInvoiceStatusAsync(record, new ExactSalesInvoice()
                {
                    Status = row.Status,
                    InvoiceNumber = row.InvoiceNumber,
                    AmountFC = row.AmountFC,
                    Document = row.Document
                }, settingsInner);
            }

            // The same ids are matched against refund credit note ids, so credit notes in this
            // feed update refund records.
            var refundsByInvoiceId = await _orderSyncService.GetRefundsByCreditNoteIdsAsync(ids);
            foreach (var record in refundsByInvoiceId)
            {
                if (!latest.TryGetValue(record.CreditNoteId, out var row))
                    continue;

                // Each field keeps its stored value when the row has none usable: no status text,
                // a null or non-positive number, or a blank document.
                var creditNoteStatus = GetStatusText(row.Status) ?? record.CreditNoteStatus;
                var creditNoteNumber = row.InvoiceNumber is > 0 ? row.InvoiceNumber.ToString() : record.CreditNoteNumber;
                var documentId = string.IsNullOrWhiteSpace(row.Document) ? record.DocumentId : row.Document;
                // Unchanged refunds are not written.
                if (creditNoteStatus == record.CreditNoteStatus && creditNoteNumber == record.CreditNoteNumber && documentId == record.DocumentId)
                    continue;

                record.CreditNoteStatus = creditNoteStatus;
                record.CreditNoteNumber = CommonHelper.EnsureMaximumLength(creditNoteNumber, 100);
                record.DocumentId = CommonHelper.EnsureMaximumLength(documentId, 100);

                await _orderSyncService.UpdateRefundAsync(record);
            }

            // Math.Max keeps the cursor from moving backwards when a page holds only older rows.
            timestamp = Math.Max(timestamp, rows.Max(row => row.Timestamp));
            await _stateService.SetValueAsync(invoicesKey, timestamp.ToString(CultureInfo.InvariantCulture), 0);

            if (string.IsNullOrEmpty(response.NextUrl))
                break;

            page++;
        }

        var termsKey = $"{ExactOnlineDefaults.SyncTimestampSettingPrefix}.PaymentTerms{division}";
        var termsStart = await GetSyncTimestampAsync(termsKey, connection, "CashflowPaymentTerms");
        if (termsStart == null)
            await _logService.LogAsync(settings, connection.StoreId, ExactLogType.PaymentStatus, ExactLogLevel.Warning,
                "No prior PaymentTerms sync marker found. Defaulting to shallow window. Complete a manual sync to raise it.");
        timestamp = termsStart ?? 0;
        page = 0;

        while (termsStart != null && page < ExactOnlineDefaults.MaxSyncPages)
        {
            var response = await _exactHttpClient.GetPaymentTermChangesAsync(connection, timestamp);
            if (!response.IsSuccess)
            {
                if (response.IsConnectionProblem)
                    return response.Error;

                await _logService.LogAsync(settings, connection.StoreId, ExactLogType.PaymentStatus, ExactLogLevel.Error, "Failed to receive PaymentTerms" + response.Error, response.FormatDetails());
                break;
            }

            // Only receivable lines or lines without a type count; rows are grouped by ID, or
            // without one by entry id and invoice number, and the newest row of each group is
            // kept.
            var rows = (response.Data ?? new()).Where(row => row.LineType is null or ExactOnlineDefaults.ReceivableLineType)
                .GroupBy(row => row.ID ?? $"{row.TransactionEntryID}:{row.InvoiceNumber}", StringComparer.InvariantCultureIgnoreCase)
                .Select(group => group.OrderByDescending(row => row.Timestamp).First())
                .ToList();

            if (rows.Any())
            {
                // Finds records whose invoice id equals a row's transaction entry id.
                var byEntryId = (await _orderSyncService.GetByInvoiceIdsAsync(rows.Select(row => row.TransactionEntryID).Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.InvariantCultureIgnoreCase).ToArray()))
                    .ToLookup(record => record.InvoiceId, StringComparer.InvariantCultureIgnoreCase);

                // Fallback lookup within the division by InvoiceNumber, or EntryNumber when that
                // is null, keeping only positive numbers.
                var byNumber = (await _orderSyncService.GetByInvoiceNumbersAsync(division, rows.Select(row => row.InvoiceNumber ?? row.EntryNumber).Where(number => number is > 0).Select(number => number!.Value.ToString()).Distinct().ToArray()))
                    .ToLookup(record => record.InvoiceNumber, StringComparer.InvariantCultureIgnoreCase);

                foreach (var row in rows)
                {
                    // A match by entry id wins; the number lookup is used only without one.
                    var record = string.IsNullOrWhiteSpace(row.TransactionEntryID) ? null : byEntryId[row.TransactionEntryID!].FirstOrDefault();
                    if (record == null)
                    {
                        var number = (row.InvoiceNumber ?? row.EntryNumber)?.ToString();
                        var candidates = string.IsNullOrWhiteSpace(number) ? new List<ExactOrderSync>() : byNumber[number!].ToList();
                        foreach (var candidate in candidates)
                        {
                            // A number match is accepted only when MatchesReceivableAsync confirms
                            // the account and reference; the first confirmed candidate is used.
                            if (!await MatchesReceivableAsync(candidate, row.Account, row.YourRef))
                                continue;

                            record = candidate;

                            break;
                        }

                        // When candidates exist but none is confirmed, a warning is logged against
                        // the first candidate's order and the row is skipped.
                        if (record == null && candidates.Any())
                        {
                            await _logService.LogAsync(settings, connection.StoreId, ExactLogType.PaymentStatus, ExactLogLevel.Warning,
                                $"Payment term for invoice '{number}' in division {division} did not match the expected receivable on order #{candidates[0].OrderId} (account '{row.Account ?? "empty"}' vs '{row.YourRef ?? "empty"}' vs '{candidates[0].AccountId ?? "empty"}'). The order was not marked paid.",
                                null, candidates[0].OrderId);
                        }
                    }

                    // Only records in Uploaded status take payment updates; rows with no matched
                    // record are skipped too.
                    if (record is not { Status: ExactSyncStatus.Uploaded })
                        continue;

                    // Paid when Exact reports the term fully paid or its status equals the matched
                    // status.
                    var isPaid = row.IsFullyPaid == true || row.Status == ExactOnlineDefaults.PaymentTermStatusMatched;
                    // Last payment date, else end date; with neither, ApplyPaymentStatusAsync uses
                    // the current time.
                    var paidOn = ExactHttpClient.ParseDate(row.LastPaymentDate) ?? ExactHttpClient.ParseDate(row.EndDate);

                    var settingsInner = await GetSettingsForStoreAsync(record.StoreId);
                    // Counted only when the order was actually marked paid.
                    if (await ApplyPaymentStatusAsync(record, isPaid, paidOn, settingsInner))
                        runResult.OrdersMarkedPaid++;
                }
            }

            // Uses the unfiltered page, so a page whose rows were all filtered out still advances
            // the cursor and only an empty page stops the loop.
            if (!(response.Data ?? new()).Any())
                break;

            timestamp = Math.Max(timestamp, (response.Data ?? new()).Max(row => row.Timestamp));
            await _stateService.SetValueAsync(termsKey, timestamp.ToString(CultureInfo.InvariantCulture), 0);

            if (string.IsNullOrEmpty(response.NextUrl))
                break;

            page++;
        }

        // Null tells the caller no connection problem occurred.
        return null;

        // Shares settingsByStore with the method, so each store's settings are loaded at most once
        // per run.
        async Task<ExactOnlineSettings> GetSettingsForStoreAsync(int storeId)
        {
            if (!settingsByStore.TryGetValue(storeId, out var storeSettings))
            {
                storeSettings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeId);
                settingsByStore[storeId] = storeSettings;
            }

            return storeSettings;
        }
    }
}
