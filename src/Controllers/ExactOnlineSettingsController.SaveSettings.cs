/*
 * Saves the Exact Online configuration form for the active store scope. It loads the settings for
 * that scope and keeps the old client id, region and division for later comparison. It then copies
 * the posted values onto the settings with trimming, clamping and enum fallbacks, and saves three
 * fields globally and the rest per store, each deferring its cache clear. Afterwards it drops
 * cached tokens when the credentials' client id or region changed. It also removes store-level
 * division data when the override is off, clears the settings caches once, and selects a division
 * through the service when the posted one should take effect.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Filters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ExactOnline.Controllers
{
    public partial class ExactOnlineSettingsController : BaseAdminController
    {
        #region Configuration Methods     

        private async Task SaveSettingsAsync(int storeScope, ConfigurationModel model)
        {
            // Settings are loaded for the scope being edited, so for a store the values are its
            // overrides on top of the shared ones; every field below is read from or written to
            // this one object.
            var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);
            // The old client id, region and division are captured before the model overwrites
            // them, because the token reset and the division selection at the end compare against
            // them. The client id is trimmed here the same way the new one is, so whitespace alone
            // never counts as a change.
            var code = settings.ClientId?.Trim() ?? string.Empty;
            var region = settings.Region;
            var division = settings.Division;
            // The page lists the items only for sales invoices; otherwise their fields post nothing to save
            var itemsListed = settings.DocumentType == DocumentType.SalesInvoice;

            settings.Enabled = model.Enabled;
            // Each enum setting is taken from its posted id through GetEnumOrDefault, with the
            // named value passed as the fallback.
            settings.Region = GetEnumOrDefault(model.RegionId, ExactRegion.Netherlands);
            settings.ClientId = model.ClientId?.Trim() ?? string.Empty;

            // A blank secret field leaves the stored secret as it is, so the form can be posted
            // without re-entering it; a non-blank value replaces it trimmed.
            if (!string.IsNullOrWhiteSpace(model.ClientSecret))
            {
                settings.ClientSecret = model.ClientSecret.Trim();
            }

            settings.DocumentType = GetEnumOrDefault(model.DocumentTypeId, DocumentType.SalesInvoice);
            settings.ExportTrigger = GetEnumOrDefault(model.ExportTriggerId, ExportTrigger.OrderPaid);
            settings.ExportFromDateUtc = model.ExportFromDateUtc;
            // Selected payment methods become one comma-separated string, with blanks dropped,
            // entries trimmed and duplicates removed ignoring case, keeping the first spelling.
            // For example [" cash ", "Cash", "", "card"] becomes "cash,card", and a null list
            // becomes an empty string.
            settings.ExcludedPaymentMethods = string.Join(",", (model.SelectedExcludedPaymentMethods ?? new List<string>())
                .Where(systemName => !string.IsNullOrWhiteSpace(systemName))
                .Select(systemName => systemName.Trim())
                .Distinct(StringComparer.InvariantCultureIgnoreCase));
            settings.SkipZeroTotalOrders = model.SkipZeroTotalOrders;
            // Attempts are held to 1 through 100: 0 is stored as 1 and 250 as 100.
            settings.MaxUploadAttempts = Math.Clamp(model.MaxUploadAttempts, 1, 100);
            settings.FinalizeInvoices = model.FinalizeInvoices;
            settings.ExactSendsEmail = model.ExactSendsEmail;
            settings.InvoiceLayoutId = model.InvoiceLayoutId?.Trim() ?? string.Empty;
            settings.InvoiceDateSource = GetEnumOrDefault(model.InvoiceDateSourceId, InvoiceDateSource.ExportDate);
            settings.ShippingDateSource = GetEnumOrDefault(model.ShippingDateSourceId, ShippingDateSource.ShippedDate);
            settings.SalesType = GetEnumOrDefault(model.SalesTypeId, SalesType.Goods);
            settings.DocumentLanguage = GetEnumOrDefault(model.DocumentLanguageId, DocumentLanguage.Dutch);
            settings.InvoiceDescription = model.InvoiceDescription?.Trim() ?? string.Empty;
            settings.InvoiceRemarks = model.InvoiceRemarks?.Trim() ?? string.Empty;
            settings.SalesJournalCode = model.SalesJournalCode?.Trim() ?? string.Empty;
            settings.PaidPaymentCondition = model.PaidPaymentCondition?.Trim() ?? string.Empty;
            settings.UnpaidPaymentCondition = model.UnpaidPaymentCondition?.Trim() ?? string.Empty;
            settings.UnitCode = model.UnitCode?.Trim() ?? string.Empty;
            settings.AttachPdfToEntry = model.AttachPdfToEntry;
            // A value of zero or below, such as an empty or unset field, is stored as 10; any
            // positive value is kept as posted.
            settings.SalesInvoiceDocumentType = model.SalesInvoiceDocumentType > 0
                ? model.SalesInvoiceDocumentType
                : 10;
            settings.ContactMode = GetEnumOrDefault(model.ContactModeId, ContactMode.PerCustomer);
            settings.SingleAccountId = model.SingleAccountId?.Trim() ?? string.Empty;
            settings.UseCompanyAsAccountName = model.UseCompanyAsAccountName;
            settings.CreateContactPersons = model.CreateContactPersons;
            settings.SyncDeliveryAddress = model.SyncDeliveryAddress;
            settings.ItemSyncMode = GetEnumOrDefault(model.ItemSyncModeId, ItemSyncMode.GenericItem);
            settings.ProductKey = GetEnumOrDefault(model.ProductKeyId, ProductKey.Sku);
            // The item ids are copied only when the stored document type, read before the model
            // replaced it, is a sales invoice. When the type is switched in the same post, this
            // still follows the old type. When they are skipped, the loaded values stay on the
            // object and are saved back unchanged further down.
            if (itemsListed)
            {
                settings.GenericProductItemId = model.GenericProductItemId?.Trim() ?? string.Empty;
                settings.ShippingItemId = model.ShippingItemId?.Trim() ?? string.Empty;
                settings.PaymentFeeItemId = model.PaymentFeeItemId?.Trim() ?? string.Empty;
                settings.DiscountItemId = model.DiscountItemId?.Trim() ?? string.Empty;
                settings.GiftCardItemId = model.GiftCardItemId?.Trim() ?? string.Empty;
                settings.RoundingItemId = model.RoundingItemId?.Trim() ?? string.Empty;
            }
            settings.SalesAccountId = model.SalesAccountId?.Trim() ?? string.Empty;
            settings.ShippingAccountId = model.ShippingAccountId?.Trim() ?? string.Empty;
            settings.PaymentFeeAccountId = model.PaymentFeeAccountId?.Trim() ?? string.Empty;
            settings.DiscountAccountId = model.DiscountAccountId?.Trim() ?? string.Empty;
            settings.GiftCardAccountId = model.GiftCardAccountId?.Trim() ?? string.Empty;
            settings.RoundingAccountId = model.RoundingAccountId?.Trim() ?? string.Empty;
            settings.VatCodeHigh = model.VatCodeHigh?.Trim() ?? string.Empty;
            settings.VatCodeLow = model.VatCodeLow?.Trim() ?? string.Empty;
            settings.VatCodeZero = model.VatCodeZero?.Trim() ?? string.Empty;
            settings.VatCodeIntraCommunityGoods = model.VatCodeIntraCommunityGoods?.Trim() ?? string.Empty;
            settings.VatCodeIntraCommunityServices = model.VatCodeIntraCommunityServices?.Trim() ?? string.Empty;
            settings.VatCodeExport = model.VatCodeExport?.Trim() ?? string.Empty;
            settings.VatCodeExempt = model.VatCodeExempt?.Trim() ?? string.Empty;
            settings.UseOss = model.UseOss;
            settings.SmallBusinessScheme = model.SmallBusinessScheme;
            settings.MarkOrdersPaid = model.MarkOrdersPaid;
            settings.SyncRefunds = model.SyncRefunds;
            settings.VoidCancelledOrders = model.VoidCancelledOrders;
            settings.SendInvoiceEmail = model.SendInvoiceEmail;
            settings.AddInvoiceToOrderNotes = model.AddInvoiceToOrderNotes;
            // The log mode falls back to logging everything when the posted id does not resolve.
            settings.LogMode = GetEnumOrDefault(model.LogModeId, IntegrationLogMode.All);

            // The store's own invoice email and the one sent by Exact Online cannot both be on.
            // The store email is switched off before saving, and a warning tells the user so. The
            // validation check for the same pair can therefore only fire for values saved by other
            // means.
            if (settings.ExactSendsEmail && settings.SendInvoiceEmail)
            {
                settings.SendInvoiceEmail = false;
                _notificationService.WarningNotification(await _localizationService.GetResourceAsync(ExactOnlineDefaults.Resources.InvoiceEmailDisabled), true, 0);
            }

            // Negative retention days are stored as 0.
            settings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);
            settings.showDebugInfo = model.showDebugInfo;
            settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

            // These three fields are saved for store 0 whatever scope is being edited, so they are
            // shared by all stores and have no override checkbox. The final false defers the cache
            // clear to the single clear further down.
            await _settingService.SaveSettingAsync(settings, c => c.LogRetentionDays, 0, false);
            await _settingService.SaveSettingAsync(settings, c => c.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(settings, c => c.SerialNumber, 0, false);

            // Now, save per-store settings.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.Enabled, model.Enabled_OverrideForStore, storeScope, false);

            // In nopCommerce, each per-store save writes the value for the given scope when the
            // scope is 0 or its override box is ticked. Otherwise it deletes that store's own
            // value so the shared one applies again. Every call defers clearing the cache.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.Region, model.RegionId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ClientId, model.ClientId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ClientSecret, model.ClientSecret_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.DocumentType, model.DocumentTypeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ExportTrigger, model.ExportTriggerId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ExportFromDateUtc, model.ExportFromDateUtc_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ExcludedPaymentMethods, model.ExcludedPaymentMethods_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.SkipZeroTotalOrders, model.SkipZeroTotalOrders_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.MaxUploadAttempts, model.MaxUploadAttempts_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.FinalizeInvoices, model.FinalizeInvoices_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ExactSendsEmail, model.ExactSendsEmail_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.InvoiceLayoutId, model.InvoiceLayoutId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.InvoiceDateSource, model.InvoiceDateSourceId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ShippingDateSource, model.ShippingDateSourceId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.SalesType, model.SalesTypeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.DocumentLanguage, model.DocumentLanguageId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.InvoiceDescription, model.InvoiceDescription_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.InvoiceRemarks, model.InvoiceRemarks_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.SalesJournalCode, model.SalesJournalCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.PaidPaymentCondition, model.PaidPaymentCondition_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.UnpaidPaymentCondition, model.UnpaidPaymentCondition_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.UnitCode, model.UnitCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.AttachPdfToEntry, model.AttachPdfToEntry_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.SalesInvoiceDocumentType, model.SalesInvoiceDocumentType_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ContactMode, model.ContactModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.SingleAccountId, model.SingleAccountId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.UseCompanyAsAccountName, model.UseCompanyAsAccountName_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.CreateContactPersons, model.CreateContactPersons_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.SyncDeliveryAddress, model.SyncDeliveryAddress_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ItemSyncMode, model.ItemSyncModeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ProductKey, model.ProductKeyId_OverrideForStore, storeScope, false);
            // The item ids are saved even when they were not copied from the model; in that case
            // the loaded values are written back or, without an override, the store value is
            // removed.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.GenericProductItemId, model.GenericProductItemId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ShippingItemId, model.ShippingItemId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.PaymentFeeItemId, model.PaymentFeeItemId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.DiscountItemId, model.DiscountItemId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.GiftCardItemId, model.GiftCardItemId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.RoundingItemId, model.RoundingItemId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.SalesAccountId, model.SalesAccountId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.ShippingAccountId, model.ShippingAccountId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.PaymentFeeAccountId, model.PaymentFeeAccountId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.DiscountAccountId, model.DiscountAccountId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.GiftCardAccountId, model.GiftCardAccountId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.RoundingAccountId, model.RoundingAccountId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.VatCodeHigh, model.VatCodeHigh_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.VatCodeLow, model.VatCodeLow_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.VatCodeZero, model.VatCodeZero_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.VatCodeIntraCommunityGoods, model.VatCodeIntraCommunityGoods_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.VatCodeIntraCommunityServices, model.VatCodeIntraCommunityServices_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.VatCodeExport, model.VatCodeExport_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.VatCodeExempt, model.VatCodeExempt_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.UseOss, model.UseOss_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.SmallBusinessScheme, model.SmallBusinessScheme_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.MarkOrdersPaid, model.MarkOrdersPaid_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.SyncRefunds, model.SyncRefunds_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.VoidCancelledOrders, model.VoidCancelledOrders_OverrideForStore, storeScope, false);
            // The value saved here is the one after the email conflict check, so it may be false
            // although the user ticked it.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.SendInvoiceEmail, model.SendInvoiceEmail_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.AddInvoiceToOrderNotes, model.AddInvoiceToOrderNotes_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, c => c.LogMode, model.LogModeId_OverrideForStore, storeScope, false);

            // The client id is compared trimmed and ignoring case, so "abc " becoming "ABC" is no
            // change. Any real change of client id or region makes tokens issued for the old app
            // or region unusable. The static token store and the service's cache are therefore
            // emptied.
            if (!string.Equals(code, settings.ClientId, StringComparison.InvariantCultureIgnoreCase) || region != settings.Region)
            {
                // Remove the cached access token
                ExactHttpClient.ClearAccessTokens();
                await _exactOnlineService.ClearCacheAsync();
            }

            // Division
            if (storeScope > 0 && !model.Division_OverrideForStore)
            {
                // When a store is edited without the division override, the store's own division
                // and the details stored with it (name, currency, country, VAT number) are deleted
                // together, so the store falls back to the shared division. Deletion happens only
                // if a store-level division exists.
                if (await _settingService.SettingExistsAsync(settings, c => c.Division, storeScope))
                {
                    await _settingService.DeleteSettingAsync(settings, c => c.Division, storeScope);
                    await _settingService.DeleteSettingAsync(settings, c => c.DivisionName, storeScope);
                    await _settingService.DeleteSettingAsync(settings, c => c.DivisionCurrency, storeScope);
                    await _settingService.DeleteSettingAsync(settings, c => c.DivisionCountry, storeScope);
                    await _settingService.DeleteSettingAsync(settings, c => c.DivisionVatNumber, storeScope);
                    division = -1;
                }
            }

            // Reset the cache
            await _settingService.ClearCacheAsync();
            // The dictionary of all settings is evicted as well, so the division selection below
            // and later requests load the values just written rather than cached ones.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // A division is selected only when it is positive. It must also differ from the value
            // loaded at the start or be a store override, and it must apply to the global scope or
            // to a store with its override ticked. For example, a global edit with stored 123 and
            // posted 123 does nothing, while posted 456 selects 456. Store 2 with the override
            // ticked selects even an unchanged 123, and store 2 without the override never
            // selects.
            var overrideForStore = storeScope > 0 && model.Division_OverrideForStore;
            if (model.Division > 0 && (model.Division != division || overrideForStore) && (storeScope == 0 || overrideForStore))
            {
                // The service returns an error text, empty on success; a non-empty text is shown
                // to the user as an error.
                var error = await _exactOnlineService.SelectDivisionAsync(storeScope, model.Division, overrideForStore);
                if (!string.IsNullOrEmpty(error))
                {
                    _notificationService.ErrorNotification(error, true, 0);
                }
            }
        }

        #endregion
    }
}
