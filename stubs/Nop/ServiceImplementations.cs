// Stand-in for nopCommerce's service implementations: plain working versions over the stand-in's repositories,
// registered by AddNopStandIn for the host example and the tests.
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Text;
using LinqToDB;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Events;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;

namespace Nop.StandIn;

public class NopStandInOptions
{
    public string DataFile { get; set; }
    public string ContentRoot { get; set; }
    public int AdminCustomerId { get; set; } = 1;
    public Dictionary<string, string> PaymentMethods { get; set; } = new();
}

public static class NopStandInServices
{
    /// <summary>Registers the stand-in's services and settings, as nopCommerce does for a plugin.</summary>
    public static IServiceCollection AddNopStandIn(this IServiceCollection services, NopStandInOptions options)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton(options);
        services.AddSingleton(new NopDataSettings(options.DataFile));
        services.AddSingleton<NopMigrationManager>();
        services.AddScoped<NopDataConnection>();
        services.AddScoped(typeof(IRepository<>), typeof(EntityRepository<>));
        services.AddSingleton<IStaticCacheManager, MemoryCacheManager>();
        services.AddSingleton<ILocker, MemoryLocker>();
        services.AddSingleton<INopFileProvider>(new NopFileProvider(options.ContentRoot));
        services.AddSingleton<PluginService>();
        services.AddSingleton<IPluginService>(provider => provider.GetRequiredService<PluginService>());
        services.AddScoped<ISettingService, SettingService>();
        services.AddScoped<IStoreContext, StoreContext>();
        services.AddScoped<IWorkContext, WorkContext>();
        services.AddScoped<IWebHelper, WebHelper>();
        services.AddScoped<IEventPublisher, EventPublisher>();
        services.AddScoped<IStoreService, StoreService>();
        services.AddScoped<IGenericAttributeService, GenericAttributeService>();
        services.AddScoped<OrderService>();
        services.AddScoped<IOrderService>(provider => provider.GetRequiredService<OrderService>());
        services.AddScoped<IOrderProcessingService, OrderProcessingService>();
        services.AddScoped<LookupService>();
        foreach (var type in new[] { typeof(IProductService), typeof(IAddressService), typeof(ICustomerService), typeof(ICountryService),
                     typeof(ICurrencyService), typeof(ILanguageService), typeof(IGiftCardService), typeof(IRewardPointService),
                     typeof(IShipmentService), typeof(IDownloadService), typeof(IEmailAccountService), typeof(IMessageTemplateService),
                     typeof(IScheduleTaskService) })
            services.AddScoped(type, provider => provider.GetRequiredService<LookupService>());
        services.AddScoped<LocalizationService>();
        services.AddScoped<ILocalizationService>(provider => provider.GetRequiredService<LocalizationService>());
        services.AddScoped<ILocalizedEntityService>(provider => provider.GetRequiredService<LocalizationService>());
        services.AddScoped<NotificationService>();
        services.AddScoped<INotificationService>(provider => provider.GetRequiredService<NotificationService>());
        services.AddScoped<Nop.Services.Logging.ILogger, NopLogger>();
        services.AddScoped<IPermissionService, PermissionService>();
        services.AddScoped<IDateTimeHelper, DateTimeHelper>();
        services.AddScoped<IPdfService, PdfService>();
        services.AddScoped<IMessageTokenProvider, MessageTokenProvider>();
        services.AddScoped<IWorkflowMessageService, WorkflowMessageService>();
        services.AddScoped<IPaymentPluginManager, PaymentPluginManager>();
        AddSettings<EmailAccountSettings>(services);
        AddSettings<WidgetSettings>(services);
        AddSettings<CurrencySettings>(services);
        AddSettings<TaxSettings>(services);
        return services;
    }

    private static void AddSettings<T>(IServiceCollection services) where T : class, ISettings, new() =>
        services.AddScoped(provider =>
        {
            var store = provider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult();
            return provider.GetRequiredService<ISettingService>().LoadSettingAsync<T>(store?.Id ?? 0).GetAwaiter().GetResult();
        });
}

/// <summary>Settings as rows of Setting under "settingsclass.property" (lower case), a store's row before store 0's.</summary>
public class SettingService(IRepository<Setting> settingRepository) : ISettingService
{
    private static string GetKey<T>(string propertyName) => $"{typeof(T).Name}.{propertyName}".ToLowerInvariant();

    private static string GetKey<T, TPropType>(Expression<Func<T, TPropType>> keySelector)
    {
        var body = keySelector.Body is UnaryExpression unary ? unary.Operand : keySelector.Body;
        return GetKey<T>(((MemberExpression)body).Member.Name);
    }

