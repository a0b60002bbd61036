// Stand-in for nopCommerce's service contracts (Nop.Services.*): the members the plugin calls. The working
// implementations are in ServiceImplementations.cs.
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;

namespace Nop.Services
{
    public static class Extensions
    {
        public static async Task<SelectList> ToSelectListAsync<TEnum>(this TEnum enumObj, bool markCurrentAsSelected = true,
            int[] valuesToExclude = null, bool useLocalization = true) where TEnum : struct
        {
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            var items = new List<SelectListItem>();
            foreach (var value in Enum.GetValues(typeof(TEnum)).Cast<TEnum>())
            {
                var id = Convert.ToInt32(value);
                if (valuesToExclude?.Contains(id) == true)
                    continue;
                // Without localization the text here is the bare enum name as ToString gives it,
                // such as NotYetShipped, while nopCommerce passes that name through
                // CommonHelper.ConvertEnum, which puts spaces between the words.
                var text = useLocalization && localizationService != null
                    ? await localizationService.GetLocalizedEnumAsync(value)
                    : value.ToString();
                items.Add(new SelectListItem(text, id.ToString()));
            }

            return new SelectList(items, nameof(SelectListItem.Value), nameof(SelectListItem.Text),
                markCurrentAsSelected ? Convert.ToInt32(enumObj).ToString() : null);
        }
    }
}

namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<string> FormatSkuAsync(Product product, string attributesXml = null);
        Task<string> FormatMpnAsync(Product product, string attributesXml = null);
        Task<string> FormatGtinAsync(Product product, string attributesXml = null);
    }
}

namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}

namespace Nop.Services.Common
{
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
    }

    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    public interface IMiscPlugin : IPlugin;

    public interface IPdfService
    {
        Task PrintOrderToPdfAsync(Stream stream, Order order, Language language = null, Store store = null, Vendor vendor = null);
    }

    public static class NopCommonDefaults
    {
        public static string PdfFileExtension => ".pdf";
    }
}

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0);
        Task SetSettingAsync<T>(string key, T value, int storeId = 0);
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task<IList<Setting>> GetAllSettingsAsync();
        Task DeleteSettingsAsync(IList<Setting> settings);
        Task ClearCacheAsync();
    }

    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }
}

namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
    }
}

namespace Nop.Services.Directory
{
    public interface ICountryService
    {
        Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false);
        Task<Country> GetCountryByIdAsync(int countryId);
    }

    public interface ICurrencyService
    {
        Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0);
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
    }
}

namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }

    public interface IEventPublisher
    {
        Task PublishAsync<TEvent>(TEvent @event);
    }
}

namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
    }
}

namespace Nop.Services.Localization
{
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
        Task<Language> GetLanguageByIdAsync(int languageId);
    }

    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
            int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
            where TEntity : BaseEntity, ILocalizedEntity;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }

    public interface ILocalizedEntityService
    {
        Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId)
            where T : BaseEntity, ILocalizedEntity;
    }
}

namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
    }
}

namespace Nop.Services.Media
{
    public interface IDownloadService
    {
        Task InsertDownloadAsync(Download download);
    }
}

namespace Nop.Services.Messages
{
    /// <summary>
    /// nopCommerce's Token also takes a third constructor argument and carries a NeverHtmlEncoded
    /// flag, so a token's value can skip HTML encoding; this stub has only the key and the value.
    /// </summary>
    public class Token(string key, object value)
    {
        public string Key { get; } = key;
        public object Value { get; } = value;
    }

    public interface IEmailAccountService
    {
        Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
        Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);
    }

    public interface IMessageTemplateService
    {
        Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null);
        Task InsertMessageTemplateAsync(MessageTemplate messageTemplate);
        Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate);
    }

    public interface IMessageTokenProvider
    {
        Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId);
        Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId, int vendorId = 0);
        Task AddCustomerTokensAsync(IList<Token> tokens, int customerId);
    }

    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true, int timeout = 0);
        void WarningNotification(string message, bool encode = true, int timeout = 0);
        void ErrorNotification(string message, bool encode = true, int timeout = 0);
        Task ErrorNotificationAsync(Exception exception, bool logException = true);
    }

    public interface IWorkflowMessageService
    {
        Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId,
            IList<Token> tokens, string toEmailAddress, string toName, string attachmentFilePath = null,
            string attachmentFileName = null, string replyToEmailAddress = null, string replyToName = null,
            string fromEmail = null, string fromName = null, string subject = null);
    }
}

namespace Nop.Services.Orders
{
    public interface IGiftCardService
    {
        Task<GiftCard> GetGiftCardByIdAsync(int giftCardId);
        Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order);
    }

    public interface IOrderProcessingService
    {
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
    }

    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0);
        Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr);
        Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int vendorId = 0, int customerId = 0, int productId = 0,
            int affiliateId = 0, int warehouseId = 0, int billingCountryId = 0, string paymentMethodSystemName = null,
            DateTime? createdFromUtc = null, DateTime? createdToUtc = null, List<int> osIds = null, List<int> psIds = null,
            List<int> ssIds = null, string billingPhone = null, string billingEmail = null, string billingLastName = "",
            string orderNotes = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false);
    }

    public interface IRewardPointService
    {
        Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId);
    }
}

namespace Nop.Services.Payments
{
    public interface IPaymentMethod : IPlugin;

    public interface IPaymentPluginManager
    {
        Task<IList<IPaymentMethod>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0);
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0);
    }
}

namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        string GetConfigurationPageUrl();
        PluginDescriptor PluginDescriptor { get; set; }
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }

    public abstract class BasePlugin : IPlugin
    {
        public virtual string GetConfigurationPageUrl() => null;
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }

    public enum LoadPluginsMode
    {
        All = 0,
        InstalledOnly = 10,
        NotInstalledOnly = 20
    }

    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Group { get; set; }
        public string Version { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }
    }

    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
            LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0,
            string group = null) where TPlugin : class, IPlugin;
    }
}

namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }

    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task InsertTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }
}

namespace Nop.Services.Security
{
    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }

    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_PLUGINS = "Configuration.ManagePlugins";
            public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
        }

        public static class Orders
        {
            public const string ORDERS_VIEW = "Orders.View";
            public const string ORDERS_CREATE_EDIT_DELETE = "Orders.CreateEditDelete";
        }
    }
}

namespace Nop.Services.Shipping
{
    public interface IShipmentService
    {
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, bool? readyForPickup = null, int vendorId = 0);
    }
}

namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }
}

// Namespaces the plugin imports without using a type from them.
namespace Nop.Services.Affiliates { public class AffiliatesNamespace; }
namespace Nop.Services.ExportImport { public class ExportImportNamespace; }
namespace Nop.Services.Seo { public class SeoNamespace; }
namespace Nop.Services.Shipping.Tracking { public class TrackingNamespace; }
namespace Nop.Services.Tax { public class TaxNamespace; }
