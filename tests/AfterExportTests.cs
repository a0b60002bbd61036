/*
 * Tests of what happens to an order after it has been uploaded to an ExactReplacement server. The
 * shared ExportAsync helper configures the plugin, exports one order and asserts it was uploaded.
 * The tests then drive later changes through the server's /manual endpoints, such as paying,
 * processing or deleting an invoice. They run the service's ExportOrdersAsync or
 * RefreshStatusManuallyAsync and read the sync record, order, queued email and stored entries
 * back. Each test starts its own server and container and disposes both at the end.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Factories;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Orders;
using Nop.StandIn;
using Xunit;

namespace MelveVo.Plugin.Misc.ExactOnline.Tests;

/// <summary>What happens to an exported order later: documents, payments, status, refunds and cancellations.</summary>
public class AfterExportTests
{
    private const string SeededItem = "7c2d4e6f-0000-4000-8000-000000000001";

    /// <summary>
    /// The helper seeds the store and connects the service to the server. It saves settings turning
    /// on paid marking, refund sync, voiding, invoice email and order notes, and inserts an email
    /// account and the invoice message template. The test's payment status is written to the order
    /// before the manual export, so the export sees it.
    /// </summary>
    private static async Task<(Order Order, IExactOnlineService Service)> ExportAsync(ExactReplacement exact, TestServices services,
        DocumentType documentType, PaymentStatus paymentStatus = PaymentStatus.Paid, bool finalize = true)
    {
        await services.SeedStoreAsync();
        await exact.ConnectAsync(services);
        var settingService = services.Get<ISettingService>();
        var settings = await settingService.LoadSettingAsync<ExactOnlineSettings>();
        settings.SalesAccountId = "8a1f0c2e-0000-4000-8000-000000008000";
        settings.DocumentType = documentType;
        settings.MarkOrdersPaid = settings.SyncRefunds = settings.VoidCancelledOrders = true;
        settings.FinalizeInvoices = finalize;
        settings.SendInvoiceEmail = settings.AddInvoiceToOrderNotes = true;
        settings.GenericProductItemId = settings.ShippingItemId = SeededItem;
        settings.MaxUploadAttempts = 5;
        await settingService.SaveSettingAsync(settings);
        await services.InsertAsync(new EmailAccount { Email = "shop@example.com" });
        await services.InsertAsync(new MessageTemplate { Name = ExactOnlineDefaults.InvoiceEmailTemplateName, Subject = "Invoice %Order.OrderNumber%", Body = "Hello", IsActive = true, EmailAccountId = 1 });

        var order = await services.InsertDutchOrderAsync();
        order.PaymentStatus = paymentStatus;
        await services.Get<IRepository<Order>>().UpdateAsync(order);
        var service = services.Get<IExactOnlineService>();
        var (_, result) = await service.ExportOrderManuallyAsync(order.Id);
        Assert.Equal(ExactUploadResult.UploadOutcome.Uploaded, result.Outcome);
        return (order, service);
    }

    [Fact]
    public async Task The_invoice_document_is_sent_its_payment_in_Exact_marks_the_order_paid_and_a_deleted_invoice_is_marked()
    {
        await using var exact = await ExactReplacement.StartAsync();
        using var services = exact.CreateServices();
        var (order, service) = await ExportAsync(exact, services, DocumentType.SalesInvoice, PaymentStatus.Pending);
        var record = await services.Get<IExactOrderSyncService>().GetByOrderIdAsync(order.Id);

        // The template subject "Invoice %Order.OrderNumber%" gives "Invoice 1001" for the seeded
        // order. AddInvoiceToOrderNotes must leave an order note with a download attached. "%PDF"
        // is the fixed start of every PDF file.
        var (sent, error) = await service.SendDocumentManuallyAsync(order.Id);
        Assert.Null(error);
        Assert.Equal(ExactDocumentStatus.Sent, sent.DocumentStatus);
        var email = Assert.Single(await services.Get<IRepository<QueuedEmail>>().Table.ToListAsync());
        Assert.Equal(("c1@example.com", "Invoice 1001"), (email.To, email.Subject));
        Assert.Contains(await services.Get<IOrderService>().GetOrderNotesByOrderIdAsync(order.Id), note => note.DownloadId > 0);
        var (pdf, _, _) = await service.GetInvoicePdfAsync(order.Id);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));

        // Paying the invoice on the server and then running ExportOrdersAsync must turn the store
        // order Paid and stamp MarkedPaidOnUtc. This order was exported as Pending, so the change
        // comes from the server. Deleting the invoice there and refreshing must then mark the
        // record Voided.
        await exact.Http.PostAsync($"{exact.BaseUrl}/manual/pay?division={ExactReplacement.Division}&invoiceNumber={record.InvoiceNumber}", null);
        await service.ExportOrdersAsync();
        Assert.Equal(PaymentStatus.Paid, (await services.Get<IOrderService>().GetOrderByIdAsync(order.Id)).PaymentStatus);
        record = await services.Get<IExactOrderSyncService>().GetByOrderIdAsync(order.Id);
        Assert.Equal(ExactPaymentStatus.Paid, record.PaymentStatus);
        Assert.NotNull(record.MarkedPaidOnUtc);

        await exact.Http.PostAsync($"{exact.BaseUrl}/manual/delete?division={ExactReplacement.Division}&invoiceNumber={record.InvoiceNumber}", null);
        await service.RefreshStatusManuallyAsync(order.Id);
        Assert.Equal(ExactSyncStatus.Voided, (await services.Get<IExactOrderSyncService>().GetByOrderIdAsync(order.Id)).Status);
    }

    [Fact]
    public async Task An_invoice_processed_in_Exact_is_read_from_the_sync_feed_and_its_document_queued()
    {
        await using var exact = await ExactReplacement.StartAsync();
        using var services = exact.CreateServices();
        // With finalize false, the record keeps the server's status 20 after upload. After the
        // invoice is processed on the server, the next ExportOrdersAsync must read status 50 with
        // an open payment and must move the document status off None.
        var (order, service) = await ExportAsync(exact, services, DocumentType.SalesInvoice, finalize: false);
        var record = await services.Get<IExactOrderSyncService>().GetByOrderIdAsync(order.Id);
        Assert.Equal(20, record.ExactStatusId);

        await exact.Http.PostAsync($"{exact.BaseUrl}/manual/process?division={ExactReplacement.Division}&invoiceNumber={record.InvoiceNumber}", null);
        await service.ExportOrdersAsync();
        record = await services.Get<IExactOrderSyncService>().GetByOrderIdAsync(order.Id);
        Assert.Equal((50, ExactPaymentStatus.Open), (record.ExactStatusId, record.PaymentStatus));
        Assert.NotEqual(ExactDocumentStatus.None, record.DocumentStatus);
    }

    [Fact]
    public async Task Refunds_become_credit_entries_a_partial_one_for_its_amount_and_a_cancellation_voids_the_rest_with_no_credit_note_pdf()
    {
        await using var exact = await ExactReplacement.StartAsync();
        using var services = exact.CreateServices();
        var (order, service) = await ExportAsync(exact, services, DocumentType.SalesEntry);

        // A refund of 10 and then a cancellation are each followed by ExportOrdersAsync. Both
        // refunds must be Created with no error, and the cancellation must void the record. The
        // stored sales entries must read 52.05 for the order, -10 for the partial refund and
        // -42.05 for the void, which is 52.05 - 10. No refund may offer a PDF.
        await service.HandleOrderRefundedAsync(order, 10m);
        await service.ExportOrdersAsync();
        order.OrderStatus = OrderStatus.Cancelled;
        await service.HandleOrderCancelledAsync(order);
        await service.ExportOrdersAsync();

        var refunds = await services.Get<IExactOrderSyncService>().GetRefundsByOrderIdAsync(order.Id);
        Assert.Equal([(ExactRefundType.Partial, ExactRefundStatus.Created), (ExactRefundType.Void, ExactRefundStatus.Created)],
            refunds.Select(refund => (refund.RefundType, refund.Status)));
        Assert.All(refunds, refund => Assert.Null(refund.LastError));
        var record = await services.Get<IExactOrderSyncService>().GetByOrderIdAsync(order.Id);
        Assert.Equal(ExactSyncStatus.Voided, record.Status);
        Assert.All((await services.Get<ExactModelFactory>().PrepareSyncModelAsync(record, order, "Test store", refunds)).Refunds,
            refund => Assert.False(refund.HasPdf));

        var entries = (JArray)JObject.Parse(await exact.Http.GetStringAsync($"{exact.BaseUrl}/manual/data/{ExactReplacement.Division}"))["salesentry/SalesEntries"];
        Assert.Equal([52.05m, -10m, -42.05m], entries.Select(entry => (decimal)entry["AmountFC"]));
    }
}