    private static string ToText(Type type, object value) => value switch
    {
        null => string.Empty,
        IEnumerable<string> list => string.Join(",", list),
        _ => TypeDescriptor.GetConverter(type).ConvertToInvariantString(value)
    };

    private static object FromText(Type type, string text)
    {
        if (type == typeof(List<string>))
            return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (type == typeof(string))
            return text;
        if (string.IsNullOrEmpty(text) && (!type.IsValueType || Nullable.GetUnderlyingType(type) != null))
            return null;
        var converter = TypeDescriptor.GetConverter(type);
        return converter.CanConvertFrom(typeof(string)) ? converter.ConvertFromInvariantString(text) : null;
    }

    private async Task SetSettingAsync(string key, string value, int storeId)
    {
        var setting = await settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key && s.StoreId == storeId);
        if (setting == null)
            await settingRepository.InsertAsync(new Setting { Name = key, Value = value, StoreId = storeId });
        else
        {
            setting.Value = value;
            await settingRepository.UpdateAsync(setting);
        }
    }

    public async Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new()
    {
        var settings = new T();
        var prefix = typeof(T).Name.ToLowerInvariant() + ".";
        var rows = await settingRepository.Table
            .Where(s => s.Name.StartsWith(prefix) && (s.StoreId == storeId || s.StoreId == 0)).ToListAsync();
        foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
        {
            var key = GetKey<T>(property.Name);
            var row = rows.FirstOrDefault(s => s.Name == key && s.StoreId == storeId) ?? rows.FirstOrDefault(s => s.Name == key && s.StoreId == 0);
            if (row == null)
                continue;
            try
            {
                var value = FromText(property.PropertyType, row.Value);
                if (value != null || !property.PropertyType.IsValueType)
                    property.SetValue(settings, value);
            }
            catch (Exception e) when (e is NotSupportedException or FormatException or ArgumentException)
            {
                // a value that no longer converts keeps the default, as in nopCommerce
            }
        }

        return settings;
    }

    public async Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new()
    {
        foreach (var property in typeof(T).GetProperties().Where(p => p.CanRead && p.CanWrite))
            await SetSettingAsync(GetKey<T>(property.Name), ToText(property.PropertyType, property.GetValue(settings)), storeId);
    }

    public async Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0,
        bool clearCache = true) where T : ISettings, new()
    {
        var value = keySelector.Compile()(settings);
        await SetSettingAsync(GetKey(keySelector), ToText(typeof(TPropType), value), storeId);
    }

    public async Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector,
        bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new()
    {
        if (overrideForStore || storeId == 0)
            await SaveSettingAsync(settings, keySelector, storeId, clearCache);
        else if (storeId > 0)
            await DeleteSettingAsync(settings, keySelector, storeId);
    }

    public async Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        var key = GetKey(keySelector);
        return await settingRepository.Table.AnyAsync(s => s.Name == key && s.StoreId == storeId);
    }

    public async Task<T> GetSettingByKeyAsync<T>(string key, T defaultValue = default, int storeId = 0)
    {
        key = key.Trim().ToLowerInvariant();
        var row = await settingRepository.Table.FirstOrDefaultAsync(s => s.Name == key && s.StoreId == storeId);
        return row == null ? defaultValue : (T)FromText(typeof(T), row.Value);
    }

    public Task SetSettingAsync<T>(string key, T value, int storeId = 0) =>
        SetSettingAsync(key.Trim().ToLowerInvariant(), ToText(typeof(T), value), storeId);

    public async Task DeleteSettingAsync<T>() where T : ISettings, new()
    {
        var prefix = typeof(T).Name.ToLowerInvariant() + ".";
        await settingRepository.DeleteAsync(s => s.Name.StartsWith(prefix));
    }

    public async Task DeleteSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0)
        where T : ISettings, new()
    {
        var key = GetKey(keySelector);
        await settingRepository.DeleteAsync(s => s.Name == key && s.StoreId == storeId);
    }

    public async Task<IList<Setting>> GetAllSettingsAsync() => await settingRepository.Table.OrderBy(s => s.Name).ToListAsync();

    public async Task DeleteSettingsAsync(IList<Setting> settings)
    {
        var ids = settings.Select(s => s.Id).ToArray();
        await settingRepository.DeleteAsync(s => ids.Contains(s.Id));
    }

    /// <summary>
    /// There is no settings cache, so every load reads the Setting table and this does nothing.
    /// nopCommerce clears its cached settings here, and the clearCache arguments above are ignored
    /// for the same reason.
    /// </summary>
    public Task ClearCacheAsync() => Task.CompletedTask;
}

public class StoreService(IRepository<Store> storeRepository) : IStoreService
{
    public async Task<IList<Store>> GetAllStoresAsync() => await storeRepository.Table.OrderBy(s => s.Id).ToListAsync();
    public Task<Store> GetStoreByIdAsync(int storeId) => storeRepository.GetByIdAsync(storeId);
}

