using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.ExactOnline;

/// <summary>
/// Represents plugin constants
/// </summary>
public static class ExactOnlineDefaults
{
    #region Plugin

    /// <summary>
    /// The plugin's system name (plugin.json), also its folder under Plugins/
    /// </summary>
    public const string PluginSystemName = "MelveVo.Misc.ExactOnline";

    #endregion

    #region Task

    /// <summary>
    /// The type of the scheduled task
    /// </summary>
    public const string TaskType = "MelveVo.Plugin.Misc.ExactOnline.ExactOnlineTask";

    /// <summary>
    /// The name of the scheduled task
    /// </summary>
    public const string TaskName = "Exact Online (export orders)";

    #endregion

    #region API

    /// <summary>
    /// The User-Agent sent with every Exact Online request.
    /// </summary>
    public const string UserAgent = "MelveVo-nopCommerce-ExactOnline/1.00";

    /// <summary>
    /// The path of the API version this plugin is built against.
    /// </summary>
    public const string ApiPath = "/api/v1/";

    /// <summary>
    /// The path of the OAuth authorization endpoint.
    /// </summary>
    public const string AuthorizePath = "/api/oauth2/auth";

    /// <summary>
    /// The path of the OAuth token endpoint.
    /// </summary>
    public const string TokenPath = "/api/oauth2/token";

    /// <summary>
    /// The application-relative callback path registered in the Apps center.
    /// </summary>
    public const string CallbackPath = "Admin/ExactOnlineSettings/CallbackAuth";

    /// <summary>
    /// The App Center base URL.
    /// </summary>
    public const string AppCenterUrl = "https://apps.exactonline.com";

    /// <summary>
    /// Seconds after which a request is treated as timed out.
    /// </summary>
    public const int RequestTimeoutSeconds = 60;

    /// <summary>
    /// Maximum attempts per request.
    /// </summary>
    public const int MaxAttemptsPerRequest = 3;

    /// <summary>
    /// Maximum attempts after an HTTP 429 (rate limit) response.
    /// </summary>
    public const int MaxRateLimitAttempts = 3;

    /// <summary>
    /// Assumed access-token lifetime (seconds) when the token response
    /// does not provide one.
    /// </summary>
    public const int DefaultAccessTokenLifetimeSeconds = 600;

    /// <summary>
    /// The client-side refresh window: a token is refreshed when it has
    /// less than this much of its validity left.
    /// </summary>
    public static TimeSpan TokenRefreshWindow => TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long the token refresh lock is held.
    /// </summary>
    public static TimeSpan TokenLockTime => TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long a manual run waits.
    /// </summary>
    public static TimeSpan ManualRunWait => TimeSpan.FromSeconds(60);

    /// <summary>
    /// How long the store lock is held.
    /// </summary>
    public static TimeSpan StoreLockTime => TimeSpan.FromMinutes(10);

    /// <summary>
    /// Maximum wait within the per-minute request limit.
    /// </summary>
    public static TimeSpan MaxMinutelyWait => TimeSpan.FromSeconds(65);

    /// <summary>
    /// Minimum spacing between requests.
    /// </summary>
    public static TimeSpan MinRequestInterval => TimeSpan.FromMilliseconds(1100);

    /// <summary>
    /// The HTTP names the client uses
    /// </summary>
    public static class Http
    {
        public const string UserAgent = ExactOnlineDefaults.UserAgent;
        public const string APIPath = ApiPath;
        public const string JsonMediaType = "application/json";
        public const string MinutelyLimitHeader = "X-RateLimit-Minutely-Limit";
        public const string MinutelyRemainingHeader = "X-RateLimit-Minutely-Remaining";
        public const string MinutelyResetHeader = "X-RateLimit-Minutely-Reset";
        public const string DailyLimitHeader = "X-RateLimit-Limit";
        public const string DailyRemainingHeader = "X-RateLimit-Remaining";
        public const string DailyResetHeader = "X-RateLimit-Reset";
    }

    /// <summary>
    /// The base URL of Exact Online for every region, when the host's configuration sets one
    /// </summary>
    public static string BaseUrlOverride { get; set; }

    /// <summary>
    /// The base URL for a given Exact Online region.
    /// </summary>
    public static string GetRegionBaseUrl(Domain.ExactRegion region) => !string.IsNullOrWhiteSpace(BaseUrlOverride) ? BaseUrlOverride.TrimEnd('/') : region switch
    {
        Domain.ExactRegion.Belgium => "https://start.exactonline.be",
        Domain.ExactRegion.Germany => "https://start.exactonline.de",
        Domain.ExactRegion.UnitedKingdom => "https://start.exactonline.co.uk",
        Domain.ExactRegion.UnitedStates => "https://start.exactonline.com",
        Domain.ExactRegion.Spain => "https://start.exactonline.es",
        Domain.ExactRegion.France => "https://start.exactonline.fr",
        _ => "https://start.exactonline.nl"
    };

    /// <summary>
    /// The API base URL for a region and division.
    /// </summary>
    public static string? GetDivisionUrl(Domain.ExactRegion region, int division)
    {
        if (division <= 0)
            return null;
        return $"{GetRegionBaseUrl(region)}{ApiPath}{division}";
    }

