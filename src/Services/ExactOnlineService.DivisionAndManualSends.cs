/*
 * Stores the chosen Exact division in the settings and holds the core of manual resends for an
 * invoice document or a refund. SaveDivisionAsync maps a division, or null to clear it, onto five
 * settings and saves them either at the default level or as a store override. The two core send
 * methods load the sync record, check that it can be sent, open a connection for the record's
 * store and delegate to SendDocumentAsync or SendRefundAsync. SendDocumentManuallyAsync calls the
 * document one while holding the store lock.
 */
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    public partial class ExactOnlineService : IExactOnlineService
    {
        /// <summary>
        /// A null division stores code 0 and empty strings. Currency and country are trimmed and
        /// upper-cased, so " nl " becomes "NL".
        /// </summary>
        public async Task SaveDivisionAsync(int storeScope, ExactDivision? division, bool overrideForStore = false)
        {
            var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);
            settings.Division = division?.Code ?? 0;
            settings.DivisionName = division?.Description?.Trim() ?? string.Empty;
            settings.DivisionCurrency = division?.Currency?.Trim().ToUpperInvariant() ?? string.Empty;
            settings.DivisionCountry = division?.Country?.Trim().ToUpperInvariant() ?? string.Empty;
            settings.DivisionVatNumber = division?.VATNumber?.Trim() ?? string.Empty;

            // An override only applies with a real store. With storeScope > 0 and no override,
            // nopCommerce removes the store value so the store uses the default.
            var overrideSetting = storeScope > 0 && overrideForStore;
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.Division, overrideSetting, storeScope, clearCache: false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.DivisionName, overrideSetting, storeScope, clearCache: false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.DivisionCurrency, overrideSetting, storeScope, clearCache: false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.DivisionCountry, overrideSetting, storeScope, clearCache: false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.DivisionVatNumber, overrideSetting, storeScope, clearCache: false);

            // One cache clear after the five saves, which all skip clearing.
            await _settingService.ClearCacheAsync();
        }

        /// <summary>
        /// Returns the record with a null error on success. A missing record comes back as null
        /// with an error.
        /// </summary>
        protected async Task<(ExactOrderSync? Record, string Error)> SendDocumentManuallyCoreAsync(int orderId, ExactOnlineSettings settings)
        {
            var sync = await _orderSyncService.GetByOrderIdAsync(orderId);
            // Only uploaded records with an Exact invoice id have a document to send.
            if (sync == null || sync.Status != ExactSyncStatus.Uploaded || string.IsNullOrWhiteSpace(sync.InvoiceId))
                return (sync, "Order was not uploaded.");

            var connection = await CreateConnectionAsync(settings, sync.StoreId);
            // Uses the division the order was booked in, not the connection's current one.
            if (sync.Division > 0)
                connection.Division = sync.Division;

            // manual: true makes SendDocumentAsync email the document even when SendInvoiceEmail
            // is off.
            var (success, _, error) = await SendDocumentAsync(sync, null, settings, connection, manual: true);
            // Any error text counts as failure even when success is true. A failure without text
            // gets a generic message.
            return (sync, !success || !string.IsNullOrEmpty(error) ? (error ?? "Invoice resend failed.") : null);
        }

        protected async Task<(ExactRefundSync? Record, string Error)> SendRefundManuallyCoreAsync(int refundId, ExactOnlineSettings settings)
        {
            var sync = await _orderSyncService.GetRefundByIdAsync(refundId);
            if (sync == null)
                return (null, "Refund sync not found.");
            // An already created refund is not sent again.
            if (sync.Status == ExactRefundStatus.Created)
                return (sync, "Refund was already created.");
            // Only a failed refund keeps its attempt count. Any other state starts again from
            // zero.
            if (sync.Status != ExactRefundStatus.Failed)
                sync.Attempts = 0;
            // Set to pending before the send, so SendRefundAsync treats the refund as open.
            sync.Status = ExactRefundStatus.Pending;

            var connection = await CreateConnectionAsync(settings, sync.StoreId);
            var (success, isCreditInvoice) = await SendRefundAsync(sync, settings, connection, UploadSource.Manual);
            // Success is nullable, and only true counts. The error text comes from the refund's
            // LastError.
            return (sync, success == true ? null : (sync.LastError ?? "Refund resend failed."));
        }
    }
}