/// <summary>The current store is the one whose URL the request uses, else the first; the scope is the admin's choice.</summary>
public class StoreContext(IStoreService storeService, IWorkContext workContext, IGenericAttributeService genericAttributeService,
    IHttpContextAccessor httpContextAccessor) : IStoreContext
{
    public const string StoreScopeAttribute = "AdminAreaStoreScopeConfiguration";

    public async Task<Store> GetCurrentStoreAsync()
    {
        var stores = await storeService.GetAllStoresAsync();
        var host = httpContextAccessor.HttpContext?.Request.Host.Value;
        // The request host is looked for anywhere inside a store's Url. nopCommerce compares it
        // with each store's Hosts list instead. With no request, or no match, the first store by
        // Id is current, and none when there are no stores.
        return stores.FirstOrDefault(store => host != null && store.Url?.Contains(host, StringComparison.OrdinalIgnoreCase) == true)
            ?? stores.FirstOrDefault();
    }

    public async Task<int> GetActiveStoreScopeConfigurationAsync()
    {
        var stores = await storeService.GetAllStoresAsync();
        if (stores.Count < 2)
            return 0;
        var storeId = await genericAttributeService.GetAttributeAsync<int>(await workContext.GetCurrentCustomerAsync(), StoreScopeAttribute);
        return stores.Any(store => store.Id == storeId) ? storeId : 0;
    }
}

/// <summary>One admin, always signed in.</summary>
public class WorkContext(IRepository<Customer> customerRepository, NopStandInOptions options) : IWorkContext
{
    public async Task<Customer> GetCurrentCustomerAsync() =>
        await customerRepository.GetByIdAsync(options.AdminCustomerId) ?? new Customer { Id = options.AdminCustomerId };

    /// <summary>
    /// Always null. nopCommerce returns the vendor the current customer is linked to, when there is
    /// one.
    /// </summary>
    public Task<Vendor> GetCurrentVendorAsync() => Task.FromResult<Vendor>(null);
}

public class WebHelper(IHttpContextAccessor httpContextAccessor, IStoreContext storeContext) : IWebHelper
{
    public string GetStoreLocation(bool? useSsl = null)
    {
        var request = httpContextAccessor.HttpContext?.Request;
        if (request != null)
            return $"{request.Scheme}://{request.Host}{request.PathBase}/";
        var url = storeContext.GetCurrentStoreAsync().GetAwaiter().GetResult()?.Url ?? "http://localhost/";
        return url.EndsWith('/') ? url : url + "/";
    }
}

/// <summary>Publishes an event to every registered IConsumer of it; a failing consumer does not stop the others.</summary>
public class EventPublisher(IServiceProvider serviceProvider, ILogger<EventPublisher> logger) : IEventPublisher
{
    public async Task PublishAsync<TEvent>(TEvent @event)
    {
        foreach (var consumer in serviceProvider.GetServices<IConsumer<TEvent>>())
        {
            try
            {
                await consumer.HandleEventAsync(@event);
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Consumer {Consumer} failed on {Event}", consumer.GetType().Name, typeof(TEvent).Name);
            }
        }
    }
}

public class GenericAttributeService(IRepository<GenericAttribute> attributeRepository) : IGenericAttributeService
{
    public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
    {
        var keyGroup = entity.GetType().Name;
        var attribute = await attributeRepository.Table.FirstOrDefaultAsync(a =>
            a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId);
        if (string.IsNullOrEmpty(attribute?.Value))
            return defaultValue;
        return (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value);
    }

    public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
    {
        var keyGroup = entity.GetType().Name;
        var text = value == null ? null : TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value);
        var attribute = await attributeRepository.Table.FirstOrDefaultAsync(a =>
            a.EntityId == entity.Id && a.KeyGroup == keyGroup && a.Key == key && a.StoreId == storeId);
        if (attribute != null && string.IsNullOrEmpty(text))
            await attributeRepository.DeleteAsync(attribute);
        else if (attribute != null)
        {
            attribute.Value = text;
            attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
            await attributeRepository.UpdateAsync(attribute);
        }
        else if (!string.IsNullOrEmpty(text))
            await attributeRepository.InsertAsync(new GenericAttribute
            {
                EntityId = entity.Id, KeyGroup = keyGroup, Key = key, Value = text, StoreId = storeId,
                CreatedOrUpdatedDateUTC = DateTime.UtcNow
            });
    }
}

