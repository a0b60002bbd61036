using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Nop.Services.Stores;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MelveVo.Plugin.Misc.ExactOnline.Tests;

public class ServiceLayerTests : IDisposable
{
    private readonly TestServices _services = new();

    public void Dispose() => _services.Dispose();

    private static ExactOnlineSettings Settings() => new()
    {
        SalesJournalCode = "70", SalesAccountId = "gl-8000", DocumentType = DocumentType.SalesInvoice, DocumentLanguage = DocumentLanguage.CustomerLanguage,
        VatCodeHigh = "2", VatCodeLow = "1", VatCodeZero = "0", GenericProductItemId = "item-product", ShippingItemId = "item-shipping",
        PaidPaymentCondition = "00", DivisionCurrency = "EUR"
    };

    private static readonly IList<ExactVatCode> VatCodes =
    [
        new() { Code = "2", Percentage = 0.21m }, new() { Code = "1", Percentage = 0.09m }, new() { Code = "0", Percentage = 0m }
    ];

    [Fact]
    public async Task Invoice_builder_turns_a_Dutch_order_into_its_sales_invoice()
    {
        await _services.SeedStoreAsync();
        var order = await _services.InsertDutchOrderAsync();
        var builder = _services.Get<ExactInvoiceBuilder>();
        var settings = Settings();

        var draft = await builder.BuildAsync(order, settings, await _services.Get<IStoreService>().GetStoreByIdAsync(1));
        Assert.Null(draft.Error);
        Assert.Equal(ExactTaxType.Domestic, draft.TaxType);
        Assert.True(builder.AssignCodes(draft, settings, VatCodes), draft.Error);

        var invoice = builder.BuildInvoice(draft, settings, order, "account-1", null, null, false);

        Assert.Equal(["2", "1", "2"], invoice.SalesInvoiceLines.Select(line => line.VATCode));
        Assert.Equal(["item-product", "item-product", "item-shipping"], invoice.SalesInvoiceLines.Select(line => line.Item));
        Assert.Equal(52.05m, ExactInvoiceBuilder.SimulateTotal(draft.Lines, false));
        Assert.Equal("Coffee mug", invoice.SalesInvoiceLines[0].Description);
        Assert.Equal(10m, invoice.SalesInvoiceLines[0].UnitPrice);
        Assert.Equal("70", invoice.Journal);
        Assert.Equal("00", invoice.PaymentCondition);
        Assert.Contains("1001", invoice.Description);
        Assert.DoesNotContain("%", invoice.Description);
        Assert.Equal("2026-12-01", invoice.InvoiceDate);
    }

    [Fact]
    public async Task Licence_check_lets_the_export_run_in_the_trial_and_stops_it_after()
    {
        await _services.SeedStoreAsync();
        var service = _services.Get<IExactOnlineService>();
        Assert.Empty((await service.ExportOrdersAsync()).Errors);

        await _services.Get<IExactOnlineStateService>().SetValueAsync(TestDataPlugin.TrialStartStateName, (DateTime?)DateTime.UtcNow.Date.AddDays(-61));
        using var scope = _services.Provider.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<IExactOnlineService>().ExportOrdersAsync();

        Assert.Contains(result.Errors, error => error.Contains("trial period", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(0, result.Processed);
    }
}
