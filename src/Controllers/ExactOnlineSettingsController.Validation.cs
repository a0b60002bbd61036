/*
 * Helpers used when showing the configuration page. One resolves the store being configured,
 * falling back to the current store for the global scope or an unknown id. Another shows the
 * licence agent's message as an error when there is one. The third collects localized warnings
 * about incomplete or conflicting settings, which is done only once the connection is live.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Nop.Core.Domain.Stores;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.ExactOnline.Controllers;

public partial class ExactOnlineSettingsController : BaseAdminController
{
    /// <summary>
    /// Returns the active scope id with a store to work on. For scope 0, or an id with no store,
    /// the store is the current one, while the returned scope keeps the original id.
    /// </summary>
    private async Task<(int StoreScope, Store Store)> GetConfigurationStoreAsync()
    {
        var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

        var store = storeScope > 0 ? await _storeService.GetStoreByIdAsync(storeScope) : null;

        return (storeScope, store ?? await _storeContext.GetCurrentStoreAsync());
    }

    private async Task NotifyLicenceMessageAsync()
    {
        var message = await _licenceAgent.GetMessageAboutLicenceAsync();

        if (!string.IsNullOrEmpty(message))
            _notificationService.ErrorNotification(message);
    }

    /// <summary>
    /// Warnings come back as localized texts, formatted with arguments where a check supplies them.
    /// An unconnected setup yields an empty list. A missing division yields only the division
    /// warning, since the checks after it depend on a selected division.
    /// </summary>
    private async Task<IList<string>> ValidateConfigurationAsync(bool isConnected, ExactOnlineSettings settings, int storeScope)
    {
        var warnings = new List<string>();

        async Task AddWarningAsync(string resourceKey, params object[] args)
        {
            var text = await _localizationService.GetResourceAsync(resourceKey);
            // string.Format is applied only when arguments were passed, so a resource text
            // containing braces is left untouched otherwise.
            warnings.Add(args.Length > 0 ? string.Format(text, args) : text);
        }

        if (!isConnected)
            return warnings;

        if (settings.Division <= 0)
        {
            await AddWarningAsync(ExactOnlineDefaults.Resources.ValidationDivisionRequired);
            return warnings;
        }

        if (string.IsNullOrWhiteSpace(settings.SalesJournalCode))
            await AddWarningAsync(ExactOnlineDefaults.Resources.ValidationSalesJournalRequired);

        if (string.IsNullOrWhiteSpace(settings.SalesAccountId))
            await AddWarningAsync(ExactOnlineDefaults.Resources.ValidationSalesAccountRequired);

        // Under the small business scheme the high, low and zero VAT codes are not required;
        // otherwise one warning covers any of the three being blank.
        if (!settings.SmallBusinessScheme && (string.IsNullOrWhiteSpace(settings.VatCodeHigh) ||
            string.IsNullOrWhiteSpace(settings.VatCodeLow) || string.IsNullOrWhiteSpace(settings.VatCodeZero)))
            await AddWarningAsync(ExactOnlineDefaults.Resources.ValidationVatCodesRequired);

        if (settings.DocumentType == DocumentType.SalesInvoice && string.IsNullOrWhiteSpace(settings.GenericProductItemId))
            await AddWarningAsync(ExactOnlineDefaults.Resources.ValidationGenericProductItemRequired);

        if (settings.SmallBusinessScheme)
            await AddWarningAsync(ExactOnlineDefaults.Resources.SmallBusinessSchemeNote);

        if (!settings.FinalizeInvoices && settings.DocumentType == DocumentType.SalesInvoice)
            await AddWarningAsync(ExactOnlineDefaults.Resources.FinalizeInvoicesSalesWarning);

        if (settings.ExactSendsEmail && settings.SendInvoiceEmail)
            await AddWarningAsync(ExactOnlineDefaults.Resources.ValidationDuplicateEmail);

        // The primary store currency code is compared with the division's currency ignoring case
        // and surrounding spaces. A warning appears only when both are known and differ, for
        // example EUR against USD, and it names both.
        var currency = (await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId))?.CurrencyCode?.Trim();

        if (!string.IsNullOrWhiteSpace(settings.DivisionCurrency) && !string.IsNullOrWhiteSpace(currency) &&
            !string.Equals(currency, settings.DivisionCurrency.Trim(), StringComparison.InvariantCultureIgnoreCase))
            await AddWarningAsync(ExactOnlineDefaults.Resources.ValidationCurrencyMismatch, currency, settings.DivisionCurrency);

        // A value means the API's daily limit is in effect for this division, and the warning
        // shows the reset time as hours and minutes.
        var dailyLimitReset = await _exactHttpClient.GetDailyLimitResetAsync(settings.Division);

        if (dailyLimitReset.HasValue)
            await AddWarningAsync(ExactOnlineDefaults.Resources.ValidationDailyLimit, dailyLimitReset.Value.ToString("HH:mm"));

        // This check applies only to a store scope whose tokens are recorded as that store's own.
        // It warns when global tokens carry a client id and the shared client id equals this
        // store's, ignoring case and spaces.
        if (storeScope > 0 && await _exactOnlineStateService.GetTokenStoreIdAsync(storeScope) == storeScope)
        {
            var storedSettings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(0);
            var (storedClientId, _, _) = await _exactOnlineStateService.GetTokensAsync(0);

            if (!string.IsNullOrWhiteSpace(storedClientId) && string.Equals(storedSettings.ClientId?.Trim(), settings.ClientId?.Trim(), StringComparison.InvariantCultureIgnoreCase))
                await AddWarningAsync(ExactOnlineDefaults.Resources.ValidationCredentialsChanged);
        }

        return warnings;
    }
}
