/*
 * Builds the Exact Online configuration page model for one store scope. It loads that scope's
 * settings plus the scope-0 settings and copies every setting into the model. Only while
 * connected, it asks the Exact service for the lookup lists and turns each into a select list.
 * Saved choices are then marked in those lists, a placeholder option is added in front, list
 * errors are merged into one string, and in a store scope each setting gets a flag telling whether
 * the store has its own value. Which lists are fetched depends on the saved settings, not on
 * values changed on the page before saving.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Domain.Stores;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.ExactOnline.Controllers;

public partial class ExactOnlineSettingsController : BaseAdminController
{
    #region Configure

    /// <summary>
    /// Prepares the configuration model
    /// </summary>
    /// <returns>
    /// A task that represents the asynchronous operation
    /// The task result contains the Exact Online configuration model
    /// </returns>
    protected async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope, Store store)
    {
        // In nopCommerce a store-scoped load returns the store's own value where one is stored and
        // the shared value otherwise; scope 0 loads only the shared values.
        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);
        // Log retention, debug display and serial number are read from this object, so a store
        // scope always shows the shared values for them. With scope 0 the same object is reused
        // rather than loaded twice.
        var masterSettings = storeScope > 0
            ? await _settingService.LoadSettingAsync<ExactOnlineSettings>(0)
            : settings;
        // Text of nopCommerce's blank-option resource. It is reused as the label of the empty
        // entry put at the head of each lookup list below.
        var placeholder = await _localizationService.GetResourceAsync("Admin.Configuration.Settings.GeneralCommon.BlankPasswordParameter");
        // Asked once; the same answer feeds the setup warnings and gates every Exact lookup call
        // below, so a disconnected page makes no lookup requests.
        var isConnected = await _exactOnlineService.IsConnectedAsync(settings, storeScope);
        // Enum settings are cast to int ids for the dropdowns, and only the presence of the client
        // secret is exposed, never its value. ConnectedOn is converted from UTC to the current
        // user's time zone, or is null when never connected. The comma list of excluded payment
        // methods is split with trimming and empty parts dropped, so "a, ,b" gives ["a", "b"] and
        // a null setting gives an empty list. MessageTemplateId is the first template with the
        // invoice e-mail name, or 0 when none exists.
        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = settings.Enabled,
            RegionId = (int)settings.Region,
            ClientId = settings.ClientId,
            HasClientSecret = !string.IsNullOrWhiteSpace(settings.ClientSecret),
            RedirectUri = _exactOnlineService.GetRedirectUri(store),
            IsConnected = isConnected,
            ConnectedUserName = settings.ConnectedUserName,
            ConnectedUserEmail = settings.ConnectedUserEmail,
            PackageCode = settings.PackageCode,
            ConnectedOn = settings.ConnectedOnUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(settings.ConnectedOnUtc.Value, DateTimeKind.Utc)
                : null,
            Division = settings.Division,
            DivisionName = settings.DivisionName,
            DivisionCurrency = settings.DivisionCurrency,
            DivisionCountry = settings.DivisionCountry,
            DivisionVatNumber = settings.DivisionVatNumber,
            SetupWarnings = await ValidateConfigurationAsync(isConnected, settings, storeScope),
            DocumentTypeId = (int)settings.DocumentType,
            ExportTriggerId = (int)settings.ExportTrigger,
            ExportFromDateUtc = settings.ExportFromDateUtc,
            SelectedExcludedPaymentMethods = (settings.ExcludedPaymentMethods ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            SkipZeroTotalOrders = settings.SkipZeroTotalOrders,
            MaxUploadAttempts = settings.MaxUploadAttempts,
            FinalizeInvoices = settings.FinalizeInvoices,
            ExactSendsEmail = settings.ExactSendsEmail,
            InvoiceLayoutId = settings.InvoiceLayoutId,
            InvoiceDateSourceId = (int)settings.InvoiceDateSource,
            ShippingDateSourceId = (int)settings.ShippingDateSource,
            SalesTypeId = (int)settings.SalesType,
            DocumentLanguageId = (int)settings.DocumentLanguage,
            InvoiceDescription = settings.InvoiceDescription,
            InvoiceRemarks = settings.InvoiceRemarks,
            SalesJournalCode = settings.SalesJournalCode,
            PaidPaymentCondition = settings.PaidPaymentCondition,
            UnpaidPaymentCondition = settings.UnpaidPaymentCondition,
            UnitCode = settings.UnitCode,
            AttachPdfToEntry = settings.AttachPdfToEntry,
            SalesInvoiceDocumentType = settings.SalesInvoiceDocumentType,
            ContactModeId = (int)settings.ContactMode,
            SingleAccountId = settings.SingleAccountId,
            UseCompanyAsAccountName = settings.UseCompanyAsAccountName,
            CreateContactPersons = settings.CreateContactPersons,
            SyncDeliveryAddress = settings.SyncDeliveryAddress,
            ItemSyncModeId = (int)settings.ItemSyncMode,
            ProductKeyId = (int)settings.ProductKey,
            GenericProductItemId = settings.GenericProductItemId,
            ShippingItemId = settings.ShippingItemId,
            PaymentFeeItemId = settings.PaymentFeeItemId,
            DiscountItemId = settings.DiscountItemId,
            GiftCardItemId = settings.GiftCardItemId,
            RoundingItemId = settings.RoundingItemId,
            SalesAccountId = settings.SalesAccountId,
            ShippingAccountId = settings.ShippingAccountId,
            PaymentFeeAccountId = settings.PaymentFeeAccountId,
            DiscountAccountId = settings.DiscountAccountId,
            GiftCardAccountId = settings.GiftCardAccountId,
            RoundingAccountId = settings.RoundingAccountId,
            VatCodeHigh = settings.VatCodeHigh,
            VatCodeLow = settings.VatCodeLow,
            VatCodeZero = settings.VatCodeZero,
            VatCodeIntraCommunityGoods = settings.VatCodeIntraCommunityGoods,
            VatCodeIntraCommunityServices = settings.VatCodeIntraCommunityServices,
            VatCodeExport = settings.VatCodeExport,
            VatCodeExempt = settings.VatCodeExempt,
            UseOss = settings.UseOss,
            SmallBusinessScheme = settings.SmallBusinessScheme,
            MarkOrdersPaid = settings.MarkOrdersPaid,
            SyncRefunds = settings.SyncRefunds,
            VoidCancelledOrders = settings.VoidCancelledOrders,
            SendInvoiceEmail = settings.SendInvoiceEmail,
            AddInvoiceToOrderNotes = settings.AddInvoiceToOrderNotes,
            MessageTemplateId = (await _messageTemplateService.GetMessageTemplatesByNameAsync(ExactOnlineDefaults.InvoiceEmailTemplateName))
                .FirstOrDefault()?.Id ?? 0,
            LogRetentionDays = masterSettings.LogRetentionDays,
            showDebugInfo = masterSettings.showDebugInfo,
            SerialNumber = masterSettings.SerialNumber,
            LogModeId = (int)settings.LogMode,
            LicenseStatus = await _iLicenseService.GetLicenseStatusAsync(),
            StoreUrl = await _iLicenseService.GetStoreUrlAsync(),
            TrialPeriodEnd = _iLicenseService.GetTrialPeriodEnd()
        };

        // Each enum list is built with the current setting passed in, so the saved value can be
        // preselected.
        model.AvailableRegions = await PrepareEnumSelectListAsync<ExactRegion>(settings.Region);
        model.AvailableDocumentTypes = await PrepareEnumSelectListAsync<DocumentType>(settings.DocumentType);
        model.AvailableExportTriggers = await PrepareEnumSelectListAsync<ExportTrigger>(settings.ExportTrigger);
        model.AvailableInvoiceDateSources = await PrepareEnumSelectListAsync<InvoiceDateSource>(settings.InvoiceDateSource);
        model.AvailableShippingDateSources = await PrepareEnumSelectListAsync<ShippingDateSource>(settings.ShippingDateSource);
        model.AvailableSalesTypes = await PrepareEnumSelectListAsync<SalesType>(settings.SalesType);
        model.AvailableDocumentLanguages = await PrepareEnumSelectListAsync<DocumentLanguage>(settings.DocumentLanguage);
        model.AvailableContactModes = await PrepareEnumSelectListAsync<ContactMode>(settings.ContactMode);
        model.AvailableItemSyncModes = await PrepareEnumSelectListAsync<ItemSyncMode>(settings.ItemSyncMode);
        model.AvailableProductKeys = await PrepareEnumSelectListAsync<ProductKey>(settings.ProductKey);
        model.AvailableLogModes = await PrepareEnumSelectListAsync<IntegrationLogMode>(settings.LogMode);

        // Error texts from the lookups gather here instead of stopping the page; they are
        // de-duplicated and joined at the end.
        var errors = new List<string>();

        #region Connect

        if (isConnected)
        {
            // Each lookup returns a list paired with an error text. The error goes to AddError and
            // the list is still projected, so a failed call shows as a message alongside whatever
            // list came back.
            var (divisions, divisionsError) = await _exactOnlineService.GetDivisionsAsync(settings, storeScope);
            AddError(errors, divisionsError);

            // Label example: Code 101, Description "Shop", Country "NL " and Currency "EUR" give
            // "101. Shop NL EUR". The value is the code as text, which the membership check below
            // compares against.
            model.AvailableDivisions = divisions
                .Select(division => new SelectListItem
                {
                    Text = $"{division.Code}. {division.Description} {division.Country?.Trim()} {division.Currency?.Trim()}",
                    Value = division.Code.ToString()
                }).ToList();
        }
        // Keeps a saved division visible when it is missing from the fetched list, for example
        // when disconnected or when the fetch failed. Division 101 with stored name "Shop" becomes
        // "101. Shop", built from the stored name rather than from Exact.
        if (settings.Division > 0 && !model.AvailableDivisions.Any(item => item.Value == settings.Division.ToString()))
            model.AvailableDivisions.Insert(0, new SelectListItem($"{settings.Division}. {settings.DivisionName}", settings.Division.ToString()));
        // Inserted at index 0 after the step above, so the placeholder ends up first. Its value
        // "0" matches the Division > 0 test that means no division is chosen.
        model.AvailableDivisions.Insert(0, new SelectListItem(placeholder, "0"));

        // These lookups need a saved division as well as a connection.
        if (isConnected && settings.Division > 0)
        {
            var (journals, journalsError) = await _exactOnlineService.GetJournalsAsync(settings, storeScope);
            AddError(errors, journalsError);

            // Blank codes are dropped, and the code is trimmed for both text and value, so the
            // saved SalesJournalCode is matched against trimmed codes. Sorting uses the untrimmed
            // code.
            model.AvailableJournals = journals
                .Where(journal => !string.IsNullOrWhiteSpace(journal.Code))
                .OrderBy(journal => journal.Code)
                .Select(journal => new SelectListItem
                {
                    Text = $"{journal.Code.Trim()} - {journal.Description}",
                    Value = journal.Code.Trim()
                })
                .ToList();

            var (accounts, accountsError) = await _exactOnlineService.GetGLAccountsAsync(settings, storeScope);
            AddError(errors, accountsError);

            // Blocked accounts are left out, and the value is the account ID rather than its code,
            // so the six account settings hold IDs. Sorting and the label use the trimmed code.
            model.AvailableGLAccounts = accounts
                .Where(account => account.IsBlocked != true && !string.IsNullOrWhiteSpace(account.ID))
                .OrderBy(account => account.Code?.Trim())
                .Select(account => new SelectListItem
                {
                    Text = $"{account.Code?.Trim()} - {account.Description}",
                    Value = account.ID
                })
                .ToList();

            var (vatCodes, vatCodesError) = await _exactOnlineService.GetVatCodesAsync(settings, storeScope);
            AddError(errors, vatCodesError);

            // The label is the trimmed code, the description, and ToPercent of Percentage with no
            // decimals, followed by optional bracket tags. Code "2 ", Description "High", a
            // percent of 21 and OssCountry "BE" give "2 High 21% [BE OSS]".
            model.AvailableVatCodes = vatCodes
                .Where(ExactOnlineService.IsSalesVatCode)
                .OrderBy(code => code.Code.Trim())
                .Select(code => new SelectListItem
                {
                    Text = $"{code.Code.Trim()} {code.Description} {ExactHttpClient.ToPercent(code.Percentage):n0}%"
                        + (string.IsNullOrWhiteSpace(code.OssCountry) ? string.Empty : $" [{code.OssCountry.Trim()} OSS]")
                        + (string.IsNullOrWhiteSpace(code.EUSalesListing) ? string.Empty : $" [{code.EUSalesListing.Trim()}]"),
                    Value = code.Code.Trim()
                })
                .ToList();

            var (conditions, conditionsError) = await _exactOnlineService.GetPaymentConditionsAsync(settings, storeScope);
            AddError(errors, conditionsError);

            // Label example: Code "30", Description "Net" and PaymentDays 30 give "30. Net -
            // payment in 30 days"; without PaymentDays the suffix is left off.
            model.AvailablePaymentConditions = conditions
                .Where(condition => !string.IsNullOrWhiteSpace(condition.Code))
                .OrderBy(condition => condition.Code)
                .Select(condition => new SelectListItem
                {
                    Text = $"{condition.Code.Trim()}. {condition.Description}" +
                        (condition.PaymentDays.HasValue ? $" - payment in {condition.PaymentDays} days" : string.Empty),
                    Value = condition.Code.Trim()
                })
                .ToList();


            // A layout error is not added to the shared errors. It only clears LayoutsAvailable,
            // so a failed layout fetch never appears in ListsError.
            var (layouts, layoutsError) = await _exactOnlineService.GetLayoutsAsync(settings, storeScope);
            model.LayoutsAvailable = string.IsNullOrEmpty(layoutsError);

            // Sorted by Description; entries without a description show their ID as text.
            model.AvailableLayouts = layouts
                .Where(layout => !string.IsNullOrWhiteSpace(layout.ID))
                .OrderBy(layout => layout.Description)
                .Select(layout => new SelectListItem
                {
                    Text = layout.Description ?? layout.ID,
                    Value = layout.ID
                })
                .ToList();

            // Document types are fetched only when the saved document type is SalesEntry, items
            // only for SalesInvoice, and sales accounts only for single-account contact mode. A
            // change to these modes on the page therefore affects these lists only after saving.
            if (settings.DocumentType == DocumentType.SalesEntry)
            {
                var (types, typesError) = await _exactOnlineService.GetDocumentTypesAsync(settings, storeScope);
                AddError(errors, typesError);

                // Example: ID 10 with Description "Sales" gives "10. Sales", with "10" as the
                // value.
                model.AvailableExactDocumentTypes = types
                    .OrderBy(type => type.ID)
                    .Select(type => new SelectListItem
                    {
                        Text = $"{type.ID}. {type.Description}",
                        Value = type.ID.ToString()
                    })
                    .ToList();
            }

            if (settings.DocumentType == DocumentType.SalesInvoice)
            {
                var (items, itemsError) = await _exactOnlineService.GetSalesItemsAsync(settings, storeScope);
                AddError(errors, itemsError);

                // Items keep the order Exact returns, with the ID as value and the trimmed code in
                // the label.
                model.AvailableItems = items
                    .Where(item => !string.IsNullOrWhiteSpace(item.ID))
                    .Select(item => new SelectListItem
                    {
                        Text = $"{item.Code?.Trim()} - {item.Description}",
                        Value = item.ID
                    })
                    .ToList();
            }

            if (settings.ContactMode == ContactMode.SingleAccount)
            {
                var (salesAccounts, salesAccountsError) = await _exactOnlineService.GetSalesAccountsAsync(settings, storeScope);
                AddError(errors, salesAccountsError);

                model.AvailableAccounts = salesAccounts
                    .Where(account => !string.IsNullOrWhiteSpace(account.ID))
                    .Select(account => new SelectListItem
                    {
                        Text = $"{account.Code?.Trim()} - {account.Name}",
                        Value = account.ID
                    })
                    .ToList();
            }
        }

        #endregion

        #region Selected settings

        // Saved values are matched against the lists they were chosen from, and this runs whether
        // or not the lists were fetched. All six account settings go to the same GL account list,
        // all seven VAT settings to the VAT list and all six item settings to the item list.
        SelectIfPossible(model.AvailableJournals, settings.SalesJournalCode);

        foreach (var code in new[]
        {
            settings.SalesAccountId,
            settings.ShippingAccountId,
            settings.PaymentFeeAccountId,
            settings.DiscountAccountId,
            settings.GiftCardAccountId,
            settings.RoundingAccountId
        })
            SelectIfPossible(model.AvailableGLAccounts, code);

        foreach (var code in new[]
        {
            settings.VatCodeHigh,
            settings.VatCodeLow,
            settings.VatCodeZero,
            settings.VatCodeIntraCommunityGoods,
            settings.VatCodeIntraCommunityServices,
            settings.VatCodeExport,
            settings.VatCodeExempt
        })
            SelectIfPossible(model.AvailableVatCodes, code);

        SelectIfPossible(model.AvailablePaymentConditions, settings.PaidPaymentCondition);
        SelectIfPossible(model.AvailablePaymentConditions, settings.UnpaidPaymentCondition);
        SelectIfPossible(model.AvailableLayouts, settings.InvoiceLayoutId);

        foreach (var code in new[]
        {
            settings.GenericProductItemId,
            settings.ShippingItemId,
            settings.PaymentFeeItemId,
            settings.DiscountItemId,
            settings.GiftCardItemId,
            settings.RoundingItemId
        })
            SelectIfPossible(model.AvailableItems, code);

        SelectIfPossible(model.AvailableAccounts, settings.SingleAccountId);

        // A saved document type missing from the list is appended at the end with only its number
        // as text, for example "10". This happens when the mode is not SalesEntry or the page is
        // disconnected.
        if (settings.SalesInvoiceDocumentType > 0 && !model.AvailableExactDocumentTypes.Any(item => item.Value == settings.SalesInvoiceDocumentType.ToString()))
            model.AvailableExactDocumentTypes.Add(new SelectListItem($"{settings.SalesInvoiceDocumentType}", settings.SalesInvoiceDocumentType.ToString()));

        // Each optional list is made from the source list before the next statement reassigns that
        // property, so both versions start from the list without the placeholder.
        model.AvailableOptionalGLAccounts = AddOptionToList(model.AvailableGLAccounts, placeholder);
        model.AvailableGLAccounts = AddOptionToList(model.AvailableGLAccounts, placeholder);
        model.AvailableOptionalItems = AddOptionToList(model.AvailableItems, placeholder);
        model.AvailableItems = AddOptionToList(model.AvailableItems, placeholder);
        model.AvailableJournals = AddOptionToList(model.AvailableJournals, placeholder);
        model.AvailableVatCodes = AddOptionToList(model.AvailableVatCodes, placeholder);
        model.AvailablePaymentConditions = AddOptionToList(model.AvailablePaymentConditions, placeholder);
        model.AvailableLayouts = AddOptionToList(model.AvailableLayouts, placeholder);
        model.AvailableAccounts = AddOptionToList(model.AvailableAccounts, placeholder);
        // Every payment plugin is listed by friendly name with its system name as value, and the
        // excluded methods parsed earlier are matched by system name.
        foreach (var method in (await _paymentPluginManager.LoadAllPluginsAsync()))
            model.AvailablePaymentMethods.Add(new SelectListItem(method.PluginDescriptor.FriendlyName, method.PluginDescriptor.SystemName));
        foreach (var code in model.SelectedExcludedPaymentMethods)
            SelectIfPossible(model.AvailablePaymentMethods, code);

        // Repeated messages appear once, joined with an HTML line break; with no errors ListsError
        // stays unset.
        if (errors.Distinct().Any()) model.ListsError = string.Join("<br>", errors.Distinct());

        #endregion

        // Only in a store scope, each flag records whether the store has its own stored value for
        // that setting. Connection details, the division name, currency, country and VAT number,
        // and the three values read from the shared settings get no flag.
        if (storeScope > 0)
        {
            model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.Enabled, storeScope);
            model.RegionId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.Region, storeScope);
            model.ClientId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ClientId, storeScope);
            model.ClientSecret_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ClientSecret, storeScope);
            model.Division_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.Division, storeScope);
            model.DocumentTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.DocumentType, storeScope);
            model.ExportTriggerId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ExportTrigger, storeScope);
            model.ExportFromDateUtc_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ExportFromDateUtc, storeScope);
            model.ExcludedPaymentMethods_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ExcludedPaymentMethods, storeScope);
            model.SkipZeroTotalOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SkipZeroTotalOrders, storeScope);
            model.MaxUploadAttempts_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.MaxUploadAttempts, storeScope);
            model.FinalizeInvoices_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.FinalizeInvoices, storeScope);
            model.ExactSendsEmail_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ExactSendsEmail, storeScope);
            model.InvoiceLayoutId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.InvoiceLayoutId, storeScope);
            model.InvoiceDateSourceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.InvoiceDateSource, storeScope);
            model.ShippingDateSourceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ShippingDateSource, storeScope);
            model.SalesTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SalesType, storeScope);
            model.DocumentLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.DocumentLanguage, storeScope);
            model.InvoiceDescription_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.InvoiceDescription, storeScope);
            model.InvoiceRemarks_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.InvoiceRemarks, storeScope);
            model.SalesJournalCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SalesJournalCode, storeScope);
            model.PaidPaymentCondition_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.PaidPaymentCondition, storeScope);
            model.UnpaidPaymentCondition_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.UnpaidPaymentCondition, storeScope);
            model.UnitCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.UnitCode, storeScope);
            model.AttachPdfToEntry_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AttachPdfToEntry, storeScope);
            model.SalesInvoiceDocumentType_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SalesInvoiceDocumentType, storeScope);
            model.ContactModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ContactMode, storeScope);
            model.SingleAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SingleAccountId, storeScope);
            model.UseCompanyAsAccountName_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.UseCompanyAsAccountName, storeScope);
            model.CreateContactPersons_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.CreateContactPersons, storeScope);
            model.SyncDeliveryAddress_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SyncDeliveryAddress, storeScope);
            model.ItemSyncModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ItemSyncMode, storeScope);
            model.ProductKeyId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ProductKey, storeScope);
            model.GenericProductItemId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.GenericProductItemId, storeScope);
            model.ShippingItemId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ShippingItemId, storeScope);
            model.PaymentFeeItemId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.PaymentFeeItemId, storeScope);
            model.DiscountItemId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.DiscountItemId, storeScope);
            model.GiftCardItemId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.GiftCardItemId, storeScope);
            model.RoundingItemId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.RoundingItemId, storeScope);
            model.SalesAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SalesAccountId, storeScope);
            model.ShippingAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ShippingAccountId, storeScope);
            model.PaymentFeeAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.PaymentFeeAccountId, storeScope);
            model.DiscountAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.DiscountAccountId, storeScope);
            model.GiftCardAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.GiftCardAccountId, storeScope);
            model.RoundingAccountId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.RoundingAccountId, storeScope);
            model.VatCodeHigh_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.VatCodeHigh, storeScope);
            model.VatCodeLow_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.VatCodeLow, storeScope);
            model.VatCodeZero_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.VatCodeZero, storeScope);
            model.VatCodeIntraCommunityGoods_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.VatCodeIntraCommunityGoods, storeScope);
            model.VatCodeIntraCommunityServices_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.VatCodeIntraCommunityServices, storeScope);
            model.VatCodeExport_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.VatCodeExport, storeScope);
            model.VatCodeExempt_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.VatCodeExempt, storeScope);
            model.UseOss_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.UseOss, storeScope);
            model.SmallBusinessScheme_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SmallBusinessScheme, storeScope);
            model.MarkOrdersPaid_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.MarkOrdersPaid, storeScope);
            model.SyncRefunds_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SyncRefunds, storeScope);
            model.VoidCancelledOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.VoidCancelledOrders, storeScope);
            model.SendInvoiceEmail_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SendInvoiceEmail, storeScope);
            model.AddInvoiceToOrderNotes_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AddInvoiceToOrderNotes, storeScope);
            model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.LogMode, storeScope);
        }

        return model;
    }

    #endregion
}
