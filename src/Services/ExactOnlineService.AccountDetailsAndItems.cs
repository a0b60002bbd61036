/*
 * Finishes the Exact side of an order sync by creating a contact person and delivery address for
 * the order's account and mapping invoice lines to Exact items. It also finds a document that was
 * already created, so a retried sync does not create it a second time. Item ids are cached through
 * the static cache manager, keyed by client id hash, division and item code. Failures to create a
 * contact, address or item add warnings to the draft and are logged, but never stop the sync.
 * Document recovery filters out GUIDs held by other orders or by refund credit notes before it
 * returns a match.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    /// <summary>
    /// Synchronizes store orders with Exact Online.
    /// </summary>
    public partial class ExactOnlineService : IExactOnlineService
    {
        /// <summary>
        /// Static, so any semaphore stored here is shared by every service instance in the process,
        /// keyed by an int.
        /// </summary>
        private static readonly ConcurrentDictionary<int, SemaphoreSlim> _orderLocks = new();

        /// <summary>
        /// Creates the contact person for a newly created account and the delivery address for a sales invoice;
        /// returns (contactId, addressId), each null when it was not created.
        /// </summary>
        protected virtual async Task<(string contactId, string addressId)> CreateAccountDetailsAsync(Order order, ExactOnlineSettings settings, ExactConnection connection, ExactInvoiceDraft draft, AccountOutcome account)
        {
            // Both ids stay null when a step is skipped or fails, which is how the caller tells a
            // created record from one that was not created.
            string contactId = null;
            string addressId = null;

            // A contact person is only created when the account was newly created in this sync; an
            // existing account gets no contact from here.
            if (account.Created && draft.ContactPerson != null)
            {
                // The draft is linked to the account before the call, so the contact is created
                // under that account.
                draft.ContactPerson.Account = account.AccountId;
                var contact = await _exactHttpClient.CreateContactAsync(connection, draft.ContactPerson);
                if (contact.IsSuccess && !string.IsNullOrWhiteSpace(contact.Data?.ID))
                {
                    contactId = contact.Data.ID;
                }
                else
                {
                    // A failed contact does not abort the sync: the warning goes on the draft, the
                    // failure is logged with response details, and contactId stays null.
                    draft.Warnings.Add("Contact person was not created: " + contact.Error);
                    await _logService.LogAsync(settings, order.StoreId, ExactLogType.Contact, ExactLogLevel.Warning,
                        "Contact for order " + order.CustomOrderNumber + " was not created: " + contact.Error, contact.FormatDetails(), order.Id);
                }
            }

            // Unlike the contact, the delivery address does not depend on account.Created, so
            // existing accounts get one too, but only for the sales invoice document type.
            if (draft.DeliveryAddress != null && settings.DocumentType == DocumentType.SalesInvoice)
            {
                draft.DeliveryAddress.Account = account.AccountId;
                var address = await _exactHttpClient.CreateAddressAsync(connection, draft.DeliveryAddress);
                if (address.IsSuccess && !string.IsNullOrWhiteSpace(address.Data?.ID))
                {
                    addressId = address.Data.ID;
                }
                else
                {
                    // Same handling as the contact: a warning and a log entry, and addressId stays
                    // null.
                    draft.Warnings.Add("Delivery address was not created: " + address.Error);
                    await _logService.LogAsync(settings, order.StoreId, ExactLogType.Contact, ExactLogLevel.Warning,
                        "Delivery address for order " + order.CustomOrderNumber + " was not created: " + address.Error, address.FormatDetails(), order.Id);
                }
            }

            return (contactId, addressId);
        }

        /// <summary>
        /// Resolves every invoice line with an item code to an Exact Item. Found or created item ids are cached;
        /// a miss without item creation leaves the fallback in place and adds a warning.
        /// </summary>
        protected virtual async Task ResolveItemsAsync(ExactInvoiceDraft draft, ExactOnlineSettings settings, ExactConnection connection, Order order)
        {
            // Item resolution is a sales-invoice concern: sales entries carry GL accounts directly, so no
            // Exact Item is needed there.
            if (settings.ItemSyncMode == ItemSyncMode.GenericItem || settings.DocumentType != DocumentType.SalesInvoice)
            {
                // Returns before any cache or API access, so lines keep whatever ItemId they
                // already had.
                return;
            }

            // The cache key holds a hash of the client id plus the division, so an item id is
            // never reused across Exact apps or divisions. Lower-casing the code matches the
            // case-insensitive grouping; for example, lines "ab-1" and "AB-1" form one group and
            // share one cache entry.
            var clientHash = ExactHttpClient.GetHash(connection.ClientId);
            foreach (var group in draft.Lines.Where(line => !string.IsNullOrWhiteSpace(line.ItemCode)).GroupBy(line => line.ItemCode, StringComparer.InvariantCultureIgnoreCase))
            {
                // The first line of the group supplies the description and GL account if the item
                // has to be created.
                var candidate = group.First();
                var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ExactCacheKeys.ItemIdCacheKey, clientHash, connection.Division, group.Key.ToLowerInvariant());
                var itemId = await _staticCacheManager.GetAsync<string>(cacheKey);

                // Exact is only queried on a cache miss; a cached id goes straight to the lines.
                if (string.IsNullOrEmpty(itemId))
                {
                    var item = await _exactHttpClient.FindItemsByCodeAsync(connection, group.Key);
                    if (!item.IsSuccess)
                    {
                        // Nothing is cached on a failed lookup, so the next order tries again; the
                        // lines in this group keep no item id.
                        draft.Warnings.Add("Item lookup failed for '" + group.Key + "'. Fallback was used: " + item.Error);
                        continue;
                    }

                    // The search result is not trusted to be exact: only a row whose trimmed code
                    // equals the group key, ignoring case, is accepted.
                    var found = item.Data?.FirstOrDefault(found => string.Equals(found.Code?.Trim(), group.Key, StringComparison.InvariantCultureIgnoreCase));
                    // An item counts as ended only when EndDate parses and lies in the past; a
                    // missing or unreadable end date counts as active.
                    var ended = found != null && ExactHttpClient.ParseDate(found.EndDate) is { } end && end < DateTime.UtcNow;
                    // A null IsSalesItem is accepted; only an explicit false rejects the item.
                    if (found != null && found.IsSalesItem != false && !ended)
                    {
                        itemId = found.ID;
                    }
                    else if (found != null)
                    {
                        // An item that exists but is inactive is never created again, even in
                        // MatchAndCreate mode.
                        draft.Warnings.Add("Item '" + group.Key + "' is not an active sales item in Exact. Fallback was used.");
                        continue;
                    }
                    else if (settings.ItemSyncMode == ItemSyncMode.MatchAndCreate)
                    {
                        // Only MatchAndCreate mode creates missing items; the sales VAT code is
                        // the high VAT code when one is configured, otherwise left to Exact.
                        var created = await _exactHttpClient.CreateItemAsync(connection, new ExactItem
                        {
                            Code = group.Key,
                            Description = candidate.ItemDescription ?? group.Key,
                            IsSalesItem = true,
                            GLRevenue = candidate.GLAccount,
                            SalesVatCode = string.IsNullOrWhiteSpace(settings.VatCodeHigh) ? null : settings.VatCodeHigh.Trim(),
                            Notes = "Created by Exact Online plugin for nopCommerce"
                        });
                        // Success without an ID is treated as a failure, so a blank id never
                        // reaches the cache.
                        if (!created.IsSuccess || string.IsNullOrWhiteSpace(created.Data?.ID))
                        {
                            draft.Warnings.Add("Item '" + group.Key + "' was not found and could not be created. Fallback was used: " + created.Error);
                            await _logService.LogAsync(settings, order.StoreId, ExactLogType.Item, ExactLogLevel.Warning,
                                "Item '" + group.Key + "' for order " + order.CustomOrderNumber + " could not be created: " + created.Error, created.FormatDetails(), order.Id, group.Key);
                            continue;
                        }
                        itemId = created.Data.ID;
                        await _logService.LogAsync(settings, order.StoreId, ExactLogType.Item, ExactLogLevel.Success,
                            "Item '" + group.Key + "' was created for order " + order.CustomOrderNumber, created.FormatDetails(), order.Id, group.Key);
                    }
                    else
                    {
                        draft.Warnings.Add("Item '" + group.Key + "' was not found in Exact. Fallback was used.");
                        continue;
                    }

                    // Every branch that fails ends in continue and skips this line, so only
                    // resolved ids are cached.
                    await _staticCacheManager.SetAsync(cacheKey, itemId);
                }

                // All lines in the group, whatever the case of their code, get the same id.
                foreach (var line in group)
                {
                    line.ItemId = itemId;
                }
            }
        }

        /// <summary>
        /// Removes GUIDs already owned by another order; otherwise a recovery lookup could update that order.
        /// </summary>
        protected virtual async Task<IList<string>> ExcludeOwnedByOtherOrdersAsync(IEnumerable<string> documentIds, int orderId)
        {
            // Drops blanks and case-insensitive duplicates while keeping the input order, so the
            // caller's ordering decides which match comes first.
            var ids = documentIds.Where(id => !string.IsNullOrWhiteSpace(id)).Distinct(StringComparer.InvariantCultureIgnoreCase).ToList();
            if (!ids.Any())
            {
                // An empty input never reaches the database.
                return ids;
            }

            // Records of the current order itself do not exclude a GUID, so a document this order
            // already owns stays a candidate.
            var records = await _orderSyncService.GetByInvoiceIdsAsync(ids.ToArray());
            // A GUID that belongs to a different order, or that is already a refund's credit note, is never a candidate.
            var owned = records.Where(record => record.OrderId != orderId).Select(record => record.InvoiceId).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
            var refunds = await _orderSyncService.GetRefundsByCreditNoteIdsAsync(ids.ToArray());
            var credited = refunds.Select(refund => refund.CreditNoteId).ToHashSet(StringComparer.InvariantCultureIgnoreCase);
            // For example, ids [A, B] with A recorded for order 7 while checking order 5 gives
            // [B].
            return ids.Where(id => !owned.Contains(id) && !credited.Contains(id)).ToList();
        }

        /// <summary>
        /// Finds an already-created document so a step that aborted before its ledger save does not
        /// create it twice in Exact. The lookup is bounded to one page (60 rows);
        /// a saturated page cannot prove that the referenced document is absent, so recovery stops instead of
        /// creating a second document from an incomplete view.
        /// </summary>
        protected virtual async Task<DocumentLookup> FindCreatedDocumentAsync(ExactOrderSync record, Order order, ExactOnlineSettings settings, ExactConnection connection, string accountId)
        {
            // MatchId stays null unless a match is found, which means no document exists for this
            // order.
            var lookup = new DocumentLookup();
            // The order id stands in when there is no custom order number; the reference is cut to
            // MaxYourRefLength before it is compared with YourRef.
            var yourRef = ExactInvoiceBuilder.Cut(order.CustomOrderNumber ?? order.Id.ToString(), ExactOnlineDefaults.MaxYourRefLength);

            if (settings.DocumentType == DocumentType.SalesEntry)
            {
                // When Exact rejects the order number filter, the customer's entries are searched instead.
                var entries = await _exactHttpClient.FindSalesEntriesByOrderNumberAsync(connection, order.Id);
                // The customer search is only tried when the order number filter fails as a
                // validation error and an account id is known; any other failure is returned as
                // is.
                if (!entries.IsSuccess && entries.IsValidationError && !string.IsNullOrWhiteSpace(accountId))
                {
                    entries = await _exactHttpClient.FindSalesEntriesByCustomerAsync(connection, accountId);
                }
                if (!entries.IsSuccess)
                {
                    return lookup.Fail<List<ExactSalesEntry>>(entries);
                }
                // Sixty or more rows means the page may be full, so a missing match proves nothing
                // and recovery reports the view as incomplete.
                if ((entries.Data?.Count ?? 0) >= 60)
                {
                    return lookup.Incomplete();
                }
                // A null Type counts as an invoice, and negative amounts are excluded. Both the
                // order number and YourRef must match, which matters when the rows come from the
                // customer search; entries keep the order Exact returned them in.
                var newest = (entries.Data ?? new List<ExactSalesEntry>())
                    .Where(entry => entry.Type.GetValueOrDefault(ExactOnlineDefaults.EntryTypeInvoice) == ExactOnlineDefaults.EntryTypeInvoice && entry.AmountFC.GetValueOrDefault() >= 0m)
                    .Where(entry => entry.OrderNumber == order.Id
                        && string.Equals(entry.YourRef?.Trim(), yourRef, StringComparison.InvariantCultureIgnoreCase))
                    .Select(entry => entry.EntryID);
                // Returns the first entry not held by another order or credit note, or null.
                lookup.MatchId = (await ExcludeOwnedByOtherOrdersAsync(newest, record.OrderId)).FirstOrDefault();
                return lookup;
            }

            // Sales invoices are matched by order number, type, non-negative amount and YourRef; the oldest match wins.
            var sales = await _exactHttpClient.FindSalesInvoicesByOrderNumberAsync(connection, order.Id);
            if (!sales.IsSuccess)
            {
                return lookup.Fail<List<ExactSalesInvoice>>(sales);
            }
            var invoices = sales.Data ?? new List<ExactSalesInvoice>();
            // Same saturation rule as for sales entries.
            if (invoices.Count >= 60)
            {
                return lookup.Incomplete();
            }
            // Invoices with a Created date that cannot be parsed sort last through
            // DateTime.MaxValue, and ExcludeOwnedByOtherOrdersAsync keeps this order.
            var ids = invoices.Where(invoice => invoice.Type.GetValueOrDefault(ExactOnlineDefaults.InvoiceTypeInvoice) == ExactOnlineDefaults.InvoiceTypeInvoice && invoice.AmountFC.GetValueOrDefault() >= 0m)
                .Where(invoice => string.Equals(invoice.YourRef?.Trim(), yourRef, StringComparison.InvariantCultureIgnoreCase))
                .OrderBy(invoice => ExactHttpClient.ParseDate(invoice.Created) ?? DateTime.MaxValue)
                .Select(invoice => invoice.InvoiceID);
            lookup.MatchId = (await ExcludeOwnedByOtherOrdersAsync(ids, record.OrderId)).FirstOrDefault();
            return lookup;
        }
    }
}