    #endregion

    #region Time zone

    public const string TimeZoneId = "Europe/Amsterdam";

    public const string WindowsTimeZoneId = "W. Europe Standard Time";

    #endregion

    #region Exact Online values

    public const int MaxLineItems = 300;

    public const int MaxDescriptionLength = 60;

    public const int MaxRemarksLength = 1000;

    public const int MaxYourRefLength = 30;

    public const int MaxItemCodeLength = 30;

    public const int MaxEntryFileSize = 5242880;

    public const int MaxLookupPages = 10;

    public const int MaxSyncPages = 20;

    public const int InvoiceStatusDraft = 10;

    public const int InvoiceStatusOpen = 20;

    public const int InvoiceStatusProcessed = 50;

    public const int InvoiceTypeInvoice = 8020;

    public const int InvoiceTypeCreditNote = 8021;

    public const int EntryTypeInvoice = 20;

    public const int EntryTypeCreditNote = 21;

    public const int SalesJournalType = 20;

    public const int DeliveryAddressType = 4;

    public const int DefaultSalesInvoiceDocumentType = 10;

    public const int ReceivableLineType = 20;

    public const int PaymentTermStatusMatched = 50;

    public const string ProductItemCode = "WEB-PRODUCT";

    public const string ShippingItemCode = "WEB-SHIPPING";

    public const string PaymentFeeItemCode = "WEB-FEE";

    public const string DiscountItemCode = "WEB-DISCOUNT";

    public const string GiftCardItemCode = "WEB-GIFTCARD";

    public const string RoundingItemCode = "WEB-ROUNDING";

    #endregion

    #region Limits and thresholds

    /// <summary>
    /// Absolute rounding tolerance for invoice reconciliation, in the
    /// invoice currency.
    /// </summary>
    public static readonly decimal RoundingTolerance = 0.05m;

    /// <summary>
    /// Maximum accepted rounding adjustment.
    /// </summary>
    public static readonly decimal MaxAdjustment = 1.00m;

    /// <summary>
    /// Tolerance for unit-price reconciliation, in the invoice currency.
    /// </summary>
    public static readonly decimal RateTolerance = 0.5m;

    /// <summary>
    /// ISO 3166-1 alpha-2 codes of EU member states.
    /// </summary>
    public static IReadOnlyCollection<string> EuCountries { get; } =
        new HashSet<string>(StringComparer.InvariantCultureIgnoreCase)
        {
            "AT", "BE", "BG", "CY", "CZ", "DE", "DK", "EE", "ES", "FI",
            "FR", "GR", "HR", "HU", "IE", "IT", "LT", "LU", "LV", "MT",
            "NL", "PL", "PT", "RO", "SE", "SI", "SK"
        };

