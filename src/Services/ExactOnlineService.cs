using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Infrastructure.Cache;
using MelveVo.Plugin.Misc.ExactOnline.Logger;
using Nop.Core.Caching;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Stores;
using System.Linq.Expressions;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Exact Online business logic
/// </summary>
public partial class ExactOnlineService(EmailAccountSettings emailAccountSettings,
    ExactHttpClient exactHttpClient,
    ExactInvoiceBuilder invoiceBuilder,
    ZENDATRALogger zendatraLogger,
    IAddressService addressService,
    ICustomerService customerService,
    IDownloadService downloadService,
    IEmailAccountService emailAccountService,
    IExactLogService logService,
    IExactOnlineStateService stateService,
    IExactOrderSyncService orderSyncService,
    ILanguageService languageService,
    ILocalizationService localizationService,
    ILocker locker,
    ILogger logger,
    IMessageTemplateService messageTemplateService,
    IMessageTokenProvider messageTokenProvider,
    INopFileProvider fileProvider,
    IOrderProcessingService orderProcessingService,
    IOrderService orderService,
    IPdfService pdfService,
    ISettingService settingService,
    IStaticCacheManager staticCacheManager,
    IStoreService storeService,
    IWorkflowMessageService workflowMessageService,
    TestDataPlugin vsn) : IExactOnlineService
{
    #region Fields

    protected const string StoreBusyMessage = "The orders of this store are being exported by the scheduled task (or by another server), try again in a minute.";
    protected const string DeletedStatus = "deleted";

    private bool? _isDebug;

    private readonly ExactHttpClient _exactHttpClient = exactHttpClient;
    private readonly ExactInvoiceBuilder _invoiceBuilder = invoiceBuilder;
    private readonly IExactLogService _logService = logService;
    private readonly IExactOrderSyncService _orderSyncService = orderSyncService;
    private readonly IExactOnlineStateService _stateService = stateService;
    private readonly IStaticCacheManager _staticCacheManager = staticCacheManager;
    private readonly ISettingService _settingService = settingService;
    private readonly IOrderService _orderService = orderService;
    private readonly IStoreService _storeService = storeService;
    private readonly INopFileProvider _fileProvider = fileProvider;
    private readonly ILogger _logger = logger;
    private readonly ILocalizationService _localizationService = localizationService;
    private readonly ILanguageService _languageService = languageService;
    private readonly IPdfService _pdfService = pdfService;
    private readonly IDownloadService _downloadService = downloadService;
    private readonly IOrderProcessingService _orderProcessingService = orderProcessingService;
    private readonly IMessageTemplateService _messageTemplateService = messageTemplateService;
    private readonly IMessageTokenProvider _messageTokenProvider = messageTokenProvider;
    private readonly IEmailAccountService _emailAccountService = emailAccountService;
    private readonly EmailAccountSettings _emailAccountSettings = emailAccountSettings;
    private readonly IWorkflowMessageService _workflowMessageService = workflowMessageService;
    private readonly IAddressService _addressService = addressService;
    private readonly ICustomerService _customerService = customerService;

    #endregion

    #region Private methods

    /// <summary>
    /// Records a plugin log entry — but only when debug logging is enabled in the settings
    /// </summary>
    protected async Task LogMessageAsync(string message)
    {
        _isDebug ??= (await _settingService.LoadSettingAsync<ExactOnlineSettings>()).showDebugInfo;

        if ((bool)_isDebug)
            await zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// The in-process lock of a store's order sync
    /// </summary>
    protected static SemaphoreSlim GetStoreLock(int storeId)
    {
        return _orderLocks.GetOrAdd(storeId, _ => new SemaphoreSlim(1, 1));
    }

    /// <summary>
    /// Performs the action inside the store's distributed lock.
    /// The manual 'run now' (<paramref name="waitForRun" />) keeps retrying until the lease is free or the wait time has passed, instead of failing at once.
    /// </summary>
    /// <returns>True if the action was performed; false if the store's orders are busy.</returns>
    protected virtual async Task<bool> RunWithStoreLockAsync(int storeId, bool waitForRun, Func<Task> action)
    {
        var deadline = DateTime.UtcNow.Add(ExactOnlineDefaults.ManualRunWait);

        while (true)
        {
            if (await locker.PerformActionWithLockAsync($"{ExactOnlineDefaults.StoreLockPrefix}.{storeId}", ExactOnlineDefaults.StoreLockTime, action))
                return true;

            if (!waitForRun || DateTime.UtcNow >= deadline)
                return false;

            await Task.Delay(TimeSpan.FromSeconds(2));
        }
    }

    /// <summary>
    /// The license message when the license has expired; null otherwise
    /// </summary>
    protected async Task<string> CheckLicenseAsync()
    {
        var licenseStatus = await vsn.GetLicenseStatusAsync();
        if (licenseStatus is LicenseStatus.Expired or LicenseStatus.TrialExpired)
        {
            var message = await vsn.GetMessageAboutLicenceAsync();
            return string.IsNullOrWhiteSpace(message) ? "The plugin is working in test mode. This message will not appear in full version." : message;
        }

        return null;
    }

    /// <summary>
    /// Records a remark on the order
    /// </summary>
    /// <returns>The id of the created remark (0 when it could not be created).</returns>
    protected async Task<int> AddOrderNoteAsync(int orderId, string note, bool displayToCustomer = false, int downloadId = 0)
    {
        try
        {
            var orderNote = new OrderNote
            {
                OrderId = orderId,
                Note = displayToCustomer ? note : $"{ExactOnlineDefaults.OrderNotePrefix} {note}", // a remark visible to the customer carries no marker
                DisplayToCustomer = displayToCustomer,
                DownloadId = downloadId,
                CreatedOnUtc = DateTime.UtcNow
            };

            await _orderService.InsertOrderNoteAsync(orderNote);

            return orderNote.Id;
        }
        catch (Exception error)
        {
            await LogMessageAsync($"**It is not possible to note on order {orderId}, details: {error.Message}");
            return 0;
        }
    }

    /// <summary>
    /// The store scope the given setting was overridden for, or 0 when it is not overridden there
    /// (or when no store is at hand)
    /// </summary>
    protected async Task<int> GetSettingStoreAsync<TPropType>(ExactOnlineSettings settings, Expression<Func<ExactOnlineSettings, TPropType>> keySelector, int storeId)
    {
        var storeScope = storeId > 0 && await _settingService.SettingExistsAsync(settings, keySelector, storeId) ? storeId : 0;

        return storeScope;
    }

    /// <summary>
    /// Saves the tokens into the token record that serves the store
    /// </summary>
    protected virtual async Task SaveTokensAsync(int storeId, string refreshToken, string accessToken, DateTime expiresOnUtc)
    {
        var tokenStoreId = await _stateService.GetTokenStoreIdAsync(storeId);

        await _stateService.SaveTokensAsync(tokenStoreId, refreshToken, accessToken, expiresOnUtc);
    }

    /// <summary>
    /// Loads the tokens of the store again —
    /// used by the connection to pick up refreshes done elsewhere
    /// </summary>
    protected virtual Task<(string refreshToken, string accessToken, DateTime? expiresOnUtc)> ReloadTokensAsync(int storeId)
    {
        return _stateService.GetTokensAsync(storeId);
    }

    /// <summary>
    /// Loads a reference list from cache or from Exact.
    /// A result cut off by the API limit is cached too, but logged with a warning.
    /// </summary>
    protected virtual async Task<(IList<T> items, string error, bool transient, DateTime? retryAt)> LoadCachedListAsync<T>(ExactOnlineSettings settings, int storeId, CacheKey cacheKey,
        Func<ExactConnection, Task<ExactResponse<List<T>>>> request, ExactConnection connection = null)
    {
        // not linked yet or no administration chosen
        if (settings.Division <= 0 || !(connection?.CanAuthorize ?? await IsConnectedAsync(settings, storeId)))
            return (new List<T>(), null, false, null);

        var key = _staticCacheManager.PrepareKeyForDefaultCache(cacheKey, ExactHttpClient.GetHash(settings.ClientId), settings.Division);
        key.CacheTime = 60;

        var cached = await _staticCacheManager.GetAsync(key, default(List<T>));
        if (cached is not null)
            return (cached, null, false, null);

        connection ??= await CreateConnectionAsync(settings, storeId);

        var response = await request(connection);
        if (!response.IsSuccess)
            return (new List<T>(), response.Error, response.IsConnectionProblem, response.RetryAtUtc);

        var items = response.Data ?? new List<T>();

        await _staticCacheManager.SetAsync(key, items);

        if (!response.IsComplete)
            await _logService.LogAsync(settings, storeId, ExactLogType.Connection, ExactLogLevel.Warning,
                $"{cacheKey.Key} — {settings.Division}: {items.Count} records were fetched, but the list is cut off by the API limit — more recent administrations may be missing.");

        return (items, null, false, null);
    }

    /// <summary>
    /// Loads a reference list from cache or from Exact
    /// </summary>
    protected virtual async Task<(IList<T> items, string error)> GetCachedListAsync<T>(ExactOnlineSettings settings, int storeId, CacheKey cacheKey,
        Func<ExactConnection, Task<ExactResponse<List<T>>>> request)
    {
        var (items, error, _, _) = await LoadCachedListAsync(settings, storeId, cacheKey, request);

        return (items, error);
    }

    #endregion

    #region Utilities

    /// <summary>
    /// The VAT codes usable on a sales invoice or a credit note:
    /// not blocked, with a code, not a purchase VAT code and not an OSS code
    /// </summary>
    protected static List<ExactVatCode> GetSalesVatCodes(IList<ExactVatCode> vatCodes)
    {
        return vatCodes
            .Where(IsSalesVatCode)
            .Where(code => string.IsNullOrWhiteSpace(code.OssCountry)) // no OSS codes
            .ToList();
    }

    /// <summary>
    /// A VAT code usable on sales documents: not blocked, with a code, not a purchase VAT code
    /// </summary>
    public static bool IsSalesVatCode(ExactVatCode code)
    {
        return !code.IsBlocked.GetValueOrDefault() && !string.IsNullOrWhiteSpace(code.Code)
            && !string.Equals(code.VATTransactionType?.Trim(), ExactOnlineDefaults.PurchaseVatTransactionType, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>
    /// Is the described reason among the given words (e.g. "reverse charge")?
    /// </summary>
    protected static bool DescriptionHas(ExactVatCode code, params string[] words)
    {
        return words.Any(word => code.Description?.Contains(word, StringComparison.InvariantCultureIgnoreCase) ?? false);
    }

    #endregion

    #region Connection

    /// <summary>
    /// Whether the app credentials are set and a refresh token is stored for the store
    /// </summary>
    public virtual async Task<bool> IsConnectedAsync(ExactOnlineSettings settings, int storeId)
    {
        if (settings is null || string.IsNullOrWhiteSpace(settings.ClientId) || string.IsNullOrWhiteSpace(settings.ClientSecret))
            return false;

        var (refreshToken, _, _) = await _stateService.GetTokensAsync(storeId);

        return !string.IsNullOrWhiteSpace(refreshToken);
    }

    /// <summary>
    /// Whether the plugin is enabled, an administration is chosen and the account is connected
    /// </summary>
    public virtual async Task<bool> IsEnabledAndConfiguredAsync(ExactOnlineSettings settings, int storeId)
    {
        return (settings?.Enabled ?? false) && settings.Division > 0 && await IsConnectedAsync(settings, storeId);
    }

    /// <summary>
    /// Creates the connection of the store with its stored tokens
    /// </summary>
    public virtual async Task<ExactConnection> CreateConnectionAsync(ExactOnlineSettings settings, int storeId)
    {
        var (refreshToken, accessToken, expiresOnUtc) = await _stateService.GetTokensAsync(storeId);

        return new ExactConnection
        {
            StoreId = storeId,
            Region = settings.Region,
            ClientId = settings.ClientId?.Trim(),
            ClientSecret = settings.ClientSecret?.Trim(),
            RefreshToken = refreshToken?.Trim(),
            AccessToken = accessToken?.Trim(),
            AccessTokenExpiresOnUtc = expiresOnUtc,
            Division = settings.Division,
            SaveTokensAsync = (newRefreshToken, newAccessToken, newExpiresOnUtc) => SaveTokensAsync(storeId, newRefreshToken, newAccessToken, newExpiresOnUtc),
            ReloadTokensAsync = () => ReloadTokensAsync(storeId)
        };
    }

    #endregion

    #region OAuth

    /// <summary>
    /// The OAuth callback URL an Exact app has to list as a redirect target —
    /// the store's URL plus the connector's callback path.
    /// </summary>
    public virtual string GetRedirectUri(Store store)
    {
        var url = store?.Url?.Trim() ?? string.Empty;
        if (!url.EndsWith('/'))
            url += '/';

        return url + ExactOnlineDefaults.CallbackPath;
    }

    #endregion

    #region Connection probes

    /// <summary>
    /// The active administrations of the connected Exact account (cached per client account and store)
    /// </summary>
    public virtual async Task<(IList<ExactDivision> Divisions, string Error)> GetDivisionsAsync(ExactOnlineSettings settings, int storeId)
    {
        if (!await IsConnectedAsync(settings, storeId))
            return (new List<ExactDivision>(), null);

        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ExactCacheKeys.DivisionsCacheKey, ExactHttpClient.GetHash(settings.ClientId), storeId);
        cacheKey.CacheTime = 60;

        var cached = await _staticCacheManager.GetAsync(cacheKey, default(List<ExactDivision>));
        if (cached is not null)
            return (cached, null);

        var connection = await CreateConnectionAsync(settings, storeId);

        // when no administration is preset yet, probe with the current administration
        // of the signed-in account instead
        var division = settings.Division;
        if (division <= 0)
        {
            var me = await _exactHttpClient.GetMeAsync(connection);
            if (!me.IsSuccess || me.Data?.CurrentDivision is null)
                return (new List<ExactDivision>(), me.Error ?? "Unable to get the current administration for the connected Exact account.");

            division = me.Data.CurrentDivision.Value;
        }

        var response = await _exactHttpClient.GetDivisionsAsync(connection, division);
        if (!response.IsSuccess)
            return (new List<ExactDivision>(), response.Error);

        var divisions = (response.Data ?? new List<ExactDivision>())
            .Where(item => item.Status is null or 1) // active administrations only
            .OrderBy(item => item.Description)
            .ToList();

        await _staticCacheManager.SetAsync(cacheKey, divisions);

        return (divisions, null);
    }

    #endregion
}
