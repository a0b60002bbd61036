/*
 * Exercises the plugin's invoice builder, VAT-code rules, discount splitting and licence check
 * against a real service container and a fresh SQLite database. xUnit creates a new class instance
 * for each test, so each test gets its own TestServices. Each test seeds the store, then inserts
 * orders. It then builds a draft, assigns VAT codes and, where needed, builds the final invoice,
 * in that order. The helpers create single-line orders per customer country and drafts under fixed
 * settings, so each assertion varies only the destination, the VAT number, the tax amount or one
 * setting.
 */
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Stores;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace MelveVo.Plugin.Misc.ExactOnline.Tests;

public class ServiceLayerTests : IDisposable
{
    /// <summary>
    /// A container and database file for this test only, released again by Dispose.
    /// </summary>
    private readonly TestServices _services = new();

    public void Dispose() => _services.Dispose();

    /// <summary>
    /// Fixed export settings shared by the tests; the high, low and zero codes 2, 1 and 0 are the
    /// ones VatCodes lists at 21, 9 and 0 percent.
    /// </summary>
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

        // BuildAsync yields a draft with rates and tax type but no codes yet; AssignCodes then
        // gives each line a code from the list and reports failure through its return value and
        // draft.Error.
        var draft = await builder.BuildAsync(order, settings, await _services.Get<IStoreService>().GetStoreByIdAsync(1));
        Assert.Null(draft.Error);
        Assert.Equal(ExactTaxType.Domestic, draft.TaxType);
        Assert.True(builder.AssignCodes(draft, settings, VatCodes), draft.Error);

        var invoice = builder.BuildInvoice(draft, settings, order, "account-1", null, null, false);

