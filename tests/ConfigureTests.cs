/*
 * Drives the Configure page of the settings controller and the Exact Online service through a
 * scoped test provider, and checks what the page loads, saves and reports. Every GET and POST gets
 * a new controller from the same scope, so each call sees the settings the previous call stored.
 * The tests that talk to Exact start the replacement server first and build their services from
 * it. Store scope is chosen by the admin customer's store-scope attribute, and the next load and
 * save then work on that store.
 */
using MelveVo.Plugin.Misc.ExactOnline.Controllers;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Stores;
using Nop.StandIn;
using Xunit;

namespace MelveVo.Plugin.Misc.ExactOnline.Tests;

/// <summary>The jobs of the Configure page, against the Exact Online replacement.</summary>
public class ConfigureTests
{
    /// <summary>
    /// ActivatorUtilities fills the constructor from the scope's provider, so the controller itself
    /// needs no registration.
    /// </summary>
    private static ExactOnlineSettingsController Controller(TestServices services) =>
        ActivatorUtilities.CreateInstance<ExactOnlineSettingsController>(services.Scope.ServiceProvider);

    /// <summary>
    /// Runs the GET Configure action and casts twice. A result other than a ViewResult, or a model
    /// of another type, throws InvalidCastException and fails the test.
    /// </summary>
    private static async Task<ConfigurationModel> ModelAsync(TestServices services) =>
        (ConfigurationModel)((ViewResult)await Controller(services).Configure()).Model;

    [Fact]
    public async Task Settings_are_saved_for_all_stores_and_as_a_store_override_with_the_excluded_payment_methods()
    {
        using var services = new TestServices();
        await services.SeedStoreAsync();
        // The seeded store has id 1, so this second store gets id 2, which the scope switch below
        // uses.
        await services.InsertAsync(new Store { Name = "Second store", Url = "http://127.0.0.2/" });
        var admin = await services.Get<IWorkContext>().GetCurrentCustomerAsync();

        // No store scope is saved yet, so this save writes the shared values for store 0, as the
        // last check of the test shows.
        var model = await ModelAsync(services);
        model.LogRetentionDays = 12;
        model.MaxUploadAttempts = 4;
        await Controller(services).Configure(model);

        // Sets the admin's store scope to 2, so the next load and save work on the overrides for
        // the second store.
        await services.Get<IGenericAttributeService>().SaveAttributeAsync(admin, StoreContext.StoreScopeAttribute, 2);
        model = await ModelAsync(services);
        // The first two methods come in this order, and the selection below reverses them. The
        // later check then shows that the saved order follows the selection, not the list.
        Assert.Equal(["Payments.CheckMoneyOrder", "Payments.Manual"], model.AvailablePaymentMethods.Select(item => item.Value).Take(2));
        model.SelectedExcludedPaymentMethods = ["Payments.Manual", "Payments.CheckMoneyOrder"];
        // The override flag makes the excluded methods a store-2 value. The checks below expect
        // store 2 to hold them and store 0 to stay empty.
        model.ExcludedPaymentMethods_OverrideForStore = true;
        await Controller(services).Configure(model);

        Assert.Equal(["Payments.Manual", "Payments.CheckMoneyOrder"], (await ModelAsync(services)).SelectedExcludedPaymentMethods);
        var settingService = services.Get<ISettingService>();
        // The selection is stored as one comma-joined string in the order it was chosen.
        Assert.Equal("Payments.Manual,Payments.CheckMoneyOrder", (await settingService.LoadSettingAsync<ExactOnlineSettings>(2)).ExcludedPaymentMethods);
        Assert.True(string.IsNullOrEmpty((await settingService.LoadSettingAsync<ExactOnlineSettings>(0)).ExcludedPaymentMethods));
        // MaxUploadAttempts was only saved in the shared first POST, yet the load for store 2 is
        // expected to return 4 through the shared value.
        Assert.Equal(4, (await settingService.LoadSettingAsync<ExactOnlineSettings>(2)).MaxUploadAttempts);
        Assert.Equal(12, (await settingService.LoadSettingAsync<ExactOnlineSettings>(0)).LogRetentionDays);
    }