public class OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository,
    IRepository<OrderNote> orderNoteRepository) : IOrderService
{
    public Task<Order> GetOrderByIdAsync(int orderId) => orderRepository.GetByIdAsync(orderId);

    public async Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds)
    {
        var orders = await orderRepository.Table.Where(o => orderIds.Contains(o.Id) && !o.Deleted).ToListAsync();
        return orderIds.Select(id => orders.FirstOrDefault(o => o.Id == id)).Where(o => o != null).ToList();
    }

    public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId, bool? isNotReturnable = null, bool? isShipEnabled = null, int vendorId = 0) =>
        await orderItemRepository.Table.Where(item => item.OrderId == orderId).OrderBy(item => item.Id).ToListAsync();

    public async Task<IList<OrderNote>> GetOrderNotesByOrderIdAsync(int orderId, bool? displayToCustomer = null) =>
        await orderNoteRepository.Table
            .Where(note => note.OrderId == orderId && (displayToCustomer == null || note.DisplayToCustomer == displayToCustomer))
            .OrderBy(note => note.CreatedOnUtc).ThenBy(note => note.Id).ToListAsync();

    public Task InsertOrderNoteAsync(OrderNote orderNote) => orderNoteRepository.InsertAsync(orderNote);

    public Task UpdateOrderAsync(Order order) => orderRepository.UpdateAsync(order);

    /// <summary>Reads "rate:amount;rate:amount;" into a sorted dictionary; at least the 0 % rate.</summary>
    public SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr)
    {
        var rates = new SortedDictionary<decimal, decimal>();
        foreach (var line in (taxRatesStr ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var parts = line.Split(':');
            if (parts.Length == 2 &&
                decimal.TryParse(parts[0].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var rate) &&
                decimal.TryParse(parts[1].Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount))
                rates.TryAdd(rate, amount);
        }

        if (rates.Count == 0)
            rates.Add(decimal.Zero, decimal.Zero);
        return rates;
    }

    public async Task<IPagedList<Order>> SearchOrdersAsync(int storeId = 0, int vendorId = 0, int customerId = 0, int productId = 0,
        int affiliateId = 0, int warehouseId = 0, int billingCountryId = 0, string paymentMethodSystemName = null,
        DateTime? createdFromUtc = null, DateTime? createdToUtc = null, List<int> osIds = null, List<int> psIds = null,
        List<int> ssIds = null, string billingPhone = null, string billingEmail = null, string billingLastName = "",
        string orderNotes = null, int pageIndex = 0, int pageSize = int.MaxValue, bool getOnlyTotalCount = false)
    {
        // Only the store, customer, product, payment method, date and status arguments filter.
        // vendorId, affiliateId, warehouseId, billingCountryId, billingPhone, billingEmail,
        // billingLastName and orderNotes are ignored, though nopCommerce filters on each of them.
        var query = orderRepository.Table.Where(o => !o.Deleted);
        if (storeId > 0)
            query = query.Where(o => o.StoreId == storeId);
        if (customerId > 0)
            query = query.Where(o => o.CustomerId == customerId);
        if (productId > 0)
            query = query.Where(o => orderItemRepository.Table.Any(item => item.OrderId == o.Id && item.ProductId == productId));
        if (!string.IsNullOrEmpty(paymentMethodSystemName))
            query = query.Where(o => o.PaymentMethodSystemName == paymentMethodSystemName);
        if (createdFromUtc.HasValue)
            query = query.Where(o => o.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(o => o.CreatedOnUtc <= createdToUtc.Value);
        if (osIds?.Count > 0)
            query = query.Where(o => osIds.Contains(o.OrderStatusId));
        if (psIds?.Count > 0)
            query = query.Where(o => psIds.Contains(o.PaymentStatusId));
        if (ssIds?.Count > 0)
            query = query.Where(o => ssIds.Contains(o.ShippingStatusId));
        return await query.OrderByDescending(o => o.CreatedOnUtc).ThenByDescending(o => o.Id)
            .ToPagedListAsync(pageIndex, pageSize, getOnlyTotalCount);
    }
}

/// <summary>The order changes a shop admin makes, each raising the event nopCommerce raises.</summary>
public class OrderProcessingService(OrderService orderService, IRepository<Shipment> shipmentRepository, IEventPublisher eventPublisher)
    : IOrderProcessingService
{
    private async Task AddNoteAsync(Order order, string note) => await orderService.InsertOrderNoteAsync(new OrderNote
    {
        OrderId = order.Id, Note = note, CreatedOnUtc = DateTime.UtcNow
    });

    private async Task SetOrderStatusAsync(Order order, OrderStatus status)
    {
        var previous = order.OrderStatus;
        if (previous == status)
            return;
        order.OrderStatus = status;
        await orderService.UpdateOrderAsync(order);
        await AddNoteAsync(order, $"Order status has been changed to {status}");
        await eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previous));
    }

    public bool CanMarkOrderAsPaid(Order order) => order.OrderStatus != OrderStatus.Cancelled &&
        order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

    public async Task MarkOrderAsPaidAsync(Order order)
    {
        if (!CanMarkOrderAsPaid(order))
            throw new NopException("You can't mark this order as paid");
        order.PaymentStatus = PaymentStatus.Paid;
        order.PaidDateUtc = DateTime.UtcNow;
        await orderService.UpdateOrderAsync(order);
        await AddNoteAsync(order, "Order has been marked as paid");
        if (order.OrderStatus == OrderStatus.Pending)
            await SetOrderStatusAsync(order, OrderStatus.Processing);
        await eventPublisher.PublishAsync(new OrderPaidEvent(order));
    }

    public async Task ShipAsync(Order order)
    {
        var shipment = new Shipment { OrderId = order.Id, ShippedDateUtc = DateTime.UtcNow, CreatedOnUtc = DateTime.UtcNow };
        await shipmentRepository.InsertAsync(shipment);
        order.ShippingStatus = ShippingStatus.Shipped;
        await orderService.UpdateOrderAsync(order);
        await AddNoteAsync(order, $"Shipment #{shipment.Id} has been sent");
        await eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
    }

    public async Task DeliverAsync(Order order)
    {
        var shipments = await shipmentRepository.Table.Where(s => s.OrderId == order.Id && s.DeliveryDateUtc == null).ToListAsync();
        if (shipments.Count == 0)
            throw new NopException("The order has no shipment to deliver");
        order.ShippingStatus = ShippingStatus.Delivered;
        await orderService.UpdateOrderAsync(order);
        foreach (var shipment in shipments)
        {
            shipment.DeliveryDateUtc = DateTime.UtcNow;
            await shipmentRepository.UpdateAsync(shipment);
            await AddNoteAsync(order, $"Shipment #{shipment.Id} has been delivered");
            await eventPublisher.PublishAsync(new ShipmentDeliveredEvent(shipment));
        }
    }

    public async Task RefundAsync(Order order, decimal amount)
    {
        if (amount <= 0 || order.RefundedAmount + amount > order.OrderTotal)
            throw new NopException("The refund amount is not valid");
        order.RefundedAmount += amount;
        order.PaymentStatus = order.RefundedAmount >= order.OrderTotal ? PaymentStatus.Refunded : PaymentStatus.PartiallyRefunded;
        await orderService.UpdateOrderAsync(order);
        await AddNoteAsync(order, $"Order has been refunded. Amount = {amount.ToString("F2", CultureInfo.InvariantCulture)}");
        await eventPublisher.PublishAsync(new OrderRefundedEvent(order, amount));
    }

    public Task CancelAsync(Order order) => SetOrderStatusAsync(order, OrderStatus.Cancelled);

    public Task CompleteAsync(Order order) => SetOrderStatusAsync(order, OrderStatus.Complete);
}