        // The mug is taxed at 21 %, the book at 9 % and shipping at 21 %, so the lines get codes
        // 2, 1, 2; both products use the generic item and shipping uses its own item.
        Assert.Equal(["2", "1", "2"], invoice.SalesInvoiceLines.Select(line => line.VATCode));
        Assert.Equal(["item-product", "item-product", "item-shipping"], invoice.SalesInvoiceLines.Select(line => line.Item));
        // 40 net goods plus 5 shipping plus 7.05 tax gives the stored order total of 52.05.
        Assert.Equal(52.05m, ExactInvoiceBuilder.SimulateTotal(draft.Lines, false));
        Assert.Equal("Coffee mug", invoice.SalesInvoiceLines[0].Description);
        Assert.Equal(10m, invoice.SalesInvoiceLines[0].UnitPrice);
        Assert.Equal("70", invoice.Journal);
        Assert.Equal("00", invoice.PaymentCondition);
        Assert.Contains("1001", invoice.Description);
        Assert.DoesNotContain("%", invoice.Description);
        // The invoice date is the order's creation day in year-month-day form.
        Assert.Equal("2026-12-01", invoice.InvoiceDate);
    }

    /// <summary>
    /// Inserts a paid single-line order whose customer, billing address and country all share the
    /// number addressId. The rate comes from tax over net, so 4.75 on 25 gives 19. A zero net gives
    /// rate 0 instead of dividing by zero.
    /// </summary>
    private async Task<Order> OrderAsync(int addressId, decimal net, decimal tax, string vatNumber = null, decimal discount = 0m)
    {
        var rate = net == 0 ? 0 : Math.Round(tax / net * 100);
        var order = await _services.InsertAsync(new Order
        {
            CustomOrderNumber = "20" + addressId, StoreId = 1, CustomerId = addressId, BillingAddressId = addressId, CustomerLanguageId = 1,
            VatNumber = vatNumber, PaymentStatus = PaymentStatus.Paid, CreatedOnUtc = new DateTime(2026, 12, 1), OrderSubtotalExclTax = net,
            OrderSubtotalInclTax = net + tax, OrderTax = tax, TaxRates = $"{rate}:{tax};", OrderDiscount = discount, OrderTotal = net + tax - discount
        });
        await _services.InsertAsync(new OrderItem { OrderId = order.Id, ProductId = 1, Quantity = 1, PriceExclTax = net, PriceInclTax = net + tax });
        return order;
    }

    /// <summary>
    /// Enables every special VAT code and OSS, then applies the optional change. Codes are assigned
    /// only when building raised no error, so error drafts come back without codes. The extra OSSDE
    /// code at 19 % for Germany is the one the OSS case expects.
    /// </summary>
    private async Task<ExactInvoiceDraft> DraftAsync(Order order, Action<ExactOnlineSettings> change = null)
    {
        var settings = Settings();
        settings.VatCodeIntraCommunityGoods = "IC";
        settings.VatCodeIntraCommunityServices = "ICD";
        settings.VatCodeExport = "EX";
        settings.VatCodeExempt = "VR";
        settings.UseOss = true;
        change?.Invoke(settings);
        var builder = _services.Get<ExactInvoiceBuilder>();
        var draft = await builder.BuildAsync(order, settings, await _services.Get<IStoreService>().GetStoreByIdAsync(1));
        if (draft.Error == null)
            builder.AssignCodes(draft, settings, [.. VatCodes, new() { Code = "OSSDE", Percentage = 0.19m, OssCountry = "DE" }]);
        return draft;
    }

    [Fact]
    public async Task Tax_rules_choose_the_VAT_code_by_destination_customer_and_settings_and_the_mappings_come_first()
    {
        await _services.SeedStoreAsync();

        // Address 2 is Belgium: a zero-tax order with a VAT number gets the intra-community goods
        // code, or the services code when the sales type is services.
        Assert.Equal("IC", (await DraftAsync(await OrderAsync(2, 50m, 0m, "BE0123456749"))).Lines[0].VatCode);
        Assert.Equal("ICD", (await DraftAsync(await OrderAsync(2, 50m, 0m, "BE0123456749"), s => s.SalesType = SalesType.Services)).Lines[0].VatCode);
        // Address 3 is Germany at 19 %: with OSS the German OSS code is chosen; without it no code
        // fits and the error names the rate.
        Assert.Equal("OSSDE", (await DraftAsync(await OrderAsync(3, 25m, 4.75m))).Lines[0].VatCode);
        Assert.Contains("19%", (await DraftAsync(await OrderAsync(3, 25m, 4.75m), s => s.UseOss = false)).Error);
        // Address 4 is the United States: zero tax gives the export code, while 8.4 on 40 (21 %)
        // gives the domestic high code.
        Assert.Equal("EX", (await DraftAsync(await OrderAsync(4, 40m, 0m))).Lines[0].VatCode);
        Assert.Equal("2", (await DraftAsync(await OrderAsync(4, 40m, 8.4m))).Lines[0].VatCode);
        Assert.Equal(ExactTaxType.Exempt, (await DraftAsync(await OrderAsync(1, 10m, 0m), s => s.SmallBusinessScheme = true)).TaxType);

        // A mapping for country 4 overrides the export rule, supplying its own VAT code and GL
        // account.
        await _services.Get<IExactTaxMappingService>().InsertAsync(new ExactTaxMapping { CountryId = 4, VatCode = "0", GLAccountId = "gl-8100" });
        var mapped = await DraftAsync(await OrderAsync(4, 40m, 0m));
        Assert.Equal(("0", "gl-8100"), (mapped.Lines[0].VatCode, mapped.Lines[0].GLAccount));
    }

    [Fact]
    public async Task An_order_discount_is_split_over_the_rates_and_the_total_is_reconciled_within_the_tolerance()
    {
        await _services.SeedStoreAsync();
        var order = await _services.InsertDutchOrderAsync();
        // Discount and total drop together so the order still adds up: 52.05 minus 10 is 42.05.
        order.OrderDiscount = 10m;
        order.OrderTotal -= 10m;
        var draft = await DraftAsync(order);

        var discounts = draft.Lines.Where(line => line.Kind == ExactLineKind.OrderDiscount).ToList();
        // The 10 discount is spread over the two rates on the order, and its incl-tax parts add
        // back to exactly -10.
        Assert.Equal([21m, 9m], discounts.Select(line => line.Rate));
        Assert.Equal(-10m, discounts.Sum(line => line.AmountInclTax));
        Assert.Equal(42.05m, ExactInvoiceBuilder.SimulateTotal(draft.Lines, false));

        // Raising the stored total by 5 leaves it 5 away from the simulated 42.05, beyond the
        // tolerance, so the draft carries an error.
        order.OrderTotal += 5m;
        Assert.NotNull((await DraftAsync(order)).Error);
    }

    [Fact]
    public async Task Licence_check_lets_the_export_run_in_the_trial_and_stops_it_after()
    {
        await _services.SeedStoreAsync();
        var service = _services.Get<IExactOnlineService>();
        // With the trial start left as seeded, the export runs and reports no errors.
        Assert.Empty((await service.ExportOrdersAsync()).Errors);

        // Moving the trial start 61 days back puts today past the trial. The export comes from a
        // new scope, so the service runs after this setting change. It must then stop before
        // processing any order.
        await _services.Get<ISettingService>().SetSettingAsync(TestDataPlugin.TrialStartSettingName, DateTime.UtcNow.Date.AddDays(-61));
        using var scope = _services.Provider.CreateScope();
        var result = await scope.ServiceProvider.GetRequiredService<IExactOnlineService>().ExportOrdersAsync();

        Assert.Contains(result.Errors, error => error.Contains("trial period", StringComparison.OrdinalIgnoreCase));
        Assert.Equal(0, result.Processed);
    }
}
