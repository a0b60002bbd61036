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
        var (storeScope, store) = await GetStoreScopeAndStoreAsync();
        var model = await PrepareConfigurationModelAsync(storeScope, store);
        await PrepareCurrencyMappingLookupsAsync();

        return View(GetViewPath("Configure"), model);
    }

    [HttpPost]
    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> Configure(ConfigurationModel model)
    {
        if (!ModelState.IsValid)
        {
            return await Configure();
        }

        var (storeScope, _) = await GetStoreScopeAndStoreAsync();
        await SaveConfigurationAsync(model, storeScope);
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
        var (storeScope, store) = await GetStoreScopeAndStoreAsync();
        await SaveConfigurationAsync(model, storeScope);

        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);
        if (string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(settings.ClientSecret))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.ValidationRequired"));
            return RedirectToConfigure();
        }

        var state = ExactHttpClient.CreateState();
        await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(),
            StateAttribute,
            $"{state}|{storeScope}|{DateTime.UtcNow.Ticks}");
        
        return Redirect(ExactHttpClient.BuildAuthorizationUrl(settings.Region, settings.ClientId, _exactOnlineService.GetRedirectUri(store), state));
    }

    [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
    public async Task<IActionResult> CallbackAuth(string code, string state, string error)
    {
        var customer = await _workContext.GetCurrentCustomerAsync();
        var storedState = await _genericAttributeService.GetAttributeAsync<string>(customer, StateAttribute);
        var parts = (storedState ?? string.Empty).Split('|');
        var stateMatches = parts.Length == 3 && !string.IsNullOrWhiteSpace(state) &&
                           string.Equals(parts[0], state, StringComparison.Ordinal);
        var expired = parts.Length != 3 || !long.TryParse(parts[2], out var createdTicks) || createdTicks <= 0 ||
                      createdTicks > DateTime.MaxValue.Ticks ||
                      DateTime.UtcNow - new DateTime(createdTicks, DateTimeKind.Utc) > TimeSpan.FromMinutes(30);

        if (stateMatches || expired)
        {
            await _genericAttributeService.SaveAttributeAsync<string>(customer, StateAttribute, null);
        }

        if (!string.IsNullOrWhiteSpace(error))
        {
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.AuthorizationError"), error));
            return RedirectToConfigure();
        }

        if (!stateMatches || expired || !int.TryParse(parts[1], out var storeScope) || string.IsNullOrWhiteSpace(code))
        {
            _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.InvalidState"));
            return RedirectToConfigure();
        }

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
        var (storeScope, _) = await GetStoreScopeAndStoreAsync();
        var (success, message) = await _exactOnlineService.DisconnectAsync(storeScope);

        if (!success)
        {
            _notificationService.ErrorNotification(message);
            return RedirectToConfigure();
        }

        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.DisconnectSuccess"));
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
        var (storeScope, _) = await GetStoreScopeAndStoreAsync();
        await SaveConfigurationAsync(model, storeScope);
        var (me, division, callsLeft, error) = await _exactOnlineService.TestConnectionAsync(storeScope);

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
        await _exactOnlineService.ClearCacheAsync();
        _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.ExactOnline.Configuration.Connection.ReloadListsSuccess"));
        return RedirectToConfigure();
    }

    private static string GetViewPath(string name)
    {
        return $"~/Plugins/MelveVo.Misc.ExactOnline/Views/ExactOnline/{name}.cshtml";
    }

    private IActionResult RedirectToConfigure()
    {
        return RedirectToAction(nameof(Configure), "ExactOnlineSettings", new { area = AreaNames.ADMIN });
    }

    private async Task<(int storeScope, Store store)> GetStoreScopeAndStoreAsync()
    {
        var store = await _storeContext.GetCurrentStoreAsync();
        var storeScope = store.Id;

        if (storeScope > 0)
        {
            store = await _storeService.GetStoreByIdAsync(storeScope);
            store ??= await _storeContext.GetCurrentStoreAsync();
        }

        return (storeScope, store);
    }

    private static async Task<IList<SelectListItem>> GetDateFormatsAsync<T>(T value) where T : struct, Enum
    {
        const int daysInMonth = 31;
        const int monthsInYear = 12;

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
        var itemValue = value;
        if (string.IsNullOrWhiteSpace(itemValue) ||
            items.Any(item => string.Equals(item.Value, itemValue.Trim(), StringComparison.InvariantCultureIgnoreCase)))
        {
            return;
        }

        items.Add(new SelectListItem($"{itemValue} [Untranslated]", itemValue.Trim()));
    }

    private static IList<SelectListItem> CloneList(IEnumerable<SelectListItem> items, string emptyText)
    {
        var result = items.Select(item => new SelectListItem(item.Text, item.Value)).ToList();
        result.Insert(0, new SelectListItem(emptyText, string.Empty));

        return result;
    }

    private static TEnum EnumFromInt<TEnum>(int value, TEnum fallback) where TEnum : struct, Enum =>
        Enum.IsDefined(typeof(TEnum), value) ? (TEnum)(object)value : fallback;

    private async Task<IList<string>> BuildExpectedWebhookUrls(ExactOnlineSettings settings, bool isConnected, int storeScope)
    {
        var store = storeScope > 0
            ? await _storeService.GetStoreByIdAsync(storeScope)
            : null;
        store ??= await _storeContext.GetCurrentStoreAsync();
        var items = _exactOnlineService.GetWebhookRegistry(settings, isConnected, store);
        var urls = new List<string>(items.Count);
        foreach (var item in items)
        {
            urls.Add(item.Uri);
        }

        return urls;
    }

    private async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope, Store store)
    {
        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);
        var storeOverride = storeScope > 0;
        var (isConnected, _, authenticationState, lastErrorMessage) = await _exactOnlineService.GetConnectionStateAsync(settings);
        var reconnectRequired = settings.Enabled &&
                                authenticationState == ExactOnlineAuthenticationState.ReconnectRequired;
        var showConnectedConfiguration = settings.Enabled && isConnected;

        var model = new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.Enabled, storeScope) : (bool?)null,
            Region = settings.Region,
            RegionValues = await settings.Region.ToSelectListAsync(),
            ClientId = settings.ClientId,
            ClientSecret = settings.ClientSecret,
            RedirectUri = _exactOnlineService.GetRedirectUri(store),
            IsConnected = isConnected,
            ReconnectRequired = reconnectRequired,
            AuthenticationState = authenticationState,
            LastErrorMessage = lastErrorMessage,
            BalancedExchangeRate = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.BalancedExchangeRate, storeScope) : (bool?)null,
            CustomPrefix = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.CustomPrefix, storeScope) : (bool?)null,
            Prefix = settings.Prefix,
            DivisionCode = settings.DivisionCode,
            ExactCurrencies = await _exactOnlineService.GetExactCurrenciesAsync(storeScope),
            OrderDateHandling = (int)settings.OrderDateHandling,
            OrderDateHandlingValues = await settings.OrderDateHandling.ToSelectListAsync(),
            OrderDatePrecheckout = settings.OrderDatePrecheckout,
            OrderDay = settings.OrderDay,
            OrderDayEnabled = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.OrderDay, storeScope) : (bool?)null,
            OrderDayValues = await GetDateFormatsAsync(settings.OrderDay),
            PayDate = settings.PayDate,
            PayDateValues = await GetDateFormatsAsync(settings.PayDate),
            AllowOrderUpdates = settings.AllowOrderUpdates,
        };

        if (!showConnectedConfiguration)
        {
            return model;
        }

        var (exactGlAccounts, exactPaymentMethods, exactVatCodes) =
            await _exactOnlineService.GetGeneralLedgerCachesAsync(storeScope);

        return new ConfigurationModel
        {
            ActiveStoreScopeConfiguration = storeScope,
            Enabled = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.Enabled, storeScope) : null,
            Region = settings.Region,
            RegionValues = await settings.Region.ToSelectListAsync(),
            ClientId = settings.ClientId,
            ClientSecret = settings.ClientSecret,
            RedirectUri = _exactOnlineService.GetRedirectUri(store),
            IsConnected = isConnected,
            ReconnectRequired = reconnectRequired,
            AuthenticationState = authenticationState,
            LastErrorMessage = lastErrorMessage,
            BalancedExchangeRate = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.BalancedExchangeRate, storeScope) : null,
            CustomPrefix = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.CustomPrefix, storeScope) : null,
            Prefix = settings.Prefix,
            DivisionCode = settings.DivisionCode,
            OrderDateHandling = (int)settings.OrderDateHandling,
            OrderDateHandlingValues = await settings.OrderDateHandling.ToSelectListAsync(),
            OrderDatePrecheckout = settings.OrderDatePrecheckout,
            OrderDay = settings.OrderDay,
            OrderDayEnabled = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.OrderDay, storeScope) : null,
            OrderDayValues = await GetDateFormatsAsync(settings.OrderDay),
            PayDate = settings.PayDate,
            PayDateValues = await GetDateFormatsAsync(settings.PayDate),
            AllowOrderUpdates = settings.AllowOrderUpdates,
            ExactCurrencies = await _exactOnlineService.GetExactCurrenciesAsync(storeScope),
            AddOrderToExact = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.AddOrderToExact, storeScope) : null,
            CreateCustomerAtExact = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.CreateCustomerAtExact, storeScope) : null,
            OrderSync = (int)settings.OrderSync,
            OrderSyncValues = await settings.OrderSync.ToSelectListAsync(),
            CreateOrdersManually = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.CreateOrdersManually, storeScope) : null,
            CreateOrdersManuallyAfter = settings.CreateOrdersManuallyAfter,
            CreateOrdersManuallyAfterValues = await GetDateFormatsAsync(settings.CreateOrdersManuallyAfter),
            GlAccountDebtor = settings.GlAccountDebtor,
            AutoGLAccount = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.AutoGLAccount, storeScope) : null,
            AutomaticallySetGLAccountFromExact = settings.AutomaticallySetGLAccountFromExact,
            AutomaticallySetGlAccountPrecheckout = settings.AutomaticallySetGlAccountPrecheckout,
            AutomaticallySetVatPercentage = settings.AutomaticallySetVatPercentage,
            AutomaticallySetVatPercentagePrecheckout = settings.AutomaticallySetVatPercentagePrecheckout,
            AutomaticallyCreateABlockingPayment = settings.AutomaticallyCreateABlockingPayment,
            AutomaticallyCreateABlockingPaymentValues = await GetDateFormatsAsync(settings.AutomaticallyCreateABlockingPayment),
            AllowOrderSyncUpdates = settings.AllowOrderSyncUpdates,
            AllowOrderStatusSync = settings.AllowOrderStatusSync,
            OrderExactStatusId = settings.OrderExactStatusId,
            PreventOrderStatusSyncFromEarlier = settings.PreventOrderStatusSyncFromEarlier,
            PreventOrderStatusSyncToEarlier = settings.PreventOrderStatusSyncToEarlier,
            PreventOrderStatusSyncFromEarlierValues = await GetDateFormatsAsync(settings.PreventOrderStatusSyncFromEarlier),
            PreventOrderStatusSyncToEarlierValues = await GetDateFormatsAsync(settings.PreventOrderStatusSyncToEarlier),
            UpdateOrdersInExactAsCreditInvoice = settings.UpdateOrdersInExactAsCreditInvoice,
            OrderVariationPercentageAcceptance = settings.OrderVariationPercentageAcceptance,
            OrderVariationAmountAcceptance = settings.OrderVariationAmountAcceptance,
            SynchronizeOrderProductQuantityDiscountAsPercentage = settings.SynchronizeOrderProductQuantityDiscountAsPercentage,
            AddSkuToOrderLine = settings.AddSkuToOrderLine,
            OrderLineDescriptionTemplate = settings.OrderLineDescriptionTemplate,
            OpenOrderSyncJobModel = new OpenOrderSyncJobModel(),
            AddOrdersToDepartment = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.AddOrdersToDepartment, storeScope) : null,
            AddPackagingCosts = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.AddPackagingCosts, storeScope) : null,
            AddShippingCosts = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.AddShippingCosts, storeScope) : null,
            SendOrderBackToExact = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.SendOrderBackToExact, storeScope) : null,
            DiscountLineDescriptionTemplate = settings.DiscountLineDescriptionTemplate,
            DiscountLineGLAccount = settings.DiscountLineGLAccount,
            Department = settings.Department,
            PackagingLineStock = settings.PackagingLineStock,
            PackagingLineDescriptionTemplate = settings.PackagingLineDescriptionTemplate,
            PackagingLineGLAccount = settings.PackagingLineGLAccount,
            ShippingLineDescriptionTemplate = settings.ShippingLineDescriptionTemplate,
            ShippingLineGLAccount = settings.ShippingLineGLAccount,
            BalanceFrequency = (int)settings.BalanceFrequency,
            BalanceFrequencyValues = await settings.BalanceFrequency.ToSelectListAsync(),
            CreateBalanceOnDailyBasis = settings.CreateBalanceOnDailyBasis,
            CreateBalanceOnDailyBasisValues = await GetDateFormatsAsync(settings.CreateBalanceOnDailyBasis),
            ProductSync = settings.ProductSync,
            AllowProductSyncUpdates = settings.AllowProductSyncUpdates,
            SetZeroInstockProductsToDisabled = settings.SetZeroInstockProductsToDisabled,
            PreventProductsCreationFromEarlier = settings.PreventProductsCreationFromEarlier,
            PreventProductsCreationFromEarlierValues = await GetDateFormatsAsync(settings.PreventProductsCreationFromEarlier),
            OpenProductSyncJobModel = new OpenProductSyncJobModel(),
            GLRevenueAccount = settings.GLRevenueAccount,
            SalesSegment = settings.SalesSegment,
            ProductDescriptionTemplate = settings.ProductDescriptionTemplate,
            Stock = settings.Stock,
            OnlyDefaultWarehouse = settings.OnlyDefaultWarehouse,
            AutomaticGLAccount = settings.AutomaticGLAccount,
            PaymentMethods = exactPaymentMethods,
            VatCodes = exactVatCodes,
            PaymentCondition = settings.PaymentCondition,
            CurrencySync = settings.CurrencySync,
            ExchangeRatesInExactModel = new ExchangeRatesInExactModel(),
            AutomaticallyCreateExchangeRates = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.AutomaticallyCreateExchangeRates, storeScope) : null,
            CreateMainCurrencyAsBaseInExact = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.CreateMainCurrencyAsBaseInExact, storeScope) : null,
            CurrencySymbolInDescription = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.CurrencySymbolInDescription, storeScope) : null,
            ExchangeRateSync = (int)settings.ExchangeRateSync,
            ExchangeRateSyncValues = await settings.ExchangeRateSync.ToSelectListAsync(),
            OpenExchangeRateSyncJobModel = new OpenExchangeRateSyncJobModel(),
            DeleteStaleExchangeRates = storeOverride ? await _settingService.SettingExistsAsync(settings, entity => entity.DeleteStaleExchangeRates, storeScope) : null,
        };
    }

    private async Task SaveConfigurationAsync(ConfigurationModel model, int storeScope)
    {
        var currentSettings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);

        currentSettings.Enabled = model.Enabled != false && (model.IsConnected || model.Enabled == true);
        currentSettings.BalancedExchangeRate = false;
        currentSettings.DivisionCode = model.DivisionCode;
        currentSettings.Region = model.Region;
        currentSettings.ClientId = model.ClientId;
        currentSettings.ClientSecret = model.ClientSecret;
        currentSettings.OrderDateHandling = EnumFromInt(model.OrderDateHandling, ExactOnlineOrderDateHandling.DateAccordingToOrder);
        currentSettings.OrderDatePrecheckout = model.OrderDatePrecheckout;
        currentSettings.OrderDay = model.OrderDay;
        currentSettings.PayDate = model.PayDate;
        currentSettings.AllowOrderUpdates = model.AllowOrderUpdates is true;
        currentSettings.Prefix = model.Prefix;
        currentSettings.AddOrderToExact = model.AddOrderToExact != false;
        currentSettings.CreateCustomerAtExact = model.CreateCustomerAtExact is true;
        currentSettings.OrderSync = model.OrderSync is int orderSync ? EnumFromInt(orderSync, ExactOnlineOrderSync.Automatic) : ExactOnlineOrderSync.Manually;
        currentSettings.CreateOrdersManually = model.CreateOrdersManually is true;
        currentSettings.CreateOrdersManuallyAfter = model.CreateOrdersManuallyAfter;
        currentSettings.GlAccountDebtor = model.GlAccountDebtor;
        currentSettings.AutoGLAccount = model.AutoGLAccount is true;
        currentSettings.AutomaticallySetGLAccountFromExact = model.AutomaticallySetGLAccountFromExact;
        currentSettings.AutomaticallySetGlAccountPrecheckout = model.AutomaticallySetGlAccountPrecheckout;
        currentSettings.AutomaticallySetVatPercentage = model.AutomaticallySetVatPercentage;
        currentSettings.AutomaticallySetVatPercentagePrecheckout = model.AutomaticallySetVatPercentagePrecheckout;
        currentSettings.AutomaticallyCreateABlockingPayment = model.AutomaticallyCreateABlockingPayment;
        currentSettings.AllowOrderSyncUpdates = model.AllowOrderSyncUpdates is true;
        currentSettings.AllowOrderStatusSync = model.AllowOrderStatusSync is true;
        currentSettings.OrderExactStatusId = model.OrderExactStatusId;
        currentSettings.PreventOrderStatusSyncFromEarlier = model.PreventOrderStatusSyncFromEarlier;
        currentSettings.PreventOrderStatusSyncToEarlier = model.PreventOrderStatusSyncToEarlier;
        currentSettings.UpdateOrdersInExactAsCreditInvoice = model.UpdateOrdersInExactAsCreditInvoice is true;
        currentSettings.OrderVariationPercentageAcceptance = model.OrderVariationPercentageAcceptance;
        currentSettings.OrderVariationAmountAcceptance = model.OrderVariationAmountAcceptance;
        currentSettings.SynchronizeOrderProductQuantityDiscountAsPercentage = model.SynchronizeOrderProductQuantityDiscountAsPercentage is true;
        currentSettings.AddSkuToOrderLine = model.AddSkuToOrderLine is true;
        currentSettings.OrderLineDescriptionTemplate = model.OrderLineDescriptionTemplate;
        currentSettings.AddOrdersToDepartment = model.AddOrdersToDepartment is true;
        currentSettings.AddPackagingCosts = model.AddPackagingCosts is true;
        currentSettings.AddShippingCosts = model.AddShippingCosts is true;
        currentSettings.SendOrderBackToExact = model.SendOrderBackToExact is true;
        currentSettings.DiscountLineDescriptionTemplate = model.DiscountLineDescriptionTemplate;
        currentSettings.DiscountLineGLAccount = model.DiscountLineGLAccount;
        currentSettings.Department = model.Department;
        currentSettings.PackagingLineStock = model.PackagingLineStock is true;
        currentSettings.PackagingLineDescriptionTemplate = model.PackagingLineDescriptionTemplate;
        currentSettings.PackagingLineGLAccount = model.PackagingLineGLAccount;
        currentSettings.ShippingLineDescriptionTemplate = model.ShippingLineDescriptionTemplate;
        currentSettings.ShippingLineGLAccount = model.ShippingLineGLAccount;
        currentSettings.BalanceFrequency = model.BalanceFrequency is int frequencyValue
            ? EnumFromInt(frequencyValue, ExactOnlineBalanceFrequency.Never)
            : ExactOnlineBalanceFrequency.Never;
        currentSettings.CreateBalanceOnDailyBasis = model.CreateBalanceOnDailyBasis;
        currentSettings.ProductSync = model.ProductSync is true;
        currentSettings.AllowProductSyncUpdates = model.AllowProductSyncUpdates is true;
        currentSettings.SetZeroInstockProductsToDisabled = model.SetZeroInstockProductsToDisabled is true;
        currentSettings.PreventProductsCreationFromEarlier = model.PreventProductsCreationFromEarlier;
        currentSettings.GLRevenueAccount = model.GLRevenueAccount;
        currentSettings.SalesSegment = model.SalesSegment;
        currentSettings.ProductDescriptionTemplate = model.ProductDescriptionTemplate;
        currentSettings.Stock = model.Stock;
        currentSettings.OnlyDefaultWarehouse = model.OnlyDefaultWarehouse is true;
        currentSettings.AutomaticGLAccount = model.AutomaticGLAccount is true;
        currentSettings.PaymentCondition = model.PaymentCondition;
        currentSettings.CurrencySync = model.CurrencySync is true;
        currentSettings.AutomaticallyCreateExchangeRates = model.AutomaticallyCreateExchangeRates is true;
        currentSettings.CreateMainCurrencyAsBaseInExact = model.CreateMainCurrencyAsBaseInExact is true;
        currentSettings.CurrencySymbolInDescription = model.CurrencySymbolInDescription is true;
        currentSettings.ExchangeRateSync = model.ExchangeRateSync is int exchangeRateSync
            ? EnumFromInt(exchangeRateSync, ExactOnlineExchangeRateSync.WeekLyOnSunday)
            : ExactOnlineExchangeRateSync.Manually;
        currentSettings.DeleteStaleExchangeRates = model.DeleteStaleExchangeRates is true;

        await _settingService.SaveSettingAsync(currentSettings, storeScope);
    }

    private async Task PrepareCurrencyMappingLookupsAsync()
    {
        var nopCurrencies = await _currencyService.GetAllCurrenciesAsync(true);
        ViewData[PluginConstants.ViewData.CurrencyMappingNopCurrencies] = await ValueTask.FromResult(nopCurrencies
            .OrderBy(currency => currency.DisplayOrder)
            .ThenBy(currency => currency.Name)
            .ToList());

        IList<string> pluginPaymentMethodSystemNames;
        try
        {
            pluginPaymentMethodSystemNames = nopCurrencies
                .Where(currency => !string.IsNullOrWhiteSpace(currency.CurrencyCode))
                .SelectMany(currency => PlatformCurrencyMath.MapCurrencyToPluginPaymentMethodSystemNames(
                    currency.CurrencyCode,
                    System.Array.Empty<string>()))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch
        {
            pluginPaymentMethodSystemNames = System.Array.Empty<string>();
        }

        ViewData[PluginConstants.ViewData.CurrencyMappingPaymentPlugins] = pluginPaymentMethodSystemNames
            .Where(systemName => string.Equals(PlatformCurrencyMath.ExtractIsoCodeFromPluginPaymentMethodSystemName(systemName), "EUR", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        ViewData[PluginConstants.ViewData.CurrencyMappingExactCurrencies] = await ValueTask.FromResult((await _exactOnlineService.GetExactCurrenciesAsync(0))
            .GroupBy(currency => currency.Code, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(currency => currency.Code)
            .ToList());
    }
}