/// <summary>The plain lookups by id, and the lists and inserts the plugin needs.</summary>
public class LookupService(IServiceProvider provider) : IProductService, IAddressService, ICustomerService, ICountryService,
    ICurrencyService, ILanguageService, IGiftCardService, IRewardPointService, IShipmentService, IDownloadService,
    IEmailAccountService, IMessageTemplateService, IScheduleTaskService
{
    private IRepository<T> Repository<T>() where T : BaseEntity => provider.GetRequiredService<IRepository<T>>();

    public Task<Product> GetProductByIdAsync(int productId) => Repository<Product>().GetByIdAsync(productId);
    /// <summary>
    /// attributesXml is ignored: the product's own SKU is returned. nopCommerce uses the SKU of a
    /// matching attribute combination when there is one. The same holds for the MPN and GTIN below.
    /// </summary>
    public Task<string> FormatSkuAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Sku);
    public Task<string> FormatMpnAsync(Product product, string attributesXml = null) => Task.FromResult(product?.ManufacturerPartNumber);
    public Task<string> FormatGtinAsync(Product product, string attributesXml = null) => Task.FromResult(product?.Gtin);
    public Task<Address> GetAddressByIdAsync(int addressId) => Repository<Address>().GetByIdAsync(addressId);
    public Task<Customer> GetCustomerByIdAsync(int customerId) => Repository<Customer>().GetByIdAsync(customerId);

    public async Task<IList<Country>> GetAllCountriesAsync(int languageId = 0, bool showHidden = false) =>
        await Repository<Country>().Table.Where(c => showHidden || c.Published).OrderBy(c => c.Name).ToListAsync();

    public Task<Country> GetCountryByIdAsync(int countryId) => Repository<Country>().GetByIdAsync(countryId);
    public async Task<IList<Currency>> GetAllCurrenciesAsync(bool showHidden = false, int storeId = 0) =>
        await Repository<Currency>().Table.OrderBy(c => c.DisplayOrder).ToListAsync();
    public Task<Currency> GetCurrencyByIdAsync(int currencyId) => Repository<Currency>().GetByIdAsync(currencyId);

    public async Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0) =>
        await Repository<Language>().Table.Where(l => showHidden || l.Published).OrderBy(l => l.Id).ToListAsync();

    public Task<Language> GetLanguageByIdAsync(int languageId) => Repository<Language>().GetByIdAsync(languageId);
    public Task<GiftCard> GetGiftCardByIdAsync(int giftCardId) => Repository<GiftCard>().GetByIdAsync(giftCardId);

    public async Task<IList<GiftCardUsageHistory>> GetGiftCardUsageHistoryAsync(Order order) =>
        await Repository<GiftCardUsageHistory>().Table.Where(h => h.UsedWithOrderId == order.Id).ToListAsync();

    public Task<RewardPointsHistory> GetRewardPointsHistoryEntryByIdAsync(int rewardPointsHistoryId) =>
        Repository<RewardPointsHistory>().GetByIdAsync(rewardPointsHistoryId);

    public async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, bool? readyForPickup = null, int vendorId = 0) =>
        await Repository<Shipment>().Table
            .Where(s => s.OrderId == orderId && (shipped == null || (s.ShippedDateUtc != null) == shipped.Value))
            .OrderBy(s => s.Id).ToListAsync();

    public Task InsertDownloadAsync(Download download) => Repository<Download>().InsertAsync(download);
    public async Task<IList<EmailAccount>> GetAllEmailAccountsAsync() => await Repository<EmailAccount>().Table.OrderBy(a => a.Id).ToListAsync();
    public Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => Repository<EmailAccount>().GetByIdAsync(emailAccountId);

    public async Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null) =>
        await Repository<MessageTemplate>().Table.Where(t => t.Name == messageTemplateName).OrderBy(t => t.Id).ToListAsync();

    public Task InsertMessageTemplateAsync(MessageTemplate messageTemplate) => Repository<MessageTemplate>().InsertAsync(messageTemplate);
    public Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate) => Repository<MessageTemplate>().DeleteAsync(messageTemplate);

    public Task<ScheduleTask> GetTaskByTypeAsync(string type) =>
        Repository<ScheduleTask>().Table.FirstOrDefaultAsync(t => t.Type == type);

    public Task InsertTaskAsync(ScheduleTask task) => Repository<ScheduleTask>().InsertAsync(task);
    public Task DeleteTaskAsync(ScheduleTask task) => Repository<ScheduleTask>().DeleteAsync(task);
}

