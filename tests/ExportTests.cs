/*
 * Runs the order export end to end against the Exact Online replacement, starting from the
 * order-paid event, the scheduled task, the manual run on the settings controller and direct
 * service calls. Each test calls PrepareAsync first: it seeds the store, connects it, marks the
 * plugin installed and saves the export settings, which each test may adjust. ExactRowsAsync reads
 * the replacement's stored data, so assertions see the documents held in Exact and not only the
 * plugin's sync records.
 */
using MelveVo.Plugin.Misc.ExactOnline.Controllers;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.StandIn;
using Xunit;

namespace MelveVo.Plugin.Misc.ExactOnline.Tests;

/// <summary>The starts of the export, against the Exact Online replacement.</summary>
public class ExportTests
{
    /// <summary>A connected store with the revenue account and the export date set; the plugin counted as installed.</summary>
    private static async Task<ExactOnlineSettings> PrepareAsync(ExactReplacement exact, TestServices services, Action<ExactOnlineSettings> change = null)
    {
        await services.SeedStoreAsync();
        await exact.ConnectAsync(services);
        // The descriptor carries the plugin's system name, so lookups by that name find it
        // installed.
        var descriptor = new PluginDescriptor { SystemName = PluginLog.SystemName };
        services.Get<PluginService>().Register(descriptor);
        services.Get<PluginService>().SetInstalled(descriptor, true);
        var settingService = services.Get<ISettingService>();
        var settings = await settingService.LoadSettingAsync<ExactOnlineSettings>();
        settings.SalesAccountId = "8a1f0c2e-0000-4000-8000-000000008000";
        settings.ExportFromDateUtc = new DateTime(2026, 11, 1);
        settings.ExportTrigger = ExportTrigger.OrderPaid;
        settings.FinalizeInvoices = true;
        settings.MaxUploadAttempts = 5;
        // The test's change runs after the defaults and before the save, so it can override any of
        // them.
        change?.Invoke(settings);
        await settingService.SaveSettingAsync(settings);
        return settings;
    }

    /// <summary>
    /// Fetches the stored data for the test division and returns one named set. A set that is
    /// absent gives null.
    /// </summary>
    private static async Task<JArray> ExactRowsAsync(ExactReplacement exact, string set) =>
        (JArray)JObject.Parse(await exact.Http.GetStringAsync($"{exact.BaseUrl}/manual/data/{ExactReplacement.Division}"))[set];

    [Fact]
    public async Task An_order_paid_event_queues_the_order_and_the_scheduled_task_exports_it_once()
    {
        await using var exact = await ExactReplacement.StartAsync();
        using var services = exact.CreateServices();
        await PrepareAsync(exact, services);
        Assert.True((await services.Get<IExactOnlineService>().CreateStandardItemsAsync(0)).Success);
        var order = await services.InsertDutchOrderAsync();

        // The event only queues the order: its record is Pending with source Event.
        await services.Get<IEventPublisher>().PublishAsync(new OrderPaidEvent(order));
        var record = await services.Get<IExactOrderSyncService>().GetByOrderIdAsync(order.Id);
        Assert.Equal((ExactSyncStatus.Pending, UploadSource.Event), (record.Status, record.LastSource));

        // The task runs twice. The single-invoice check below shows that the second run does not
        // upload again.
        await ActivatorUtilities.CreateInstance<ExactOnlineTask>(services.Scope.ServiceProvider).ExecuteAsync();
        await ActivatorUtilities.CreateInstance<ExactOnlineTask>(services.Scope.ServiceProvider).ExecuteAsync();

        record = await services.Get<IExactOrderSyncService>().GetByOrderIdAsync(order.Id);
        Assert.Equal(ExactSyncStatus.Uploaded, record.Status);
        var invoice = Assert.Single(await ExactRowsAsync(exact, "salesinvoice/SalesInvoices"));
        Assert.Equal(record.InvoiceNumber, (string)invoice["InvoiceNumber"]);
        Assert.Equal((50, 52.05m, "1001"), ((int)invoice["Status"], (decimal)invoice["AmountFC"], (string)invoice["YourRef"]));
        // An order note that mentions the invoice number is expected.
        Assert.Contains(await services.Get<Nop.Services.Orders.IOrderService>().GetOrderNotesByOrderIdAsync(order.Id),
            note => note.Note.Contains(record.InvoiceNumber));
    }

