/*
 * Makes sure a fixed set of six sales items exists in the connected Exact Online division and
 * stores each item's ID in the plugin settings. For each item code it searches by code and reuses
 * a case-insensitive match, or else creates the item with a localized description, a revenue
 * ledger and a VAT code. It then writes the ID into the settings and saves only that one setting
 * for the store scope. Failures are collected per code, and a connection problem stops the loop.
 * Afterwards the setting and plugin caches are cleared, one log entry is written with all response
 * details, and a localized summary is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Infrastructure.Cache;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    /// <summary>
    /// Exact Online service – item (sync) operations.
    /// </summary>
    public partial class ExactOnlineService
    {
        public async Task<(bool Success, string Error)> CreateStandardItemsAsync(int storeScope)
        {
            var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);

            // The division must be positive and the connection must check out before any
            // connection object is built.
            if (settings.Division <= 0 || !await IsConnectedAsync(settings, storeScope))
                return (false, T("Exact.Message.NotConnected"));

            if (string.IsNullOrWhiteSpace(settings.SalesAccountId))
                return (false, T("Exact.Message.SalesAccountNotConfigured"));

            var connection = await CreateConnectionAsync(settings, storeScope);
            // Any language other than English falls back to Dutch descriptions.
            var documentLanguage = settings.DocumentLanguage == DocumentLanguage.English ? "en" : "nl";

            // A scope of 0 saves the IDs as defaults; a positive scope saves them as overrides for
            // that store.
            var isStore = storeScope > 0;
            var createdCodes = new List<string>();
            var failedCodes = new List<string>();
            // Collects the response details of failed searches and of every create attempt,
            // whether it succeeded or not, for the single log entry.
            var bodies = new List<string>();

            // (code, description, kind, assign, store property for the id)
            var virtuals = new List<(string Code, string Description, ExactLineKind Kind, Action<string> Assign, System.Linq.Expressions.Expression<Func<ExactOnlineSettings, string>> Property)>
            {
                (ExactOnlineDefaults.ProductItemCode, ExactDocumentTexts.ItemProduct, ExactLineKind.Product, id => settings.GenericProductItemId = id,
                    s => s.GenericProductItemId),
                (ExactOnlineDefaults.ShippingItemCode, ExactDocumentTexts.ItemShipping, ExactLineKind.Shipping, id => settings.ShippingItemId = id,
                    s => s.ShippingItemId),
                (ExactOnlineDefaults.PaymentFeeItemCode, ExactDocumentTexts.ItemPaymentFee, ExactLineKind.PaymentFee, id => settings.PaymentFeeItemId = id,
                    s => s.PaymentFeeItemId),
                (ExactOnlineDefaults.DiscountItemCode, ExactDocumentTexts.ItemDiscount, ExactLineKind.OrderDiscount, id => settings.DiscountItemId = id,
                    s => s.DiscountItemId),
                (ExactOnlineDefaults.GiftCardItemCode, ExactDocumentTexts.ItemGiftCard, ExactLineKind.GiftCard, id => settings.GiftCardItemId = id,
                    s => s.GiftCardItemId),
                (ExactOnlineDefaults.RoundingItemCode, ExactDocumentTexts.ItemRounding, ExactLineKind.Rounding, id => settings.RoundingItemId = id,
                    s => s.RoundingItemId),
            };

            // Assign sets the ID on the loaded settings object in memory, and Property tells the
            // save call which single setting to persist.
            foreach (var (code, description, kind, assign, property) in virtuals)
            {
                var existing = await _exactHttpClient.FindItemsByCodeAsync(connection, code);
                if (!existing.IsSuccess)
                {
                    failedCodes.Add($"{code}: {existing.Error}");
                    bodies.Add(existing.FormatDetails());
                    // A connection problem ends the whole run, while other errors skip only this
                    // code; IDs saved for earlier codes are kept.
                    if (existing.IsConnectionProblem)
                        break;
                    continue;
                }

                // The search result may hold codes that are not exact matches, so only a
                // case-insensitive equal code is reused; null data means a new item is created.
                var match = existing.Data?.FirstOrDefault(i => string.Equals(i.Code, code, StringComparison.OrdinalIgnoreCase));
                string id;

                if (match != null)
                {
                    id = match.ID!;
                    createdCodes.Add($"{code} (already present)");
                }
                else
                {
                    // Gift card and rounding lines use the zero VAT code, and the other four use
                    // the high code; a blank code is sent as null.
                    var useVatZero = kind == ExactLineKind.GiftCard || kind == ExactLineKind.Rounding;
                    var created = await _exactHttpClient.CreateItemAsync(connection, new ExactItem
                    {
                        Code = code,
                        Description = ExactDocumentTexts.Get(documentLanguage, description),
                        IsSalesItem = true,
                        GLRevenue = ExactInvoiceBuilder.GetLedgerAccount(settings, kind, null),
                        SalesVatCode = useVatZero
                            ? (string.IsNullOrWhiteSpace(settings.VatCodeZero) ? null : settings.VatCodeZero.Trim())
                            : (string.IsNullOrWhiteSpace(settings.VatCodeHigh) ? null : settings.VatCodeHigh.Trim()),
                        Notes = T("Exact.Item.Notes"),
                    });

                    bodies.Add(created.FormatDetails());

                    // A reported success without an ID still counts as a failure for this code.
                    if (!created.IsSuccess || string.IsNullOrWhiteSpace(created.Data?.ID))
                    {
                        failedCodes.Add($"{code}: {created.Error ?? "no ID returned"}");
                        if (created.IsConnectionProblem)
                            break;
                        continue;
                    }

                    id = created.Data.ID!;
                    createdCodes.Add($"{code} (created)");
                }

                assign(id);

                // Each ID is saved as soon as it is known, so a later failure does not lose it;
                // the cache is cleared once after the loop instead of once per save.
                await _settingService.SaveSettingOverridablePerStoreAsync(settings, property, overrideForStore: isStore, storeId: storeScope, clearCache: false);
            }

            // Force re-resolution of the stored ids next time
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveByPrefixAsync(ExactCacheKeys.ExactPrefix);

            // Reused items count as successes, so the run succeeds when no code failed.
            var success = !failedCodes.Any();

            // On partial failure the entry is logged as a warning and lists both the failed codes
            // and the codes that worked.
            await _logService.LogAsync(settings, storeScope, ExactLogType.Item,
                success ? ExactLogLevel.Success : ExactLogLevel.Warning,
                success
                    ? "Item synchronisation: " + string.Join(", ", createdCodes)
                    : "Item synchronisation errors: " + string.Join("; ", failedCodes) + (createdCodes.Any() ? " | ok: " + string.Join(", ", createdCodes) + "." : string.Empty),
                string.Join(Environment.NewLine + Environment.NewLine, bodies));

            // The failure summary shows only the failed codes, and the log above holds the full
            // picture.
            var summary = success
                ? string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.ExactOnline.Items.SyncSuccess"), string.Join(", ", createdCodes))
                : string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.MelveVo.ExactOnline.Items.SyncErrors"), string.Join("; ", failedCodes));

            return (success, summary);
        }
    }
}