/// <summary>Resources of the first language as LocaleStringResource rows; a missing one reads as its key.</summary>
public class LocalizationService(IRepository<LocaleStringResource> resourceRepository, IRepository<Language> languageRepository)
    : ILocalizationService, ILocalizedEntityService
{
    private async Task<int> GetLanguageIdAsync(int? languageId) =>
        languageId is > 0 ? languageId.Value : (await languageRepository.Table.OrderBy(l => l.Id).FirstOrDefaultAsync())?.Id ?? 0;

    public async Task<string> GetResourceAsync(string resourceKey)
    {
        var languageId = await GetLanguageIdAsync(null);
        var name = resourceKey?.Trim().ToLowerInvariant();
        var resource = await resourceRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == name && r.LanguageId == languageId);
        return resource?.ResourceValue ?? resourceKey;
    }

    public async Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct
    {
        var key = $"Enums.{typeof(TEnum)}.{enumValue}";
        var text = await GetResourceAsync(key);
        // languageId is ignored. An enum value with no resource reads as its bare name, such as
        // PartiallyRefunded, where nopCommerce spaces the words apart.
        return text == key ? enumValue.ToString() : text;
    }

    public Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector,
        int? languageId = null, bool returnDefaultValue = true, bool ensureTwoPublishedLanguages = true)
        where TEntity : BaseEntity, ILocalizedEntity => Task.FromResult(keySelector.Compile()(entity));

    public async Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null)
    {
        // With no language id the resources go only to the first language. nopCommerce adds or
        // updates them for every language.
        var language = await GetLanguageIdAsync(languageId);
        foreach (var (key, value) in resources)
        {
            var name = key.Trim().ToLowerInvariant();
            var resource = await resourceRepository.Table.FirstOrDefaultAsync(r => r.ResourceName == name && r.LanguageId == language);
            if (resource == null)
                await resourceRepository.InsertAsync(new LocaleStringResource { LanguageId = language, ResourceName = name, ResourceValue = value });
            else
            {
                resource.ResourceValue = value;
                await resourceRepository.UpdateAsync(resource);
            }
        }
    }

    public async Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null)
    {
        var prefix = resourceNamePrefix.Trim().ToLowerInvariant();
        await resourceRepository.DeleteAsync(r => r.ResourceName.StartsWith(prefix) && (languageId == null || r.LanguageId == languageId));
    }

    public Task SaveLocalizedValueAsync<T>(T entity, Expression<Func<T, string>> keySelector, string localeValue, int languageId)
        where T : BaseEntity, ILocalizedEntity => Task.CompletedTask;
}

