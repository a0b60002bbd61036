/*
 * Fills empty Exact settings for a store with values read from Exact: the sales journal, seven VAT
 * codes and a payment condition with zero payment days. A setting that already has a value is
 * never overwritten; each filled one is saved for the store scope and added to the returned list
 * as "Tax.Name=code". Nothing is proposed without a division or a live connection, and an
 * exception is logged as a warning while the list returns the entries saved before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public partial class ExactOnlineService : IExactOnlineService
{
    public async Task<IList<string>> ExecuteVatSetupAsync(int storeScope)
    {
        var proposed = new List<string>();
        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);

        if (settings.Division <= 0 || !await IsConnectedAsync(settings, storeScope))
            return proposed;

        try
        {
            // Saves as a store override only for a positive store scope.
            var overrideStore = storeScope > 0;

            // proposes a VAT code for an empty setting and saves it for the store
            async Task SelectVatCodeAsync(string current, Func<ExactVatCode> pick, Action<string> assign,
                System.Linq.Expressions.Expression<Func<ExactOnlineSettings, string>> property, string name)
            {
                // The || stops at a filled setting, so pick runs only for blank ones; a null pick
                // leaves the setting unchanged.
                if (!string.IsNullOrWhiteSpace(current) || pick() is not { } code)
                    return;

                assign(code.Code.Trim());
                await _settingService.SaveSettingOverridablePerStoreAsync(settings, property, overrideStore, storeScope, false);
                proposed.Add($"Tax.{name}={code.Code.Trim()}");
            }

            if (string.IsNullOrWhiteSpace(settings.SalesJournalCode))
            {
                var journals = await GetJournalsAsync(settings, storeScope);
                // Takes the first journal with a nonblank code, in the order returned.
                var firstJournal = journals.Journals.FirstOrDefault(item => !string.IsNullOrWhiteSpace(item.Code));

                if (firstJournal != null)
                {
                    settings.SalesJournalCode = firstJournal.Code.Trim();
                    await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.SalesJournalCode, overrideStore, storeScope, false);
                    proposed.Add("Tax.SalesJournalCode=" + firstJournal.Code.Trim());
                }
            }

            var vatCodes = await GetVatCodesAsync(settings, storeScope);
            var sales = GetSalesVatCodes(vatCodes.VatCodes);
            // Domestic codes are those not charged and without an EU sales listing value.
            var domestic = sales.Where(code => code.Charged != true && string.IsNullOrWhiteSpace(code.EUSalesListing)).ToList();
            // Highest positive rate among domestic codes, or zero when there is none. Example:
            // rates 21, 9 and 0 give 21.
            var highPercent = domestic.Where(code => GetPercent(code) > decimal.Zero).Select(GetPercent).DefaultIfEmpty(decimal.Zero).Max();

            // With rates 21, 9 and 0 this takes the 21 code; when no rate is positive, highPercent
            // is zero and a zero-rate code is chosen.
            await SelectVatCodeAsync(settings.VatCodeHigh, () => domestic.Where(code => GetPercent(code) == highPercent).OrderByDescending(GetPercent).FirstOrDefault(), value => settings.VatCodeHigh = value, s => s.VatCodeHigh, nameof(settings.VatCodeHigh));
            // Lowest positive rate other than the high one, so 9 in the same example.
            await SelectVatCodeAsync(settings.VatCodeLow, () => domestic.Where(code => { var value = GetPercent(code); return value > decimal.Zero && value != highPercent; }).OrderBy(GetPercent).FirstOrDefault(), value => settings.VatCodeLow = value, s => s.VatCodeLow, nameof(settings.VatCodeLow));
            await SelectVatCodeAsync(settings.VatCodeZero, () => domestic.FirstOrDefault(code => GetPercent(code) == decimal.Zero), value => settings.VatCodeZero = value, s => s.VatCodeZero, nameof(settings.VatCodeZero));
            // These cross-border settings search all sales codes, not only domestic ones, and take
            // the highest rate that fits.
            await SelectVatCodeAsync(settings.VatCodeIntraCommunityGoods, () => sales.Where(code => code.Charged != true && IsIntraCommunityGoods(code)).OrderByDescending(GetPercent).FirstOrDefault(), value => settings.VatCodeIntraCommunityGoods = value, s => s.VatCodeIntraCommunityGoods, nameof(settings.VatCodeIntraCommunityGoods));
            await SelectVatCodeAsync(settings.VatCodeIntraCommunityServices, () => sales.Where(code => code.Charged != true && IsIntraCommunityServices(code)).OrderByDescending(GetPercent).FirstOrDefault(), value => settings.VatCodeIntraCommunityServices = value, s => s.VatCodeIntraCommunityServices, nameof(settings.VatCodeIntraCommunityServices));
            await SelectVatCodeAsync(settings.VatCodeExport, () => sales.Where(code => code.Charged != true && IsExport(code)).OrderByDescending(GetPercent).FirstOrDefault(), value => settings.VatCodeExport = value, s => s.VatCodeExport, nameof(settings.VatCodeExport));
            await SelectVatCodeAsync(settings.VatCodeExempt, () => sales.Where(code => code.Charged != true && IsExempt(code)).OrderByDescending(GetPercent).FirstOrDefault(), value => settings.VatCodeExempt = value, s => s.VatCodeExempt, nameof(settings.VatCodeExempt));

            if (string.IsNullOrWhiteSpace(settings.PaidPaymentCondition))
            {
                var conditions = await GetPaymentConditionsAsync(settings, storeScope);
                // First condition with zero payment days and a nonblank code.
                var firstCondition = conditions.PaymentConditions.FirstOrDefault(item => item.PaymentDays == 0 && !string.IsNullOrWhiteSpace(item.Code));

                if (firstCondition != null)
                {
                    settings.PaidPaymentCondition = firstCondition.Code.Trim();
                    await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.PaidPaymentCondition, overrideStore, storeScope, false);
                    proposed.Add("Tax.PaidPaymentCondition=" + firstCondition.Code.Trim());
                }
            }

            // Saves pass false for cache clearing, so the cache is cleared once after all of them.
            await _settingService.ClearCacheAsync();

            if (proposed.Any())
                await _logService.LogAsync(settings, storeScope, ExactLogType.Tax, ExactLogLevel.Success, T("ExactOnline.VatSetup.Message") + " " + string.Join(", ", proposed));
        }
        catch (Exception exc)
        {
            // Values saved before the exception stay saved and are still listed in the returned
            // list.
            await _logService.LogAsync(settings, storeScope, ExactLogType.Connection, ExactLogLevel.Warning, T("ExactOnline.VatSetup.ConnectionWarning") + " " + exc.Message, exc.ToString());
        }
        return proposed;
    }
}