    /// <summary>
    /// Retry intervals: 5 minutes, 15 minutes, 30 minutes, 1 hour,
    /// 2 hours, 4 hours, 8 hours, 12 hours, 24 hours.
    /// </summary>
    public static TimeSpan[] RetryDelays { get; } =
    {
        TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15),
        TimeSpan.FromMinutes(30),
        TimeSpan.FromHours(1),
        TimeSpan.FromHours(2),
        TimeSpan.FromHours(4),
        TimeSpan.FromHours(8),
        TimeSpan.FromHours(12),
        TimeSpan.FromHours(24)
    };

    /// <summary>
    /// Retry window, in days, for a failed upload.
    /// </summary>
    public const int UploadRecoveryDays = 30;

    /// <summary>
    /// Page size used when scanning orders.
    /// </summary>
    public const int ScanPageSize = 200;

    /// <summary>
    /// Size of one queue batch.
    /// </summary>
    public const int QueueBatchSize = 50;

    /// <summary>
    /// Maximum length of any Exact identifier stored locally.
    /// </summary>
    public const int MaxIdLength = 100;

    /// <summary>
    /// Maximum length of any Exact account number or code.
    /// </summary>
    public const int MaxNumberLength = 100;

    /// <summary>
    /// Maximum length of a captured province or state name.
    /// </summary>
    public const int MaxStateNameLength = 200;

    /// <summary>
    /// Maximum length of the diagnostic detail retained on a queue or log
    /// row.
    /// </summary>
    public const int MaxLoggedDetailsLength = 100000;

    #endregion

    #region Miscellaneous

    public const string OrderNotePrefix = "Exact Online.";

    public const string ReferenceSeparator = "/";

    public const string StoreLockPrefix = "MelveVo.ExactOnline.StoreLock";

    /// <summary>
    /// The VAT transaction type of a purchase-only VAT code
    /// </summary>
    public const string PurchaseVatTransactionType = "P";

    public const int SyncTimestampAttempts = 3;

    public const int ListCacheMinutes = 60;

    public const int MarkPaidRetryDays = 7;

    public const int MarkPaidRetryBatchSize = 20;

    public const int StatusCheckInitialDays = 30;

    public const string ViewsPath = "~/Plugins/" + PluginSystemName + "/Views/";

    public const string LogListViewName = "Log.List.cshtml";

    public const string LogViewName = "Log.View.cshtml";

    public const string InvoiceEmailTemplateName = "MelveVo.ExactOnline.InvoiceCustomerNotification";

    public const string DocumentsFolder = "~/App_Data/MelveVo.ExactOnline/";

    public const int DocumentFileRetentionDays = 7;

    #endregion

    #region Texts

    public static class Resources
    {
        public const string ValidationDivisionRequired = "Plugins.MelveVo.ExactOnline.Configuration.Validation.DivisionRequired";
        public const string ValidationSalesJournalRequired = "Plugins.MelveVo.ExactOnline.Configuration.Validation.SalesJournalRequired";
        public const string ValidationSalesAccountRequired = "Plugins.MelveVo.ExactOnline.Configuration.Validation.SalesAccountRequired";
        public const string ValidationVatCodesRequired = "Plugins.MelveVo.ExactOnline.Configuration.Validation.VatCodesRequired";
        public const string ValidationGenericProductItemRequired = "Plugins.MelveVo.ExactOnline.Configuration.Validation.GenericProductItemRequired";
        public const string SmallBusinessSchemeNote = "Plugins.MelveVo.ExactOnline.Configuration.Validation.SmallBusinessSchemeNote";
        public const string FinalizeInvoicesSalesWarning = "Plugins.MelveVo.ExactOnline.Configuration.Validation.FinalizeInvoicesSalesWarning";
        public const string ValidationDuplicateEmail = "Plugins.MelveVo.ExactOnline.Configuration.Validation.DuplicateEmail";
        public const string ValidationCurrencyMismatch = "Plugins.MelveVo.ExactOnline.Configuration.Validation.CurrencyMismatch";
        public const string ValidationDailyLimit = "Plugins.MelveVo.ExactOnline.Configuration.Validation.DailyLimit";
        public const string ValidationCredentialsChanged = "Plugins.MelveVo.ExactOnline.Configuration.Validation.CredentialsChanged";
        public const string InvoiceEmailDisabled = "Plugins.MelveVo.ExactOnline.Configuration.Validation.InvoiceEmailDisabled";

        public static class Messages
        {
            public const string CreditNote = Services.ExactDocumentTexts.CreditNotePdf;
            public const string CreditNoteNoDocument = "Exact has no document for this credit note.";
            public const string CreditNoteNotBooked = "The credit note is not booked in Exact yet.";
            public const string CreditNoteNotFound = "The credit note is not found.";
            public const string DocumentNotCreditNote = "The refund has no credit note in Exact.";
            public const string DocumentNotInvoice = "The order has no sales invoice in Exact.";
            public const string DocumentNotProcessed = "The invoice is not processed in Exact yet.";
            public const string EmailFailedPrefix = "The invoice e-mail could not be queued: ";
            public const string EmailQueued = "invoice e-mail queued";
            public const string InvoiceNotFound = "The order has not been exported to Exact.";
            public const string NotConnected = "The plugin is not connected to Exact Online.";
            public const string OrderNoteInvoiceAdded = "invoice added to the order notes";
            public const string OrderNoteInvoiceFormat = "Invoice {0}";
            public const string PdfNotProcessed = "The invoice is not processed in Exact yet, so it has no PDF.";
            public const string PdfRetrieveError = "The invoice PDF could not be retrieved: ";
            public const string RetrievingCreditNoteError = "The credit note PDF could not be retrieved.";
            public const string RetrievingCreditNoteStatusError = "The credit note status could not be retrieved.";
            public const string RunAlreadyStarted = "The orders of this store are being exported, try again in a minute.";
            public const string StatusCompleted = "document completed:";
            public const string StatusDeletedManual = "The invoice was deleted in Exact.";
        }

        public static class Prefixes
        {
            public const string InvoicePrefix = "Invoice";
            public const string OrderIdPrefix = "Order id";
            public const string OrderNumberPrefix = "order";
        }
    }

    #endregion

    #region Attribute and setting names

    public const string HideOrderBlockAttribute = "ZENDATRAExactOnlinePage.HideOrderBlock";

    public const string HideSyncSearchBlockAttribute = "ZENDATRAExactOnlinePage.HideSyncSearchBlock";

    public const string HideLogSearchBlockAttribute = "ZENDATRAExactOnlinePage.HideLogSearchBlock";

    public const string OAuthStateAttribute = "ZENDATRAExactOnlinePage.OAuthState";

    public const string AdminPageAttributePrefix = "ZENDATRAExactOnlinePage";

    public const string SyncTimestampSettingPrefix = "ExactOnlineSettings.SyncTimestamp.";

    public const string DailyLimitSettingPrefix = "ExactOnlineSettings.DailyLimitReset.";

    public const string RefreshTokenStateName = "ExactOnlineSettings.RefreshToken";

    public const string AccessTokenStateName = "ExactOnlineSettings.AccessToken";

    public const string AccessTokenExpiresOnUtcStateName = "ExactOnlineSettings.AccessTokenExpiresOnUtc";

    public const string LegacySettingsImportedStateName = "ExactOnlineState.LegacySettingsImported";

    #endregion
}