/// <summary>Notifications kept for the next page the host shows (TempData "nop.notifications").</summary>
public class NotificationService(IHttpContextAccessor httpContextAccessor, Nop.Services.Logging.ILogger logger) : INotificationService
{
    public const string TempDataKey = "nop.notifications";
    public List<(string Type, string Message)> Notifications { get; } = new();

    private void Add(string type, string message, bool encode)
    {
        message = encode ? System.Net.WebUtility.HtmlEncode(message) : message;
        Notifications.Add((type, message));
        var context = httpContextAccessor.HttpContext;
        if (context == null)
            return;
        var tempData = context.RequestServices.GetRequiredService<ITempDataDictionaryFactory>().GetTempData(context);
        var list = tempData.TryGetValue(TempDataKey, out var stored) && stored is string json
            ? JsonConvert.DeserializeObject<List<string[]>>(json)
            : new List<string[]>();
        list.Add([type, message]);
        tempData[TempDataKey] = JsonConvert.SerializeObject(list);
    }

    /// <summary>
    /// timeout is ignored in all three, and each entry is kept as a [type, message] pair, not
    /// nopCommerce's notification record with its timeout.
    /// </summary>
    public void SuccessNotification(string message, bool encode = true, int timeout = 0) => Add("success", message, encode);
    public void WarningNotification(string message, bool encode = true, int timeout = 0) => Add("warning", message, encode);
    public void ErrorNotification(string message, bool encode = true, int timeout = 0) => Add("error", message, encode);

    public async Task ErrorNotificationAsync(Exception exception, bool logException = true)
    {
        if (logException)
            await logger.ErrorAsync(exception.Message, exception);
        ErrorNotification(exception.Message);
    }
}

public class NopLogger(ILogger<NopLogger> logger) : Nop.Services.Logging.ILogger
{
    public Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
    {
        // Writes only to the host's .NET log, and the customer argument is ignored. nopCommerce
        // stores a Log row in the database.
        logger.LogError(exception, "{Message}", message);
        return Task.CompletedTask;
    }

    public Task WarningAsync(string message, Exception exception = null, Customer customer = null)
    {
        logger.LogWarning(exception, "{Message}", message);
        return Task.CompletedTask;
    }
}

public class PermissionService : IPermissionService
{
    /// <summary>
    /// Every permission is granted. nopCommerce checks the current customer's roles against the
    /// permission.
    /// </summary>
    public Task<bool> AuthorizeAsync(string permissionSystemName) => Task.FromResult(true);
}

/// <summary>The admin's time zone is UTC.</summary>
public class DateTimeHelper : IDateTimeHelper
{
    public Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind) =>
        Task.FromResult(DateTime.SpecifyKind(sourceDateTimeKind == DateTimeKind.Local ? dt.ToUniversalTime() : dt, DateTimeKind.Unspecified));

    public DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone) =>
        TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dt, DateTimeKind.Unspecified), sourceTimeZone);

    public Task<TimeZoneInfo> GetCurrentTimeZoneAsync() => Task.FromResult(TimeZoneInfo.Utc);
}

/// <summary>A one-page PDF listing the order: number, date, items and total.</summary>
public class PdfService(IOrderService orderService, IProductService productService) : IPdfService
{
    public async Task PrintOrderToPdfAsync(Stream stream, Order order, Language language = null, Store store = null, Vendor vendor = null)
    {
        var lines = new List<string> { $"Order #{order.CustomOrderNumber}", $"Date: {order.CreatedOnUtc:yyyy-MM-dd}" };
        foreach (var item in await orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await productService.GetProductByIdAsync(item.ProductId);
            lines.Add(FormattableString.Invariant($"{item.Quantity} x {product?.Name}  {item.PriceInclTax:F2}"));
        }
        lines.Add(FormattableString.Invariant($"Total: {order.OrderTotal:F2}"));
        var bytes = SimplePdf.Create(lines);
        await stream.WriteAsync(bytes);
    }
}

