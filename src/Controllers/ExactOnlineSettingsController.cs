/*
 * Drives the admin configuration page for the Exact Online link. A GET action builds the page
 * model for the active store scope. Several POST actions share the Configure action name and are
 * told apart by which submit button's form value arrives; they save settings, start or end the
 * OAuth connection, test it, or clear cached lists. Connect stores a state record of the form
 * state|storeScope|ticks on the current admin customer, and CallbackAuth reads and clears it, so
 * Connect must run before the provider calls back. Most actions finish by redirecting to the GET
 * Configure page, and static helpers shape select lists.
 */
using System.ComponentModel.DataAnnotations;
using MelveVo.Plugin.Misc.ExactOnline.Logger;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core.Caching;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Extensions;
using Nop.Web.Framework.Mvc.Filters;
using Nop.Core;
using Nop.Services.Helpers;

namespace MelveVo.Plugin.Misc.ExactOnline.Controllers;

public partial class ExactOnlineSettingsController : BaseAdminController
{
    private readonly CurrencySettings _currencySettings;
    private readonly ExactHttpClient _exactHttpClient;
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly TestDataPlugin _testDataPlugin;
    private readonly ICurrencyService _currencyService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IExactOnlineService _exactOnlineService;
    private readonly IExactOnlineStateService _exactOnlineStateService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILocalizationService _localizationService;
    private readonly IMessageTemplateService _messageTemplateService;
    private readonly INopFileProvider _fileProvider;
    private readonly INotificationService _notificationService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly ISettingService _settingService;
    private readonly IStaticCacheManager _staticCacheManager;
    private readonly IStoreContext _storeContext;
    private readonly IStoreService _storeService;
    private readonly IWorkContext _workContext;

    // The licence agent, under the names its callers use.
    private TestDataPlugin _plugin => _testDataPlugin;
    private TestDataPlugin _licenceAgent => _testDataPlugin;
    private TestDataPlugin _iLicenseService => _testDataPlugin;

    /// <summary>
    /// Takes every collaborator through dependency injection and only stores them, so the
    /// controller holds no request state of its own between actions.
    /// </summary>
    public ExactOnlineSettingsController(CurrencySettings currencySettings,
        ExactHttpClient exactHttpClient,
        ZENDATRALogger zendatraLogger,
        ICurrencyService currencyService,
        IDateTimeHelper dateTimeHelper,
        IExactOnlineService exactOnlineService,
        IExactOnlineStateService stateService,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IMessageTemplateService messageTemplateService,
        INopFileProvider fileProvider,
        INotificationService notificationService,
        IPaymentPluginManager paymentPluginManager,
        ISettingService settingService,
        IStaticCacheManager staticCacheManager,
        IStoreContext storeContext,
        IStoreService storeService,
        IWorkContext workContext,
        TestDataPlugin testDataPlugin)
    {
        _currencySettings = currencySettings;
        _exactHttpClient = exactHttpClient;
        _zendatraLogger = zendatraLogger;
        _currencyService = currencyService;
        _dateTimeHelper = dateTimeHelper;
        _exactOnlineService = exactOnlineService;
        _exactOnlineStateService = stateService;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _messageTemplateService = messageTemplateService;
        _fileProvider = fileProvider;
        _notificationService = notificationService;
        _paymentPluginManager = paymentPluginManager;
        _settingService = settingService;
        _staticCacheManager = staticCacheManager;
        _storeContext = storeContext;
        _storeService = storeService;
        _workContext = workContext;
        _testDataPlugin = testDataPlugin;
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure()
    {
        // The store scope decides which settings row is read and saved, and store is later used to
        // build the OAuth redirect URI in Connect.
        var (storeScope, store) = await GetConfigurationStoreAsync();
        var model = await PrepareConfigurationModelAsync(storeScope, store);
        // Queues the licence message as a notification before the view renders, so it shows on
        // this same page load.
        await NotifyLicenceMessageAsync();

        return View(GetViewPath("Configure"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!ModelState.IsValid)
        {
            // An invalid post re-enters the GET action, so the page model is rebuilt from stored
            // settings and the view is returned directly rather than through a redirect.
            return await Configure();
        }

        var (storeScope, _) = await GetConfigurationStoreAsync();
        await SaveSettingsAsync(storeScope, model);
        // Runs after saving so the licence agent works from the settings just written.
        await _testDataPlugin.RefreshRegisterAsync();

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

        return RedirectToConfigure();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("connect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Connect(ConfigurationModel model)
    {
        var (storeScope, store) = await GetConfigurationStoreAsync();
        // Saving first lets the credentials just typed into the form be used without a separate
        // save click; LoadSettingAsync below then reads them back for the same scope.
        await SaveSettingsAsync(storeScope, model);

        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);
        if (string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(settings.ClientSecret))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.ValidationRequired"));
            return RedirectToConfigure();
        }

        // The state value, the scope and the UTC ticks are joined with pipes; CallbackAuth splits
        // on the pipe and expects exactly three parts, so none of the three pieces may contain a
        // pipe.
        var state = ExactHttpClient.CreateState();
        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(),
            ExactOnlineDefaults.OAuthStateAttribute,
            $"{state}|{storeScope}|{DateTime.UtcNow.Ticks}");
        
        return Redirect(ExactHttpClient.BuildAuthorizationUrl(settings.Region, settings.ClientId, _exactOnlineService.GetRedirectUri(store), state));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> CallbackAuth(string code, string state, string error)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        // A missing attribute becomes an empty string, which splits into one part and so counts as
        // both mismatched and expired.
        var storedState = await _genericAttributeService.GetAttributeAsync<string>(customer, ExactOnlineDefaults.OAuthStateAttribute);
        var parts = (storedState ?? string.Empty).Split('|');
        // The comparison is ordinal and exact, so any change in case or whitespace in the returned
        // state fails the match.
        var stateMatches = parts.Length == 3 && !string.IsNullOrWhiteSpace(state) &&
                           string.Equals(parts[0], state, StringComparison.Ordinal);
        // The record counts as expired if it is malformed, if the ticks are not positive, if they
        // lie beyond DateTime's range, or if it is more than 30 minutes old. For example, a record
        // written at 10:00 UTC is rejected at 10:31.
        var expired = parts.Length != 3 || !long.TryParse(parts[2], out var createdTicks) || createdTicks <= 0 ||
                      createdTicks > DateTime.MaxValue.Ticks ||
                      DateTime.UtcNow - new DateTime(createdTicks, DateTimeKind.Utc) > TimeSpan.FromMinutes(30);

        // The record is cleared on a match so one state can be used only once, and on expiry so a
        // stale record does not linger. A fresh record whose state does not match is kept, so the
        // pending Connect can still complete.
        if (stateMatches || expired)
        {
            await _genericAttributeService.SaveAttributeAsync<string>(customer, ExactOnlineDefaults.OAuthStateAttribute, null);
        }

        // A provider error is reported before the state is checked, so the admin sees the
        // provider's reason even when the state is missing.
        if (!string.IsNullOrWhiteSpace(error))
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.AuthorizationError"), error));
            return RedirectToConfigure();
        }

        // The scope is parsed only here, after the record is known to have three parts, so
        // parts[1] is always in range.
        if (!stateMatches || expired || !int.TryParse(parts[1], out var storeScope) || string.IsNullOrWhiteSpace(code))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.InvalidState"));
            return RedirectToConfigure();
        }