    [Fact]
    public async Task The_manual_run_exports_the_qualifying_orders_as_sales_entries_and_skips_the_excluded_payment_method()
    {
        await using var exact = await ExactReplacement.StartAsync();
        using var services = exact.CreateServices();
        await PrepareAsync(exact, services, settings =>
        {
            settings.DocumentType = DocumentType.SalesEntry;
            // Payments.Other matches no order here; the setting holds a comma-separated list.
            settings.ExcludedPaymentMethods = "Payments.Manual,Payments.Other";
        });
        var paid = await services.InsertDutchOrderAsync();
        var excluded = await services.InsertDutchOrderAsync();
        // The second order is switched to an excluded payment method in the database before the
        // run.
        excluded.PaymentMethodSystemName = "Payments.Manual";
        await services.Get<Nop.Data.IRepository<Order>>().UpdateAsync(excluded);

        var result = (JsonResult)await ActivatorUtilities.CreateInstance<ExactOnlineSettingsController>(services.Scope.ServiceProvider).ManualRunTask();

        // The excluded order is not counted, and it gets no sync record.
        Assert.Contains("1 processed, 1 uploaded, 0 failed", JObject.FromObject(result.Value)["message"]!.ToString());
        var entry = Assert.Single(await ExactRowsAsync(exact, "salesentry/SalesEntries"));
        // The entry's OrderNumber holds the store's order id.
        Assert.Equal(paid.Id, (int)entry["OrderNumber"]);
        Assert.Null(await services.Get<IExactOrderSyncService>().GetByOrderIdAsync(excluded.Id));
    }

    [Fact]
    public async Task A_refused_upload_is_retried_after_its_delay_until_the_maximum_and_a_single_order_export_then_succeeds()
    {
        await using var exact = await ExactReplacement.StartAsync();
        using var services = exact.CreateServices();
        var settings = await PrepareAsync(exact, services, settings =>
        {
            settings.DocumentType = DocumentType.SalesEntry;
            // The replacement refuses journal 99, so uploads fail until the code is changed.
            settings.SalesJournalCode = "99";
            // Two attempts at most, so the second failure abandons the record.
            settings.MaxUploadAttempts = 2;
        });
        var order = await services.InsertDutchOrderAsync();
        var service = services.Get<IExactOnlineService>();
        var syncService = services.Get<IExactOrderSyncService>();

        await service.ExportOrdersAsync();
        var record = await syncService.GetByOrderIdAsync(order.Id);
        // After one failure the record stays Pending with one attempt. Its next attempt lies about
        // five minutes ahead, and the range allows a minute either way.
        Assert.Equal((ExactSyncStatus.Pending, 1), (record.Status, record.Attempts));
        Assert.InRange(record.NextAttemptOnUtc!.Value, DateTime.UtcNow.AddMinutes(4), DateTime.UtcNow.AddMinutes(6));
        Assert.Contains("Journal '99' does not exist", record.LastError);

        // Run again at once, the record is not due yet, so nothing is processed.
        Assert.Equal(0, (await service.ExportOrdersAsync()).Processed);
        // Moving the next attempt into the past makes the record due. That second failure reaches
        // the maximum of 2, so the record becomes Abandoned.
        record.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(-1);
        await syncService.UpdateAsync(record);
        await service.ExportOrdersAsync();
        Assert.Equal((ExactSyncStatus.Abandoned, 2), ((await syncService.GetByOrderIdAsync(order.Id)).Status, (await syncService.GetByOrderIdAsync(order.Id)).Attempts));

        settings.SalesJournalCode = "70";
        // Only SalesJournalCode is saved, chosen through the property selector.
        await services.Get<ISettingService>().SaveSettingAsync(settings, s => s.SalesJournalCode);
        // The single-order export still uploads the abandoned record, now with the valid journal.
        var (_, result) = await service.ExportOrderManuallyAsync(order.Id);
        Assert.Equal(ExactUploadResult.UploadOutcome.Uploaded, result.Outcome);
        Assert.Single(await ExactRowsAsync(exact, "salesentry/SalesEntries"));
    }

    [Fact]
    public async Task An_upload_whose_answer_was_lost_is_looked_up_in_Exact_and_linked_instead_of_sent_twice()
    {
        await using var exact = await ExactReplacement.StartAsync();
        using var services = exact.CreateServices();
        await PrepareAsync(exact, services, settings => settings.DocumentType = DocumentType.SalesEntry);
        var order = await services.InsertDutchOrderAsync();
        var service = services.Get<IExactOnlineService>();
        var syncService = services.Get<IExactOrderSyncService>();
        await service.ExportOrdersAsync();
        var uploaded = await syncService.GetByOrderIdAsync(order.Id);
        var entryId = uploaded.InvoiceId;

        // The record is reset to look like an upload whose reply was lost: Pending, no entry id or
        // number, and UncertainSinceUtc set.
        uploaded.Status = ExactSyncStatus.Pending;
        uploaded.InvoiceId = uploaded.InvoiceNumber = null;
        uploaded.UncertainSinceUtc = DateTime.UtcNow;
        await syncService.UpdateAsync(uploaded);
        // The next export is expected to find the entry in Exact and link it: the same id comes
        // back and there is still one entry.
        await service.ExportOrdersAsync();

        var linked = await syncService.GetByOrderIdAsync(order.Id);
        Assert.Equal((ExactSyncStatus.Uploaded, entryId), (linked.Status, linked.InvoiceId));
        Assert.Single(await ExactRowsAsync(exact, "salesentry/SalesEntries"));
    }
}