public class MessageTokenProvider(ICustomerService customerService) : IMessageTokenProvider
{
    public Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId)
    {
        tokens.Add(new Token("Store.Name", store?.Name));
        tokens.Add(new Token("Store.URL", store?.Url));
        tokens.Add(new Token("Store.Email", emailAccount?.Email));
        return Task.CompletedTask;
    }

    public Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId, int vendorId = 0)
    {
        tokens.Add(new Token("Order.OrderNumber", order.CustomOrderNumber));
        tokens.Add(new Token("Order.CreatedOn", order.CreatedOnUtc.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        tokens.Add(new Token("Order.OrderTotal", order.OrderTotal.ToString("F2", CultureInfo.InvariantCulture)));
        return Task.CompletedTask;
    }

    public async Task AddCustomerTokensAsync(IList<Token> tokens, int customerId)
    {
        var customer = await customerService.GetCustomerByIdAsync(customerId);
        tokens.Add(new Token("Customer.Email", customer?.Email));
        tokens.Add(new Token("Customer.FullName", $"{customer?.FirstName} {customer?.LastName}".Trim()));
    }
}

/// <summary>"Sends" a message by storing it as a QueuedEmail with its tokens replaced; nothing leaves the machine.</summary>
public class WorkflowMessageService(IRepository<QueuedEmail> queuedEmailRepository) : IWorkflowMessageService
{
    public async Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId,
        IList<Token> tokens, string toEmailAddress, string toName, string attachmentFilePath = null, string attachmentFileName = null,
        string replyToEmailAddress = null, string replyToName = null, string fromEmail = null, string fromName = null, string subject = null)
    {
        string Replace(string text) => tokens.Aggregate(text ?? string.Empty,
            (current, token) => current.Replace($"%{token.Key}%", token.Value?.ToString() ?? string.Empty));

        var email = new QueuedEmail
        {
            To = toEmailAddress, ToName = toName, Subject = Replace(subject ?? messageTemplate.Subject), Body = Replace(messageTemplate.Body),
            AttachmentFilePath = attachmentFilePath, AttachmentFileName = attachmentFileName, CreatedOnUtc = DateTime.UtcNow
        };
        await queuedEmailRepository.InsertAsync(email);
        return email.Id;
    }
}

public class PaymentMethod : BasePlugin, IPaymentMethod;

/// <summary>The payment methods named in the host's configuration, as installed payment plugins.</summary>
public class PaymentPluginManager(NopStandInOptions options) : IPaymentPluginManager
{
    private IEnumerable<IPaymentMethod> All => options.PaymentMethods.Select(method => new PaymentMethod
    {
        PluginDescriptor = new PluginDescriptor { SystemName = method.Key, FriendlyName = method.Value, Installed = true }
    });

    public Task<IList<IPaymentMethod>> LoadAllPluginsAsync(Customer customer = null, int storeId = 0) =>
        Task.FromResult<IList<IPaymentMethod>>(All.ToList());

    public Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName, Customer customer = null, int storeId = 0) =>
        Task.FromResult(All.FirstOrDefault(method => method.PluginDescriptor.SystemName == systemName));
}

/// <summary>The plugins the host found, with the installed ones and the version each was installed with kept in App_Data/installedPlugins.json.</summary>
public class PluginService(NopStandInOptions options) : IPluginService
{
    public List<PluginDescriptor> Descriptors { get; } = new();
    private string InstalledFile => Path.Combine(options.ContentRoot, "App_Data", "installedPlugins.json");

    private Dictionary<string, string> ReadInstalled() => File.Exists(InstalledFile)
        ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(InstalledFile))
        : new Dictionary<string, string>();

    public void Register(PluginDescriptor descriptor)
    {
        descriptor.Installed = ReadInstalled().ContainsKey(descriptor.SystemName);
        Descriptors.Add(descriptor);
    }

    /// <summary>The version recorded when the plugin was installed or last updated; null when it is not installed.</summary>
    public string GetInstalledVersion(PluginDescriptor descriptor) => ReadInstalled().GetValueOrDefault(descriptor.SystemName);

    public void SetInstalled(PluginDescriptor descriptor, bool installed)
    {
        descriptor.Installed = installed;
        var recorded = ReadInstalled();
        if (installed)
            recorded[descriptor.SystemName] = descriptor.Version;
        else
            recorded.Remove(descriptor.SystemName);
        Directory.CreateDirectory(Path.GetDirectoryName(InstalledFile)!);
        File.WriteAllText(InstalledFile, JsonConvert.SerializeObject(recorded));
    }

    public Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName,
        LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly, Customer customer = null, int storeId = 0, string group = null)
        where TPlugin : class, IPlugin =>
        Task.FromResult(Descriptors.FirstOrDefault(d => d.SystemName.Equals(systemName, StringComparison.OrdinalIgnoreCase) &&
            (loadMode == LoadPluginsMode.All || d.Installed == (loadMode == LoadPluginsMode.InstalledOnly))));
}
