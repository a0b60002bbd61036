/*
 * Registers the Exact Online integration as a nopCommerce misc and widget plugin and manages
 * everything it adds to the store across its lifecycle. Install writes locale resources, default
 * settings, an invoice e-mail template, a widget activation entry and a recurring schedule task,
 * and calls the base install last. Uninstall removes each of those again, plus settings matched by
 * name prefix or key, generic attributes under the plugin prefix and a documents folder. Update
 * compares the stored settings version with 101 and passes the result to the locale update. All
 * three admin order widget zones render through one view component.
 */
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.ExactOnline.Logger;
using Microsoft.AspNetCore.Routing;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.ExactOnline;

/// <summary>
/// Constructor parameters are copied into readonly fields; the widget settings instance is changed
/// in place and then saved by install and uninstall.
/// </summary>
public class ExactOnlinePlugin(EmailAccountSettings emailAccountSettings,
        ILanguageService languageService,
        ILocalizedEntityService localizedEntityService,
        IMessageTemplateService messageTemplateService,
        INopFileProvider fileProvider,
        ISettingService settingService,
        IScheduleTaskService scheduleTaskService,
        IWebHelper webHelper,
        IRepository<Nop.Core.Domain.Common.GenericAttribute> genericAttributeRepository,
        WidgetSettings widgetSettings) : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    #region Fields

    private readonly EmailAccountSettings _emailAccountSettings = emailAccountSettings;
    private readonly ILanguageService _languageService = languageService;
    private readonly ILocalizedEntityService _localizedEntityService = localizedEntityService;
    private readonly IMessageTemplateService _messageTemplateService = messageTemplateService;
    private readonly INopFileProvider _fileProvider = fileProvider;
    private readonly ISettingService _settingService = settingService;
    private readonly IScheduleTaskService _scheduleTaskService = scheduleTaskService;
    private readonly IWebHelper _webHelper = webHelper;
    private readonly IRepository<Nop.Core.Domain.Common.GenericAttribute> _genericAttributeRepository = genericAttributeRepository;
    private readonly WidgetSettings _widgetSettings = widgetSettings;

    #endregion

    #region Private methods

    /// <summary>
    /// Does nothing if a template with the invoice template name already exists, so repeated
    /// installs never create duplicates. Otherwise it inserts the template and stores its subject
    /// and body as localized values for Dutch-culture languages.
    /// </summary>
    private async Task CreateMessageTemplatesAsync()
    {
        // Only the first template with that name is checked; any others are left alone.
        var template = (await _messageTemplateService.GetMessageTemplatesByNameAsync(ExactOnlineDefaults.InvoiceEmailTemplateName))
                        .FirstOrDefault();
        if (template is not null)
            return;

        template = new MessageTemplate
        {
            Name = ExactOnlineDefaults.InvoiceEmailTemplateName,
            Subject = "ExactOnent invoice",
            Body = "Hello <b>%Customer.FullName%</b>,<br />" +
                   "Thank you for your order at %Store.Name%. The invoice can be downloaded below.<br />" +
                   "Best regards,<br />" +
                   "%Store.Name%.",
            IsActive = true,
            EmailAccountId = _emailAccountSettings.DefaultEmailAccountId,
            LimitedToStores = false
        };
        await _messageTemplateService.InsertMessageTemplateAsync(template);

        // The true argument includes hidden languages, so unpublished Dutch languages also get the
        // localized values.
        var languages = await _languageService.GetAllLanguagesAsync(true);

        // Culture matching is a case-insensitive prefix test: "nl-NL" and "nl-BE" match, "en-US"
        // does not. A language with a null culture yields false through the null-coalescing
        // operator and is skipped.
        foreach (var language in languages.Where(language =>
                     language.LanguageCulture?.StartsWith("nl", StringComparison.InvariantCultureIgnoreCase) ?? false))
        {
            // The localized values are the same text as the default fields, keyed by each matching
            // language id.
            await _localizedEntityService.SaveLocalizedValueAsync(template, x => x.Subject, template.Subject, language.Id);
            await _localizedEntityService.SaveLocalizedValueAsync(template, x => x.Body, template.Body, language.Id);
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// No separator is added between the store location and "Admin/", so the URL depends on the
    /// store location ending with a slash.
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return $"{_webHelper.GetStoreLocation()}Admin/ExactOnlineSettings/Configure";
    }

    public Task<IList<string>> GetWidgetZonesAsync()
    {
        // The plugin answers in exactly these three admin zones: the order details block, the
        // order details buttons and the order list buttons.
        return Task.FromResult<IList<string>>(new List<string>
        {
            AdminWidgetZones.OrderDetailsBlock,
            AdminWidgetZones.OrderDetailsButtons,
            AdminWidgetZones.OrderListButtons
        });
    }

    /// <summary>
    /// Every zone maps to the same component type. The zone value only matters for the null check,
    /// which throws ArgumentNullException.
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        ArgumentNullException.ThrowIfNull(widgetZone);
        return typeof(Components.ExactOnlineViewComponent);
    }

    /// <summary>
    /// Keeps the plugin out of the admin widget list while it still renders in its zones.
    /// </summary>
    public bool HideInWidgetList => true;

    /// <summary>
    /// Order matters here. Locale resources and settings come first, then the template, widget
    /// activation and the schedule task. The base install runs last, so a failure in an earlier
    /// step stops before the plugin is marked installed.
    /// </summary>
    public override async Task InstallAsync()
    {
        await InstallLocaleResources.InstallAsync();
        // Version is saved as 101, the same threshold UpdateAsync checks, so a fresh install never
        // takes the update branch. Credentials, ids, account and VAT codes start empty and must be
        // filled in on the configuration page.
        await _settingService.SaveSettingAsync(new ExactOnlineSettings
        {
            Enabled = true,
            Region = Domain.ExactRegion.Netherlands,
            ClientId = string.Empty,
            ClientSecret = string.Empty,
            Division = 0,
            DocumentType = Domain.DocumentType.SalesInvoice,
            ExportTrigger = Domain.ExportTrigger.OrderPaid,
            ExportFromDateUtc = DateTime.UtcNow,
            ExcludedPaymentMethods = string.Empty,
            SkipZeroTotalOrders = false,
            MaxUploadAttempts = 5,
            FinalizeInvoices = true,
            ExactSendsEmail = false,
            InvoiceLayoutId = string.Empty,
            InvoiceDateSource = Domain.InvoiceDateSource.ExportDate,
            ShippingDateSource = Domain.ShippingDateSource.ShippedDate,
            SalesType = Domain.SalesType.Goods,
            DocumentLanguage = Domain.DocumentLanguage.Dutch,
            InvoiceDescription = "Sales Invoice %Order.OrderNumber%",
            InvoiceRemarks = "%Order.OrderGuid%",
            SalesJournalCode = string.Empty,
            PaidPaymentCondition = string.Empty,
            UnpaidPaymentCondition = string.Empty,
            UnitCode = "pcs",
            AttachPdfToEntry = true,
            SalesInvoiceDocumentType = 10,
            ContactMode = Domain.ContactMode.PerCustomer,
            SingleAccountId = string.Empty,
            UseCompanyAsAccountName = true,
            CreateContactPersons = true,
            SyncDeliveryAddress = false,
            ItemSyncMode = Domain.ItemSyncMode.GenericItem,
            ProductKey = Domain.ProductKey.Sku,
            GenericProductItemId = string.Empty,
            ShippingItemId = string.Empty,
            PaymentFeeItemId = string.Empty,
            DiscountItemId = string.Empty,
            GiftCardItemId = string.Empty,
            RoundingItemId = string.Empty,
            SalesAccountId = string.Empty,
            ShippingAccountId = string.Empty,
            PaymentFeeAccountId = string.Empty,
            DiscountAccountId = string.Empty,
            GiftCardAccountId = string.Empty,
            RoundingAccountId = string.Empty,
            VatCodeHigh = string.Empty,
            VatCodeLow = string.Empty,
            VatCodeZero = string.Empty,
            VatCodeIntraCommunityGoods = string.Empty,
            VatCodeIntraCommunityServices = string.Empty,
            VatCodeExport = string.Empty,
            VatCodeExempt = string.Empty,
            UseOss = true,
            SmallBusinessScheme = false,
            MarkOrdersPaid = true,
            SyncRefunds = true,
            VoidCancelledOrders = true,
            SendInvoiceEmail = false,
            AddInvoiceToOrderNotes = true,
            LogMode = Domain.IntegrationLogMode.All,
            LogRetentionDays = 30,
            showDebugInfo = false,
            SerialNumber = string.Empty,
            Version = 101
        });
        await CreateMessageTemplatesAsync();

        // The contains check keeps the system name from being added twice when install runs again.
        if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        // A task is inserted only if none of this type exists. Seconds = 600 makes it run every
        // ten minutes, and StopOnError = false keeps it scheduled after a failure.
        if (await _scheduleTaskService.GetTaskByTypeAsync(ExactOnlineDefaults.TaskType) is null)
        {
            await _scheduleTaskService.InsertTaskAsync(new Nop.Core.Domain.ScheduleTasks.ScheduleTask
            {
                Name = ExactOnlineDefaults.TaskName,
                Seconds = 600,
                Type = ExactOnlineDefaults.TaskType,
                Enabled = true,
                StopOnError = false
            });
        }

        await base.InstallAsync();
    }

    /// <summary>
    /// Reverses install and also removes data the plugin stored at run time. The base uninstall is
    /// kept last.
    /// </summary>
    public override async Task UninstallAsync()
    {
        // Locale resources are removed once for each listed prefix.
        foreach (var prefix in InstallLocaleResources.Prefixes)
            await InstallLocaleResources.UnInstallAsync(prefix);

        var scheduleTask = await _scheduleTaskService.GetTaskByTypeAsync(ExactOnlineDefaults.TaskType);
        if (scheduleTask is not null)
            await _scheduleTaskService.DeleteTaskAsync(scheduleTask);

        if (_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
        {
            _widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
            await _settingService.SaveSettingAsync(_widgetSettings);
        }

        // Deletes every template with the invoice name, not just the first one.
        var messageTemplates = await _messageTemplateService.GetMessageTemplatesByNameAsync(ExactOnlineDefaults.InvoiceEmailTemplateName);
        foreach (var messageTemplate in messageTemplates)
        {
            await _messageTemplateService.DeleteMessageTemplateAsync(messageTemplate);
        }

        await _settingService.DeleteSettingAsync<ExactOnlineSettings>();

        var legacyTokenKeys = new[]
        {
            "exactonent.oauthtokenblob",
            "exactonent.accesstoken",
            "exactonent.refreshtoken"
        };

        // Loads all settings and filters them in memory with case-insensitive matching. It takes
        // names starting with either prefix or equal to one of the three token keys.
        var legacySettings = (await _settingService.GetAllSettingsAsync())
                             .Where(setting =>
                                 setting.Name.StartsWith("exactonent.", StringComparison.InvariantCultureIgnoreCase) ||
                                 setting.Name.StartsWith("foxexact online plugin.", StringComparison.InvariantCultureIgnoreCase) ||
                                 legacyTokenKeys.Contains(setting.Name, StringComparer.InvariantCultureIgnoreCase))
                             .ToList();
        // The bulk delete is skipped when nothing matched.
        if (legacySettings.Any())
            await _settingService.DeleteSettingsAsync(legacySettings);

        // Deletes stored generic attributes whose key starts with the admin page attribute prefix,
        // for all entities.
        await _genericAttributeRepository.DeleteAsync(genericAttribute =>
            genericAttribute.Key.StartsWith(ExactOnlineDefaults.AdminPageAttributePrefix));

        // Any exception while mapping or deleting the documents folder is swallowed, so the
        // remaining uninstall steps and the base uninstall still run.
        try
        {
            var tempDirectory = _fileProvider.MapPath(ExactOnlineDefaults.DocumentsFolder);
            if (_fileProvider.DirectoryExists(tempDirectory))
                _fileProvider.DeleteDirectory(tempDirectory);
        }
        catch
        {
        }

        await base.UninstallAsync();
    }

    /// <summary>
    /// Resolves the setting service from the engine context rather than using the injected field. A
    /// stored version below 101 sets the flag: for example 100 gives true and 101 gives false. The
    /// flag goes to the locale update in either case.
    /// </summary>
    public override async Task UpdateAsync(string currentVersion, string targetVersion)
    {
        ISettingService settingService = EngineContext.Current.Resolve<ISettingService>();
        var settings = await settingService.LoadSettingAsync<ExactOnlineSettings>();
        bool updated = settings.Version < 101;

        await InstallLocaleResources.UpdateAsync(updated);
        if (updated)
        {
            settings.Version = 101;
            // Saves only the Version property for store 0 with cache clearing off. The next line
            // then clears the settings cache explicitly.
            await settingService.SaveSettingAsync<ExactOnlineSettings, int>(settings, x => x.Version, 0, false);
            await settingService.ClearCacheAsync();
        }
        
        // The base update runs after the version bump, with the original version arguments.
        await base.UpdateAsync(currentVersion, targetVersion);
    }
    #endregion
}