    [Fact]
    public async Task Connect_proposes_the_settings_and_test_and_disconnect_report_what_they_did()
    {
        // Declared before the services, so it is disposed after them: the server stops only once
        // the services are gone.
        await using var exact = await ExactReplacement.StartAsync();
        using var services = exact.CreateServices();
        await services.SeedStoreAsync();
        var service = services.Get<IExactOnlineService>();

        var store = await services.Get<IStoreService>().GetStoreByIdAsync(1);
        // Before any connection, a code the replacement never issued must give false as the first
        // value and a non-null message.
        var (refused, error) = await service.CompleteAuthorizationAsync(0, store, "not-a-code");
        Assert.False(refused);
        Assert.NotNull(error);

        // Connecting is expected to fill the shared settings with the user name, the division, and
        // the journal and VAT codes proposed from that division.
        await exact.ConnectAsync(services);
        var settings = await services.Get<ISettingService>().LoadSettingAsync<ExactOnlineSettings>();
        Assert.Equal("Demo User", settings.ConnectedUserName);
        Assert.Equal(ExactReplacement.Division, settings.Division);
        Assert.Equal(("70", "2", "1", "0", "IC"), (settings.SalesJournalCode, settings.VatCodeHigh, settings.VatCodeLow, settings.VatCodeZero, settings.VatCodeIntraCommunityGoods));

        var model = await ModelAsync(services);
        // The page's VAT list contains OSSDE but not 5. Divisions are counted without any entry
        // valued "0", and two remain.
        Assert.Contains(model.AvailableVatCodes, item => item.Value == "OSSDE");
        Assert.DoesNotContain(model.AvailableVatCodes, item => item.Value == "5");
        Assert.Equal(2, model.AvailableDivisions.Count(item => item.Value != "0"));

        // Store 0 is the shared connection that ConnectAsync made.
        var (me, division, callsLeft, testError) = await service.TestConnectionAsync(0);
        Assert.Null(testError);
        Assert.Equal(("Demo User", "Demo Webshop BV"), (me.FullName, division.Description));
        // callsLeft is nullable, so .Value throws if no count came back. The range only requires a
        // positive count below 5000.
        Assert.InRange(callsLeft.Value, 1, 4999);

        var (disconnected, _) = await service.DisconnectAsync(0);
        Assert.True(disconnected);
        Assert.False(await service.IsConnectedAsync(settings, 0));
    }

    [Fact]
    public async Task Standard_items_are_created_from_the_page_shown_selected_and_kept_by_a_save_in_sales_entry_mode()
    {
        await using var exact = await ExactReplacement.StartAsync();
        using var services = exact.CreateServices();
        await services.SeedStoreAsync();
        await exact.ConnectAsync(services);
        var settingService = services.Get<ISettingService>();
        var service = services.Get<IExactOnlineService>();

        // No sales account is in the settings yet, and item creation is expected to fail.
        Assert.False((await service.CreateStandardItemsAsync(0)).Success);

        var model = await ModelAsync(services);
        // The account comes from the posted model, not from a saved setting.
        model.SalesAccountId = "8a1f0c2e-0000-4000-8000-000000008000";
        var result = await Controller(services).CreateStandardItems(model);
        // The action redirects back to Configure and reports through notifications; WEB-PRODUCT
        // must be listed as created.
        Assert.Equal("Configure", Assert.IsType<RedirectToActionResult>(result).ActionName);
        Assert.Contains(services.Get<NotificationService>().Notifications, n => n.Message.Contains("WEB-PRODUCT (created)"));
        model = await ModelAsync(services);
        var itemId = model.GenericProductItemId;
        // The created item's id must be non-empty, offered in the item list and preselected as the
        // generic product item.
        Assert.Contains(model.AvailableItems, item => item.Value == itemId && !string.IsNullOrEmpty(itemId));

        // In sales entry mode, the item list on the reloaded page is expected to shrink to a
        // single entry.
        model.DocumentTypeId = (int)DocumentType.SalesEntry;
        await Controller(services).Configure(model);
        model = await ModelAsync(services);
        Assert.Single(model.AvailableItems);
        // Every item field is blanked before the save in sales invoice mode. The stored generic
        // product item is still expected to hold the created id afterwards.
        model.GenericProductItemId = model.ShippingItemId = model.PaymentFeeItemId = model.DiscountItemId = model.GiftCardItemId = model.RoundingItemId = string.Empty;
        model.DocumentTypeId = (int)DocumentType.SalesInvoice;
        await Controller(services).Configure(model);
        Assert.Equal(itemId, (await settingService.LoadSettingAsync<ExactOnlineSettings>()).GenericProductItemId);

        // A second run still succeeds and reports WEB-ROUNDING as already present rather than
        // creating it again.
        var (again, present) = await service.CreateStandardItemsAsync(0);
        Assert.True(again);
        Assert.Contains("WEB-ROUNDING (already present)", present);
    }
}