        // A scope of 0 or a store id that no longer resolves falls back to the current store. For
        // example, the record abc|0|ticks completes authorization against the current store with
        // scope 0.
        var store = storeScope > 0
            ? await _storeService.GetStoreByIdAsync(storeScope)
            : null;
        store ??= await _storeContext.GetCurrentStoreAsync();

        try
        {
            var (success, message) = await _exactOnlineService.CompleteAuthorizationAsync(storeScope, store, code);
            if (success)
            {
                _notificationService.SuccessNotification(message);
            }
            else
            {
                _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.Error"), message));
            }
        }
        catch (Exception exception)
        {
            // Any exception from the token exchange becomes an admin notification, so the callback
            // still ends on the configuration page.
            await _notificationService.ErrorNotificationAsync(exception);
        }

        return RedirectToConfigure();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("disconnect")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Disconnect()
    {
        var (storeScope, _) = await GetConfigurationStoreAsync();
        var (success, message) = await _exactOnlineService.DisconnectAsync(storeScope);

        if (!success)
        {
            _notificationService.ErrorNotification(message);
            return RedirectToConfigure();
        }

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.DisconnectSuccess"));
        // A non-empty message on success is shown as an extra warning next to the success notice.
        if (!string.IsNullOrEmpty(message))
        {
            _notificationService.WarningNotification(message);
        }

        return RedirectToConfigure();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("testconnection")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> TestConnection(ConfigurationModel model)
    {
        var (storeScope, _) = await GetConfigurationStoreAsync();
        await SaveSettingsAsync(storeScope, model);
        var (me, division, callsLeft, error) = await _exactOnlineService.TestConnectionAsync(storeScope);

        // Success needs all three conditions: no error text, a current user and a division. A
        // missing calls-left value is shown as "-".
        if (string.IsNullOrEmpty(error) && me is not null && division is not null)
        {
            _notificationService.SuccessNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.TestOk"),
                me.FullName ?? me.UserName,
                division.Description,
                division.Code,
                callsLeft?.ToString() ?? "-"));
        }
        else
        {
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.TestError"),
                error));
        }

        return RedirectToConfigure();
    }

    [HttpPost]
    [ActionName("Configure")]
    [FormValueRequired("reloadlists")]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> ReloadLists()
    {
        // Clears the service's cache, so lists shown on the next page load are fetched again.
        await _exactOnlineService.ClearCacheAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.ReloadListsSuccess"));
        return RedirectToConfigure();
    }

    private static string GetViewPath(string name)
    {
        // For example, "Configure" resolves to
        // ~/Plugins/MelveVo.Misc.ExactOnline/Views/ExactOnline/Configure.cshtml.
        return $"~/Plugins/MelveVo.Misc.ExactOnline/Views/ExactOnline/{name}.cshtml";
    }

    private IActionResult RedirectToConfigure()
    {
        // The admin area is named explicitly so the redirect lands on the admin route and not the
        // public one.
        return RedirectToAction(nameof(Configure), "ExactOnlineSettings", new { area = AreaNames.ADMIN });
    }

    private static async Task<IList<SelectListItem>> GetDateFormatsAsync<T>(T value) where T : struct, Enum
    {
        const int daysInMonth = 31;
        const int monthsInYear = 12;

        // Builds two-digit, zero-padded pairs from the enum's integer value. Value 12 yields
        // day-month strings with the day as the outer loop, giving 01-01, 01-02 and so on, 372 in
        // all. Value 13 yields month-day strings with the month as the outer loop. Any other value
        // yields the day-month list minus 29-02, so 371 items.
        return (Convert.ToString((int)(object)value) switch
        {
            "12" => Enumerable.Range(1, daysInMonth)
                .SelectMany(day => Enumerable.Range(1, monthsInYear).Select(month => $"{(day < 10 ? $"0{day}" : $"{day}")}-{(month < 10 ? $"0{month}" : $"{month}")}")),
            "13" => Enumerable.Range(1, monthsInYear)
                .SelectMany(month => Enumerable.Range(1, daysInMonth).Select(day => $"{(month < 10 ? $"0{month}" : $"{month}")}-{(day < 10 ? $"0{day}" : $"{day}")}")),
            _ => Enumerable.Range(1, daysInMonth)
                .SelectMany(day => Enumerable.Range(1, monthsInYear).Select(month => $"{(day < 10 ? $"0{day}" : $"{day}")}-{(month < 10 ? $"0{month}" : $"{month}")}"))
                .Where(value => value != "29-02"),
        }).Select(code => new SelectListItem
        {
            Text = code,
            Value = code,
            Selected = (object?)value is int enumValue ? code == $"{enumValue}{string.Empty}" : (object)code == value as object,
        }).ToList();
    }

    private static void AddMissingValue(IList<SelectListItem> items, string? value)
    {
        // The match ignores case and trims the value, but the added item's text keeps the value
        // untrimmed. For example, with an existing item eur, the value " EUR " adds nothing, while
        // GBP adds the item "GBP [Untranslated]" with value GBP.
        var itemValue = value;
        if (string.IsNullOrWhiteSpace(itemValue) ||
            items.Any(item => string.Equals(item.Value, itemValue.Trim(), StringComparison.InvariantCultureIgnoreCase)))
        {
            return;
        }

        items.Add(new SelectListItem($"{itemValue} [Untranslated]", itemValue.Trim()));
    }

    private static IList<SelectListItem> AddOptionToList(IEnumerable<SelectListItem> items, string emptyText)
    {
        // Each item is copied with only its text and value, so any Selected flag on the source
        // list is dropped and the source stays untouched.
        var result = items.Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        // The blank option goes first with an empty value, so choosing it posts an empty string.
        result.Insert(0, new SelectListItem(emptyText, string.Empty));

        return result;
    }

    private static void AddError(List<string> errors, string error)
    {
        // Blank or whitespace-only messages are skipped, so callers can pass results straight
        // through without checking them.
        if (!string.IsNullOrWhiteSpace(error))
            errors.Add(error);
    }

    private static void SelectIfPossible(IList<SelectListItem> items, string value)
    {
        // Marks every case-insensitive match on the trimmed value and clears no existing
        // selection; a blank value marks nothing.
        foreach (var item in items.Where(item => !string.IsNullOrWhiteSpace(value) &&
                     string.Equals(item.Value, value.Trim(), StringComparison.InvariantCultureIgnoreCase)))
            item.Selected = true;
    }

    /// <summary>
    /// For example, 99 on an enum with no member 99 returns the fallback instead of casting to an
    /// undefined value.
    /// </summary>
    private static TEnum GetEnumOrDefault<TEnum>(int value, TEnum fallback) where TEnum : struct, Enum =>
        Enum.IsDefined(typeof(TEnum), value) ? (TEnum)(object)value : fallback;

}
