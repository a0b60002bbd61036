using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Resolves the tax position and translates a nopCommerce order into an Exact Online
/// invoice, sales entry or credit document.
/// </summary>
/// <param name="currencySettings">Currency settings</param>
/// <param name="addressService">Address service</param>
/// <param name="countryService">Country service</param>
/// <param name="currencyService">Currency service</param>
/// <param name="customerService">Customer service</param>
/// <param name="taxMappingService">Tax mapping service</param>
/// <param name="giftCardService">Gift card service</param>
/// <param name="languageService">Language service</param>
/// <param name="localizationService">Localization service</param>
/// <param name="orderService">Order service</param>
/// <param name="paymentPluginManager">Payment plugin manager</param>
/// <param name="productService">Product service</param>
/// <param name="rewardPointService">Reward point service</param>
/// <param name="shipmentService">Shipment service</param>
/// <param name="taxSettings">Tax settings</param>
public class ExactInvoiceBuilder(
    CurrencySettings currencySettings,
    IAddressService addressService,
    ICountryService countryService,
    ICurrencyService currencyService,
    ICustomerService customerService,
    IExactTaxMappingService taxMappingService,
    IGiftCardService giftCardService,
    ILanguageService languageService,
    ILocalizationService localizationService,
    IOrderService orderService,
    IPaymentPluginManager paymentPluginManager,
    IProductService productService,
    IRewardPointService rewardPointService,
    IShipmentService shipmentService,
    TaxSettings taxSettings)
{
    #region Constants / Static

    /// <summary>
    /// Matches any HTML tag
    /// </summary>
    private static readonly Regex HtmlTagRegex = new("<[^>]+>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Collapses blank lines left behind after block tags
    /// </summary>
    private static readonly Regex SpacingRegex = new("\n{2,}", RegexOptions.Compiled);

    #endregion

    #region Utilities

    /// <summary>
    /// Rounds an amount to two decimals
    /// </summary>
    /// <param name="value">Value</param>
    /// <returns>Rounded value</returns>
    public static decimal Round2(decimal value)
    {
        return Math.Round(value, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Rounds an amount to four decimals
    /// </summary>
    /// <param name="value">Value</param>
    /// <returns>Rounded value</returns>
    public static decimal Round4(decimal value)
    {
        return Math.Round(value, 4, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Indicates whether an order is paid
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>True if paid, otherwise false</returns>
    public static bool IsPaid(Order order)
    {
        return order.PaymentStatus == PaymentStatus.Paid || order.PaymentStatus == PaymentStatus.PartiallyRefunded;
    }

    /// <summary>
    /// Converts formatted text into plain text for the description fields of Exact Online.
    /// Every tag is replaced by a line break, and the lines are trimmed.
    /// </summary>
    /// <param name="html">HTML or plain text</param>
    /// <returns>Plain text, trimmed, without blank lines</returns>
    public static string ToPlainText(string html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return string.Empty;

        var text = HtmlTagRegex.Replace(html, "\n");

        text = SpacingRegex.Replace(text, "\n");
        text = System.Net.WebUtility.HtmlDecode(text);

        return string.Join("\n", text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    /// <summary>
    /// Cuts a value down to the maximum length of the Exact Online field, without
    /// trailing blanks
    /// </summary>
    /// <param name="text">Value</param>
    /// <param name="maxLength">Maximum length</param>
    /// <returns>Value, or null when the value is empty</returns>
    public static string Cut(string text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        return CommonHelper.EnsureMaximumLength(text.Trim(), maxLength);
    }

    /// <summary>
    /// Indicates whether a tax type carries tax free of charge, so that no tax rate
    /// belongs with the invoice lines
    /// </summary>
    /// <param name="taxType">Tax type</param>
    /// <returns>True if tax free of charge, otherwise false</returns>
    public static bool IsTaxFree(ExactTaxType taxType)
    {
        return taxType is ExactTaxType.IntraCommunityGoods
            or ExactTaxType.IntraCommunityServices
            or ExactTaxType.Export
            or ExactTaxType.Exempt
            or ExactTaxType.ReverseCharge;
    }

    /// <summary>
    /// Gets the country of the administration, for example for the registration under OSS
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <returns>Two letter country code</returns>
    public static string GetHomeCountry(ExactOnlineSettings settings)
    {
        var code = settings.DivisionCountry?.Trim().ToUpperInvariant();

        if (!string.IsNullOrEmpty(code) && code.Length == 2)
            return code;

        return settings.Region switch
        {
            ExactRegion.Belgium => "BE",
            ExactRegion.Germany => "DE",
            ExactRegion.UnitedKingdom => "GB",
            ExactRegion.UnitedStates => "US",
            ExactRegion.Spain => "ES",
            ExactRegion.France => "FR",
            _ => "NL"
        };
    }

    /// <summary>
    /// Gets the zero rate tax code belonging to a tax type
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="taxType">Tax type</param>
    /// <param name="forcedVatCode">Tax code forced with the tax type</param>
    /// <returns>Tax code</returns>
    public static string GetZeroVatCode(ExactOnlineSettings settings, ExactTaxType taxType, string forcedVatCode)
    {
        //a forced tax code wins over all other codes
        if (!string.IsNullOrWhiteSpace(forcedVatCode))
            return forcedVatCode.Trim();

        var code = taxType switch
        {
            ExactTaxType.IntraCommunityGoods => settings.VatCodeIntraCommunityGoods,
            ExactTaxType.IntraCommunityServices => settings.VatCodeIntraCommunityServices,
            ExactTaxType.Export => settings.VatCodeExport,
            ExactTaxType.Exempt => settings.VatCodeExempt,
            _ => settings.VatCodeZero
        };

        return string.IsNullOrWhiteSpace(code) ? settings.VatCodeZero?.Trim() : code.Trim();
    }

    /// <summary>
    /// Gets the standard item belonging to a line kind, used when the lines are sent as
    /// standard invoice lines
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="kind">Line kind</param>
    /// <returns>Item code</returns>
    public static string GetStandardItem(ExactOnlineSettings settings, ExactLineKind kind)
    {
        var item = kind switch
        {
            ExactLineKind.Shipping => settings.ShippingItemId,
            ExactLineKind.PaymentFee => settings.PaymentFeeItemId,
            ExactLineKind.Discount or ExactLineKind.OrderDiscount => settings.DiscountItemId,
            ExactLineKind.GiftCard or ExactLineKind.RewardPoints => settings.GiftCardItemId,
            ExactLineKind.Rounding => settings.RoundingItemId,
            _ => settings.GenericProductItemId
        };

        return string.IsNullOrWhiteSpace(item) ? settings.GenericProductItemId?.Trim() : item.Trim();
    }

    /// <summary>
    /// Gets the ledger account belonging to a line kind. Lines other than products use
    /// their own account when one is configured, all other lines use the ledger account
    /// of the tax profile, or otherwise the sales account.
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="kind">Line kind</param>
    /// <param name="revenueAccountId">Ledger account of the tax profile</param>
    /// <returns>Ledger account</returns>
    public static string GetLedgerAccount(ExactOnlineSettings settings, ExactLineKind kind, string revenueAccountId = null)
    {
        var profileAccount = string.IsNullOrWhiteSpace(revenueAccountId) ? settings.SalesAccountId?.Trim() : revenueAccountId.Trim();

        var lineAccount = kind switch
        {
            ExactLineKind.Shipping => settings.ShippingAccountId,
            ExactLineKind.PaymentFee => settings.PaymentFeeAccountId,
            ExactLineKind.Discount or ExactLineKind.OrderDiscount => settings.DiscountAccountId,
            ExactLineKind.GiftCard or ExactLineKind.RewardPoints => settings.GiftCardAccountId,
            ExactLineKind.Rounding => settings.RoundingAccountId,
            _ => null
        };

        return string.IsNullOrWhiteSpace(lineAccount) ? profileAccount : lineAccount.Trim();
    }

    /// <summary>
    /// Calculates the grand total of an invoice the way Exact Online will: every line
    /// amount rounded to two decimals, plus its tax unless the document is tax free.
    /// </summary>
    /// <param name="lines">Lines</param>
    /// <param name="taxFree">True to simulate a tax free of charge document</param>
    /// <returns>Total</returns>
    public static decimal SimulateTotal(IEnumerable<ExactLineDraft> lines, bool taxFree)
    {
        var total = 0m;

        foreach (var line in lines)
        {
            var amount = Round2(line.UnitPrice * line.Quantity);

            total += amount + (taxFree ? 0 : Round2(amount * line.Rate / 100));
        }

        return total;
    }

    #endregion

    #region Tax

    /// <summary>
    /// Gets the address the tax is based upon, following the setting of nopCommerce
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Address</returns>
    protected virtual async Task<Address> GetTaxAddressAsync(Order order)
    {
        Address address = null;

        switch (taxSettings.TaxBasedOn)
        {
            case TaxBasedOn.BillingAddress:
                break;

            case TaxBasedOn.ShippingAddress:
                if (!(order.PickupInStore && taxSettings.TaxBasedOnPickupPointAddress && order.PickupAddressId != null))
                    address = order.ShippingAddressId != null ? await addressService.GetAddressByIdAsync(order.ShippingAddressId.Value) : null;
                else
                    address = await addressService.GetAddressByIdAsync(order.PickupAddressId.Value);

                break;

            case TaxBasedOn.DefaultAddress:
                address = await addressService.GetAddressByIdAsync(taxSettings.DefaultTaxAddressId);
                break;
        }

        return address ?? await addressService.GetAddressByIdAsync(order.BillingAddressId);
    }

    /// <summary>
    /// Gets the two letter iso code of a country
    /// </summary>
    /// <param name="address">Address</param>
    /// <returns>Country code, or null</returns>
    protected virtual async Task<string> GetCountryCodeAsync(Address address)
    {
        if (address?.CountryId is not int countryId || countryId == 0)
            return null;

        var country = await countryService.GetCountryByIdAsync(countryId);

        return country?.TwoLetterIsoCode?.Trim().ToUpperInvariant();
    }

    #endregion

    #region Draft

    /// <summary>
    /// Gets the friendly name of the payment method of an order
    /// </summary>
    /// <param name="order">Order</param>
    /// <returns>Name</returns>
    public virtual async Task<string> GetPaymentMethodNameAsync(Order order)
    {
        if (string.IsNullOrWhiteSpace(order.PaymentMethodSystemName))
            return string.Empty;

        try
        {
            var plugin = await paymentPluginManager.LoadPluginBySystemNameAsync(order.PaymentMethodSystemName);

            return plugin?.PluginDescriptor?.FriendlyName ?? order.PaymentMethodSystemName;
        }
        catch
        {
            return order.PaymentMethodSystemName;
        }
    }

    /// <summary>
    /// Gets the code of the primary store currency
    /// </summary>
    /// <returns>Currency code</returns>
    public virtual async Task<string> GetPrimaryCurrencyCodeAsync()
    {
        var currency = await currencyService.GetCurrencyByIdAsync(currencySettings.PrimaryStoreCurrencyId);

        return currency?.CurrencyCode?.Trim().ToUpperInvariant();
    }

    /// <summary>
    /// Gets the Exact Online item code of a product, "" when the product has none
    /// </summary>
    /// <param name="settings">Settings</param>
    /// <param name="product">Product</param>
    /// <param name="attributesXml">Attributes</param>
    /// <returns>Item code</returns>
    public virtual async Task<string> GetItemCodeAsync(ExactOnlineSettings settings, Product product, string attributesXml)
    {
        var code = settings.ProductKey switch
        {
            ProductKey.ManufacturerPartNumber => await productService.FormatMpnAsync(product, attributesXml),
            ProductKey.Id => product.Id.ToString(),
            ProductKey.Gtin => await productService.FormatGtinAsync(product, attributesXml),
            _ => await productService.FormatSkuAsync(product, attributesXml)
        };

        return code?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Gets the language of the document, taken from the language the customer uses in the
    /// webshop or set on the configuration
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <returns>Language code</returns>
    public virtual async Task<string> GetDocumentLanguageAsync(Order order, ExactOnlineSettings settings)
    {
        return settings.DocumentLanguage switch
        {
            DocumentLanguage.English => "EN",
            DocumentLanguage.CustomerLanguage => (await languageService.GetLanguageByIdAsync(order.CustomerLanguageId))?.LanguageCulture
                ?.StartsWith("NL", StringComparison.InvariantCultureIgnoreCase) == false ? "EN" : "NL",
            _ => "NL"
        };
    }

    /// <summary>
    /// Gets the invoice date of the order
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <returns>Date</returns>
    public virtual DateTime GetDocumentDate(Order order, ExactOnlineSettings settings)
    {
        return settings.InvoiceDateSource switch
        {
            InvoiceDateSource.OrderCreated => order.CreatedOnUtc.ToLocalDate(),
            InvoiceDateSource.OrderPaid => (order.PaidDateUtc ?? order.CreatedOnUtc).ToLocalDate(),
            _ => ExactHttpClient.GetToday()
        };
    }

    /// <summary>
    /// Gets the delivery date of the order
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="documentDate">Invoice date</param>
    /// <returns>Date</returns>
    protected virtual async Task<DateTime> GetDeliveryDateAsync(Order order, ExactOnlineSettings settings, DateTime documentDate)
    {
        switch (settings.ShippingDateSource)
        {
            case ShippingDateSource.OrderDate:
                return order.CreatedOnUtc.ToLocalDate();

            case ShippingDateSource.ShippedDate:
                var shipments = await shipmentService.GetShipmentsByOrderIdAsync(order.Id, true);
                var shipped = shipments.Where(shipment => shipment.ShippedDateUtc != null)
                    .OrderBy(shipment => shipment.ShippedDateUtc)
                    .FirstOrDefault();

                return shipped?.ShippedDateUtc?.ToLocalDate() ?? documentDate;

            default:
                return documentDate;
        }
    }

    /// <summary>
    /// Formats an order template, that is the invoice description and the remarks of the
    /// invoice
    /// </summary>
    /// <param name="template">Template</param>
    /// <param name="order">Order</param>
    /// <param name="store">Store</param>
    /// <param name="language">Document language</param>
    /// <returns>Formatted template, or null</returns>
    public virtual async Task<string> FormatTemplateAsync(string template, Order order, Store store, string language)
    {
        if (string.IsNullOrWhiteSpace(template))
            return null;

        var billingAddress = await addressService.GetAddressByIdAsync(order.BillingAddressId);

        var result = template
            .Replace("%Order.OrderNumber%", order.CustomOrderNumber ?? order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("%Order.Id%", order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("%Order.OrderGuid%", order.OrderGuid.ToString(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("%Order.CreatedOn%", ExactDocumentTexts.FormatDate(language, order.CreatedOnUtc.ToLocalDate()), StringComparison.InvariantCultureIgnoreCase)
            .Replace("%Store.Name%", store?.Name ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("%Order.ShippingMethod%", order.ShippingMethod ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("%Order.Email%", billingAddress?.Email ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("%Order.CustomerName%", (billingAddress?.FirstName + " " + billingAddress?.LastName).Trim(), StringComparison.InvariantCultureIgnoreCase)
            .Replace("%Order.CaptureTransactionId%", order.CaptureTransactionId ?? order.AuthorizationTransactionId ?? string.Empty, StringComparison.InvariantCultureIgnoreCase)
            .Replace("\r\n", "\n");

        //the payment method name is only loaded from the payment plugin when the template
        //actually asks for it
        if (result.Contains("%Order.PaymentMethod%", StringComparison.InvariantCultureIgnoreCase))
            result = result.Replace("%Order.PaymentMethod%", await GetPaymentMethodNameAsync(order), StringComparison.InvariantCultureIgnoreCase);

        return string.IsNullOrWhiteSpace(result) ? null : result.Trim();
    }

    /// <summary>
    /// Determines the tax rate of a uniform charge. Charges booked onto the order carry
    /// their net, gross and tax amounts only, there is no tax rate per charge, so the
    /// rate is taken from the rates applied to the order header.
    /// </summary>
    /// <param name="amountExclTax">Net amount</param>
    /// <param name="amountInclTax">Gross amount</param>
    /// <param name="orderRates">Rates applied to the order header</param>
    /// <param name="taxFree">True when tax free of charge</param>
    /// <returns>Tax rate</returns>
    protected static decimal GetLineRate(decimal amountExclTax, decimal amountInclTax, IList<decimal> orderRates, bool taxFree)
    {
        if (taxFree)
            return decimal.Zero;

        var tax = amountInclTax - amountExclTax;

        if (Round2(tax) == decimal.Zero || amountExclTax == decimal.Zero)
            return decimal.Zero;

        var computed = tax / amountExclTax * 100;

        //the rate closest to the one computed from the amounts, otherwise the rate itself
        return Math.Round(orderRates.Where(rate => rate > decimal.Zero).ToList() is { Count: > 0 } positive
            ? positive.OrderBy(candidate => Math.Abs(candidate - computed)).First()
            : Math.Round(computed, 1, MidpointRounding.AwayFromZero), 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Determines the tax type of an order
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="draft">Draft</param>
    protected virtual async Task DecideTaxAsync(Order order, ExactOnlineSettings settings, ExactInvoiceDraft draft)
    {
        var homeCountry = GetHomeCountry(settings);

        //the country of the destination, which is leading in tax matters
        var taxAddress = await GetTaxAddressAsync(order);
        var countryCode = await GetCountryCodeAsync(taxAddress) ?? homeCountry;

        draft.CountryCode = countryCode;
        draft.IsBusiness = !string.IsNullOrWhiteSpace(order.VatNumber);

        //a tax rule of the administration decides regardless of the order
        var mapping = await taxMappingService.ResolveAsync(order.StoreId, taxAddress?.CountryId ?? 0, draft.IsBusiness);
        var taxType = !string.IsNullOrWhiteSpace(mapping?.TaxType) && Enum.TryParse(mapping.TaxType.Trim(), true, out ExactTaxType mapped)
            ? mapped
            : (ExactTaxType?) null;

        draft.ForcedVatCode = string.IsNullOrWhiteSpace(mapping?.VatCode) ? null : mapping.VatCode.Trim();
        draft.RevenueAccountId = string.IsNullOrWhiteSpace(mapping?.GLAccountId) ? null : mapping.GLAccountId.Trim();

        //the situation of the order decides in all other cases
        var isForeign = !string.Equals(countryCode, homeCountry, StringComparison.InvariantCultureIgnoreCase);
        var isEu = isForeign && ExactOnlineDefaults.EuCountries.Contains(countryCode);
        var isThirdCountry = isForeign && !isEu;

        var taxCharged = Round2(order.OrderTax) != decimal.Zero;
        var goods = settings.SalesType == SalesType.Goods;

        if (taxType != null)
        {
            //a tax rule overrules the settings
            draft.TaxType = taxType.Value;
        }
        else if (settings.SmallBusinessScheme)
            draft.TaxType = ExactTaxType.Exempt;
        else if (!taxCharged && isEu && draft.IsBusiness)
            draft.TaxType = goods ? ExactTaxType.IntraCommunityGoods : ExactTaxType.IntraCommunityServices;
        else if (!taxCharged && isThirdCountry)
            draft.TaxType = ExactTaxType.Export;
        else if (taxCharged && isEu && !draft.IsBusiness && settings.UseOss)
            draft.TaxType = ExactTaxType.Oss;
        else
            draft.TaxType = ExactTaxType.Domestic;

        draft.RequiresVatAccount = draft.TaxType is ExactTaxType.IntraCommunityGoods or ExactTaxType.IntraCommunityServices;
        draft.RequiresOwnAccount = draft.RequiresVatAccount || draft.TaxType is ExactTaxType.Export or ExactTaxType.Oss;
    }

    /// <summary>
    /// Adds a discount line, split pro rata over the tax rates of the goods when several
    /// rates apply, so that the discount is booked with the tax of the sales it relates to.
    /// </summary>
    /// <param name="lines">Lines</param>
    /// <param name="kind">Line kind</param>
    /// <param name="name">Name</param>
    /// <param name="language">Language</param>
    /// <param name="discountExclTax">Amount excluding tax</param>
    /// <param name="discountInclTax">Amount including tax</param>
    protected static void AddSplitDiscount(List<ExactLineDraft> lines, ExactLineKind kind, string name, string language,
        decimal discountExclTax, decimal discountInclTax)
    {
        var groups = lines.Where(line => line.IsGoods)
            .GroupBy(line => line.Rate)
            .Select(group => (Rate: group.Key, Total: group.Sum(line => line.AmountInclTax)))
            .Where(group => group.Total > 0)
            .OrderByDescending(group => group.Total)
            .ToList();

        var total = groups.Sum(group => group.Total);

        if (groups.Count == 0 || total <= 0 || groups.Count == 1)
        {
            lines.Add(new ExactLineDraft
            {
                Kind = kind,
                Description = name,
                AmountExclTax = -discountExclTax,
                AmountInclTax = -discountInclTax,
                Rate = groups.FirstOrDefault().Rate
            });

            return;
        }

        var remaining = discountInclTax;

        for (var index = 0; index < groups.Count; index++)
        {
            var isLast = index == groups.Count - 1;
            var share = groups[index].Total / total;

            var amountInclTax = isLast ? remaining : Round2(discountInclTax * share);
            var amountExclTax = Round2(amountInclTax * 100 / (100 + groups[index].Rate));

            remaining -= amountInclTax;

            lines.Add(new ExactLineDraft
            {
                Kind = kind,
                Description = $"{name} ({ExactDocumentTexts.FormatRate(language, groups[index].Rate)})",
                AmountExclTax = -amountExclTax,
                AmountInclTax = -amountInclTax,
                Rate = groups[index].Rate
            });
        }
    }

    #endregion

    #region Lines

    /// <summary>
    /// Builds the invoice lines of an order
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="draft">Draft</param>
    /// <returns>Lines</returns>
    protected virtual async Task<List<ExactLineDraft>> BuildLinesAsync(Order order, ExactOnlineSettings settings, ExactInvoiceDraft draft)
    {
        var taxFree = IsTaxFree(draft.TaxType);
        var language = draft.Language;

        var orderRates = new List<decimal>(
            (orderService.ParseTaxRates(order, order.TaxRates) ?? new()).Keys);

        decimal ratedLine(decimal excl, decimal incl) => GetLineRate(excl, incl, orderRates, taxFree);

        var lines = new List<ExactLineDraft>();
        var productExclTax = 0m;
        var productInclTax = 0m;

        foreach (var item in await orderService.GetOrderItemsAsync(order.Id))
        {
            //an order line without product cannot be booked onto an item
            var product = await productService.GetProductByIdAsync(item.ProductId);

            if (product is null)
            {
                draft.Error = $"Orderlijn {item.Id} verwijst naar product {item.ProductId}, dat niet (meer) bestaat.";
                draft.FailedStep = ExactLogType.Item;
                draft.Retryable = false;

                return lines;
            }

            productExclTax += item.PriceExclTax;
            productInclTax += item.PriceInclTax;

            var name = await localizationService.GetLocalizedAsync(product, x => x.Name, order.CustomerLanguageId);

            if (string.IsNullOrWhiteSpace(name))
                name = product.Name;

            //names longer than 60 characters are repeated in full in the notes
            var sku = await productService.FormatSkuAsync(product, item.AttributesXml);
            var attributes = ToPlainText(item.AttributeDescription);
            var description = name.Length > ExactOnlineDefaults.MaxDescriptionLength ? name : null;

            var notes = string.Join("\n", new[]
            {
                description,
                attributes,
                string.IsNullOrWhiteSpace(sku) ? null : ExactDocumentTexts.Get(language, ExactDocumentTexts.ArticleNumber) + ": " + sku.Trim()
            }.Where(part => !string.IsNullOrWhiteSpace(part)));

            var line = new ExactLineDraft
            {
                Kind = ExactLineKind.Product,
                Description = name,
                Notes = notes,
                Quantity = item.Quantity > 0 ? item.Quantity : 1,
                AmountExclTax = item.PriceExclTax,
                AmountInclTax = item.PriceInclTax,
                Rate = ratedLine(item.PriceExclTax, item.PriceInclTax),
                IsGoods = true,
                Sku = sku?.Trim()
            };

            lines.Add(line);

            //the item code is only looked up when items are synchronised, and only on a standard invoice
            if (settings.ItemSyncMode != ItemSyncMode.GenericItem && settings.DocumentType == DocumentType.SalesInvoice)
            {
                var code = await GetItemCodeAsync(settings, product, item.AttributesXml);

                if (string.IsNullOrWhiteSpace(code))
                {
                    draft.Warnings.Add($"Product '{product.Name}' heeft geen {settings.ProductKey} en wordt met het standaardproduct verzonden.");
                }
                else if (code.Length > ExactOnlineDefaults.MaxItemCodeLength)
                {
                    draft.Warnings.Add($"{settings.ProductKey} '{code}' van product '{product.Name}' is langer dan 30 tekens en wordt met het standaardproduct verzonden.");
                }
                else
                {
                    line.ItemCode = code;
                    line.ItemDescription = Cut(name, ExactOnlineDefaults.MaxDescriptionLength);
                }
            }
        }

        //checkout attributes carry no product
        var attributesExclTax = order.OrderSubtotalExclTax - productExclTax;
        var attributesInclTax = order.OrderSubtotalInclTax - productInclTax;

        if (Round2(attributesExclTax) != decimal.Zero || Round2(attributesInclTax) != decimal.Zero)
        {
            lines.Add(new ExactLineDraft
            {
                Kind = ExactLineKind.Attributes,
                Description = ExactDocumentTexts.Get(language, ExactDocumentTexts.CheckoutAttributes),
                Notes = ToPlainText(order.CheckoutAttributeDescription),
                AmountExclTax = attributesExclTax,
                AmountInclTax = attributesInclTax,
                Rate = ratedLine(attributesExclTax, attributesInclTax),
                IsGoods = true
            });
        }

        //discounts on the order header carry no tax code, they have to be split over the
        //rates of the sales
        if (Round2(order.OrderSubTotalDiscountExclTax) != decimal.Zero || Round2(order.OrderSubTotalDiscountInclTax) != decimal.Zero)
        {
            AddSplitDiscount(lines, ExactLineKind.Discount, ExactDocumentTexts.Get(language, "Discount"), language,
                order.OrderSubTotalDiscountExclTax, taxFree ? order.OrderSubTotalDiscountExclTax : order.OrderSubTotalDiscountInclTax);
        }

        if (order.OrderShippingExclTax != decimal.Zero || order.OrderShippingInclTax != decimal.Zero)
        {
            var shipping = ExactDocumentTexts.Get(language, "Shipping");

            lines.Add(new ExactLineDraft
            {
                Kind = ExactLineKind.Shipping,
                Description = string.IsNullOrWhiteSpace(order.ShippingMethod) ? shipping : shipping + ": " + order.ShippingMethod,
                AmountExclTax = order.OrderShippingExclTax,
                AmountInclTax = order.OrderShippingInclTax,
                Rate = ratedLine(order.OrderShippingExclTax, order.OrderShippingInclTax)
            });
        }

        if (order.PaymentMethodAdditionalFeeExclTax != decimal.Zero || order.PaymentMethodAdditionalFeeInclTax != decimal.Zero)
        {
            var paymentMethod = await GetPaymentMethodNameAsync(order);
            var fee = ExactDocumentTexts.Get(language, ExactDocumentTexts.PaymentFee);

            lines.Add(new ExactLineDraft
            {
                Kind = ExactLineKind.PaymentFee,
                Description = string.IsNullOrWhiteSpace(paymentMethod) ? fee : fee + ": " + paymentMethod,
                AmountExclTax = order.PaymentMethodAdditionalFeeExclTax,
                AmountInclTax = order.PaymentMethodAdditionalFeeInclTax,
                Rate = ratedLine(order.PaymentMethodAdditionalFeeExclTax, order.PaymentMethodAdditionalFeeInclTax)
            });
        }

        //the discount of the order, its net amount derived pro rata from the rates of the goods
        if (Round2(order.OrderDiscount) != decimal.Zero)
        {
            var groups = lines.Where(line => line.IsGoods).GroupBy(line => line.Rate).ToList();
            var taxAmount = order.OrderDiscount;

            if (groups.Count == 1)
                taxAmount = Round2(order.OrderDiscount * 100 / (100 + groups[0].Key));
            else if (groups.Count > 1)
            {
                var totalBase = groups.Sum(group => group.Sum(line => line.AmountInclTax));

                taxAmount = totalBase > 0
                    ? Round2(groups.Sum(group => order.OrderDiscount * group.Sum(line => line.AmountInclTax) / totalBase * 100 / (100 + group.Key)))
                    : order.OrderDiscount;
            }

            AddSplitDiscount(lines, ExactLineKind.OrderDiscount, ExactDocumentTexts.Get(language, ExactDocumentTexts.OrderDiscount), language,
                taxFree ? order.OrderDiscount : taxAmount, order.OrderDiscount);
        }

        foreach (var history in await giftCardService.GetGiftCardUsageHistoryAsync(order))
        {
            if (history.UsedValue == decimal.Zero)
                continue;

            var giftCard = await giftCardService.GetGiftCardByIdAsync(history.GiftCardId);
            var name = ExactDocumentTexts.Get(language, ExactDocumentTexts.GiftCard);

            lines.Add(new ExactLineDraft
            {
                Kind = ExactLineKind.GiftCard,
                Description = string.IsNullOrWhiteSpace(giftCard?.GiftCardCouponCode) ? name : name + ": " + giftCard.GiftCardCouponCode,
                AmountExclTax = -history.UsedValue,
                AmountInclTax = -history.UsedValue,
                Rate = 0
            });
        }

        if (order.RedeemedRewardPointsEntryId is int rewardPointsId)
        {
            var reward = await rewardPointService.GetRewardPointsHistoryEntryByIdAsync(rewardPointsId);

            if (reward is not null && reward.UsedAmount != decimal.Zero)
            {
                lines.Add(new ExactLineDraft
                {
                    Kind = ExactLineKind.RewardPoints,
                    Description = $"{ExactDocumentTexts.Get(language, ExactDocumentTexts.RewardPoints)} ({Math.Abs(reward.Points)} punten)",
                    AmountExclTax = -reward.UsedAmount,
                    AmountInclTax = -reward.UsedAmount,
                    Rate = 0
                });
            }
        }

        return lines;
    }

    #endregion

    #region Invoices and advices

    /// <summary>
    /// Gets the message shown when the lines of an invoice do not add up to the order total
    /// </summary>
    /// <param name="orderTotal">Order total</param>
    /// <param name="difference">Difference</param>
    /// <param name="currency">Currency</param>
    /// <returns>Message</returns>
    protected static string GetDifferenceError(decimal orderTotal, decimal difference, string currency)
    {
        return $"De regels tellen niet op tot het totaal van de order ({orderTotal:0.00} {currency}, verschil {difference:0.00} {currency}, toegestaan {1.00m:0.00}). " +
            "Controleer of er belasting in de prijs van de producten zit die Exact Online nu ook aanrekent; " +
            "stel dan 'Belasting van catalogus producten' in op 'Nee'." +
            "\nControleer eveneens of de categorie van fooien en promotieartikelen belastingvrij is, anders werkt de instelling 'Belasting van catalogus producten' niet;" +
            "\nBij het uitvoeren van 'Fysiek vervalste order synchroniseren' kunt u 'OK' aanvinken, om alleen te controleren of de bedragen correct in Exact Online terecht zijn gekomen." +
            "\nNog onopgeloste problemen? Neem dan contact op met Alwin Mast, voor het verkrijgen van technische ondersteuning: Support@MelveVo.nl";
    }

    /// <summary>
    /// Prepares the customer account, the contact person and the delivery address of the
    /// order for Exact Online
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="draft">Draft</param>
    protected virtual async Task PrepareAccountAsync(Order order, ExactOnlineSettings settings, ExactInvoiceDraft draft)
    {
        var billingAddress = await addressService.GetAddressByIdAsync(order.BillingAddressId);
        var shippingAddress = order.ShippingAddressId.HasValue
            ? await addressService.GetAddressByIdAsync(order.ShippingAddressId.Value)
            : null;

        //the e-mail of the billing address, otherwise the one of the customer
        var email = billingAddress?.Email?.Trim();

        if (string.IsNullOrWhiteSpace(email))
            email = (await customerService.GetCustomerByIdAsync(order.CustomerId))?.Email?.Trim();

        draft.Email = email;

        var personName = (billingAddress?.FirstName + " " + billingAddress?.LastName).Trim();
        var company = string.IsNullOrWhiteSpace(billingAddress?.Company) ? null : billingAddress.Company.Trim();
        var asCompany = company != null && (settings.UseCompanyAsAccountName || draft.RequiresVatAccount);

        var accountName = asCompany
            ? company
            : !string.IsNullOrWhiteSpace(personName) ? personName : company ?? email ?? $"#{order.CustomerId}";

        var phone = Cut(billingAddress?.PhoneNumber, 30);

        draft.BuyerText = string.Join(", ", new[] { company, personName, email }
            .Where(part => !string.IsNullOrWhiteSpace(part))
            .Distinct());

        draft.Account = new ExactAccount
        {
            Name = Cut(accountName, 50),
            Status = "C",
            IsSales = true,
            Email = Cut(email, 100),
            Phone = phone,
            AddressLine1 = Cut(billingAddress?.Address1, 100),
            AddressLine2 = Cut(billingAddress?.Address2, 100),
            Postcode = Cut(billingAddress?.ZipPostalCode, 20),
            City = Cut(billingAddress?.City, 50),
            Country = await GetCountryCodeAsync(billingAddress),
            VATNumber = string.IsNullOrWhiteSpace(order.VatNumber) ? null : Cut(ExactHttpClient.NormalizeVatNumber(order.VatNumber), 30),
            Language = ExactDocumentTexts.IsDutch(draft.Language) ? "NL" : "EN",
            Remarks = Cut($"nopCommerce customer: {order.CustomerId}", 255)
        };

        if (asCompany && settings.CreateContactPersons && !string.IsNullOrWhiteSpace(billingAddress?.LastName + billingAddress?.FirstName))
        {
            draft.ContactPerson = new ExactContact
            {
                FirstName = Cut(billingAddress?.FirstName, 50),
                LastName = Cut(string.IsNullOrWhiteSpace(billingAddress?.LastName) ? billingAddress?.FirstName : billingAddress.LastName, 50),
                Email = Cut(email, 100),
                Phone = phone,
                IsMainContact = true
            };
        }

        //a delivery address only when it really differs from the billing address
        if (settings.SyncDeliveryAddress && shippingAddress != null && billingAddress != null && shippingAddress.Id != billingAddress.Id &&
            !(string.Equals(shippingAddress.Address1?.Trim(), billingAddress.Address1?.Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                string.Equals(shippingAddress.ZipPostalCode?.Trim(), billingAddress.ZipPostalCode?.Trim(), StringComparison.InvariantCultureIgnoreCase) &&
                shippingAddress.CountryId == billingAddress.CountryId))
        {
            draft.DeliveryAddress = new ExactAddress
            {
                Type = ExactOnlineDefaults.DeliveryAddressType,
                AddressLine1 = Cut(shippingAddress.Address1, 100),
                AddressLine2 = Cut(shippingAddress.Address2, 100),
                Postcode = Cut(shippingAddress.ZipPostalCode, 20),
                City = Cut(shippingAddress.City, 50),
                Country = await GetCountryCodeAsync(shippingAddress),
                Main = false
            };
        }
    }

    /// <summary>
    /// Builds the invoice of an order
    /// </summary>
    /// <param name="order">Order</param>
    /// <param name="settings">Settings</param>
    /// <param name="store">Store</param>
    /// <returns>Draft</returns>
    public virtual async Task<ExactInvoiceDraft> BuildAsync(Order order, ExactOnlineSettings settings, Store store)
    {
        var draft = new ExactInvoiceDraft
        {
            Language = await GetDocumentLanguageAsync(order, settings),
            IsPaid = IsPaid(order)
        };

        //the amounts of an order are always booked in its own currency
        var currencyCode = await GetPrimaryCurrencyCodeAsync();
        var divisionCurrency = settings.DivisionCurrency?.Trim();

        if (!string.IsNullOrWhiteSpace(divisionCurrency) && !string.Equals(currencyCode, divisionCurrency, StringComparison.InvariantCultureIgnoreCase))
        {
            draft.Error = $"De bestelling is in {currencyCode}, in Exact Online wordt in {divisionCurrency} geadministreerd.";
            draft.Retryable = false;

            return draft;
        }

        if (string.IsNullOrWhiteSpace(settings.SalesJournalCode))
        {
            draft.Error = "In Exact Online is geen verkoopdagboek ingesteld.";
            draft.Retryable = false;

            return draft;
        }

        if (string.IsNullOrWhiteSpace(settings.SalesAccountId))
        {
            draft.Error = "Er is geen grootboekrekening voor omzet ingesteld.";
            draft.Retryable = false;

            return draft;
        }

        await DecideTaxAsync(order, settings, draft);

        var taxFree = IsTaxFree(draft.TaxType);
        var taxCharged = Round2(order.OrderTax) != decimal.Zero;

        if (taxFree && taxCharged)
        {
            draft.Error = $"De bestelling bevat {order.OrderTax:0.00} aan belasting, maar fiscaliteit '{draft.TaxType}' aast op belastingvrij. " +
                "Stel de belasting op de order in op 0, of controleer de fiscaliteit.";
            draft.FailedStep = ExactLogType.Tax;
            draft.Retryable = false;

            return draft;
        }

        if (draft.RequiresVatAccount && string.IsNullOrWhiteSpace(order.VatNumber))
        {
            draft.Error = $"Fiscaliteit '{draft.TaxType}' vereist een BTW-nummer van de afnemer, dat ontbreekt op de order.";
            draft.FailedStep = ExactLogType.Tax;
            draft.Retryable = false;

            return draft;
        }

        if (draft.TaxType == ExactTaxType.ReverseCharge && string.IsNullOrWhiteSpace(draft.ForcedVatCode))
        {
            draft.Error = "Fiscaliteit 'Verleggingsregeling' vereist een tarief van de administratie, voor BTW " +
                "en Financ\u00e9n\\BTW\\Voorinstellingen BTW van de administratie.";
            draft.FailedStep = ExactLogType.Tax;
            draft.Retryable = false;

            return draft;
        }

        var lines = await BuildLinesAsync(order, settings, draft);

        if (!string.IsNullOrEmpty(draft.Error))
            return draft;

        draft.Lines.AddRange(lines);
        draft.ExpectedTotal = Round2(order.OrderTotal);

        if (draft.ExpectedTotal < decimal.Zero)
        {
            draft.Error = "De order heeft een negatief totaal, er kan niets worden gemaakt.";
            draft.Retryable = false;

            return draft;
        }

        if (draft.Lines.Count + 1 > ExactOnlineDefaults.MaxLineItems)
        {
            draft.Error = $"De order heeft {draft.Lines.Count} regels, de limiet is 300. " +
                "Het factuurbedrag klopt niet meer zodra de regels zijn ingekort.";
            draft.Retryable = false;

            return draft;
        }

        //whatever the order contains, Exact Online has to reconstruct the order total
        var difference = draft.ExpectedTotal - SimulateTotal(draft.Lines, taxFree);

        if (Math.Abs(difference) > 1.00m)
        {
            draft.Error = GetDifferenceError(draft.ExpectedTotal, difference, currencyCode);
            draft.FailedStep = ExactLogType.Tax;
            draft.Retryable = false;

            return draft;
        }

        await PrepareAccountAsync(order, settings, draft);

        draft.DocumentDate = GetDocumentDate(order, settings);
        draft.DeliveryDate = await GetDeliveryDateAsync(order, settings, draft.DocumentDate);

        //the description always carries the order number as reference
        var description = await FormatTemplateAsync(settings.InvoiceDescription, order, store, draft.Language);

        if (string.IsNullOrWhiteSpace(description) || !description.Contains(order.CustomOrderNumber ?? order.Id.ToString(), StringComparison.InvariantCultureIgnoreCase))
        {
            var stamp = ExactDocumentTexts.Format(draft.Language, "Order %1 on %2",
                order.CustomOrderNumber, ExactDocumentTexts.FormatDate(draft.Language, order.CreatedOnUtc.ToLocalDate()));

            description = string.IsNullOrWhiteSpace(description) ? stamp : stamp + " - " + description;
        }

        draft.Description = Cut(description.Replace("\n", " "), ExactOnlineDefaults.MaxDescriptionLength);
        draft.Remarks = Cut(await FormatTemplateAsync(settings.InvoiceRemarks, order, store, draft.Language), ExactOnlineDefaults.MaxRemarksLength);

        var paymentCondition = draft.IsPaid ? settings.PaidPaymentCondition : settings.UnpaidPaymentCondition;
        draft.PaymentCondition = string.IsNullOrWhiteSpace(paymentCondition) ? null : paymentCondition.Trim();

        return draft;
    }

    /// <summary>
    /// Resolves the tax codes of the draft against the codes on the administration, and
    /// determines the item and ledger account of every line. Returns false with an error
    /// message on the draft when a code cannot be resolved.
    /// </summary>
    /// <param name="draft">Draft</param>
    /// <param name="settings">Settings</param>
    /// <param name="vatCodes">Tax codes of the administration</param>
    /// <returns>true on success</returns>
    public virtual bool AssignCodes(ExactInvoiceDraft draft, ExactOnlineSettings settings, IList<ExactVatCode> vatCodes)
    {
        vatCodes ??= [];

        var forced = draft.ForcedVatCode;

        //the domestic tax codes configured, with their definition in the administration
        var domestic = new[] { settings.VatCodeHigh, settings.VatCodeLow, settings.VatCodeZero }
            .Where(code => !string.IsNullOrWhiteSpace(code))
            .Select(code => code.Trim())
            .Distinct(StringComparer.InvariantCultureIgnoreCase)
            .Select(code => (Code: code, VatCode: vatCodes.FirstOrDefault(item => string.Equals(item.Code?.Trim(), code, StringComparison.InvariantCultureIgnoreCase))))
            .ToList();

        //stops the build with a message on the draft
        string fail(string error)
        {
            draft.Error = error;
            draft.FailedStep = ExactLogType.Tax;
            draft.Retryable = false;

            return null;
        }

        //resolves a configured tax code, and stops the build when it is missing
        string require(string code, string name)
        {
            if (!string.IsNullOrWhiteSpace(code))
                return code.Trim();

            return fail($"Er is geen BTW-code voor {name} ingesteld, nodig voor fiscaliteit '{draft.TaxType}'.");
        }

        //resolves the tax code of a domestic rate, against the configured codes
        string requireDomestic(decimal rate, string description)
        {
            if (rate == decimal.Zero)
                return require(settings.VatCodeZero, "nultarief");

            var match = domestic.FirstOrDefault(item => item.VatCode?.Percentage != null &&
                Math.Abs(ExactHttpClient.ToPercent(item.VatCode.Percentage) - rate) <= 0.5m);

            if (match.Code != null)
                return match.Code;

            //no configured code matches, either a misconfiguration or an unusual rate
            var missing = domestic.Where(item => item.VatCode == null).Select(item => item.Code).ToList();

            return fail($"Het BTW-tarief {rate:0.##}% voor '{description}' komt niet overeen met een van de ingestelde tarieven (in de administratie: {string.Join(", ", domestic.Select(item => item.VatCode != null ? $"{item.Code} ({ExactHttpClient.ToPercent(item.VatCode.Percentage):0.##}%)" : item.Code + " (niet gevonden in de administratie)"))})." +
                (missing.Any() ? " Niet alle ingestelde BTW-codes bestaan in de administratie." : string.Empty) +
                " Stel een regel in op 'Financ\u00e9n > BTW > BTW-codes > Omzetbelasting' met dit percentage om dit tarief te gebruiken.");
        }

        //resolves the OSS tax code of the country of destination, against the codes of the administration
        string requireOss(decimal rate, string description)
        {
            if (rate == decimal.Zero)
                return require(settings.VatCodeZero, "nultarief (OSS)");

            var match = vatCodes.FirstOrDefault(item => !(item.IsBlocked ?? false) &&
                string.Equals(item.OssCountry?.Trim(), draft.CountryCode, StringComparison.InvariantCultureIgnoreCase) &&
                !string.Equals(item.VATTransactionType?.Trim(), "G", StringComparison.InvariantCultureIgnoreCase) &&
                item.Percentage.HasValue &&
                Math.Abs(ExactHttpClient.ToPercent(item.Percentage) - rate) <= 0.5m);

            if (match == null)
            {
                return fail($"Er is geen OSS BTW-code voor {draft.CountryCode} met tarief {rate:0.##}% gevonden voor '{description}'." +
                    " Stel een regel in op 'Financ\u00e9n > BTW > BTW-codes > Omzetbelasting' voor dit land en tarief.");
            }

            return match.Code?.Trim();
        }

        foreach (var line in draft.Lines)
        {
            if (!string.IsNullOrWhiteSpace(forced))
            {
                line.VatCode = forced;
            }
            else
            {
                line.VatCode = draft.TaxType switch
                {
                    ExactTaxType.IntraCommunityGoods => require(settings.VatCodeIntraCommunityGoods, "nultarief EU (goederen)"),
                    ExactTaxType.IntraCommunityServices => require(settings.VatCodeIntraCommunityServices, "nultarief EU (diensten)"),
                    ExactTaxType.Export => require(settings.VatCodeExport, "export buiten de EU"),
                    ExactTaxType.Exempt => require(settings.VatCodeExempt, "vrijgestelde omzet"),
                    ExactTaxType.Oss => requireOss(line.Rate, line.Description),
                    _ => requireDomestic(line.Rate, line.Description)
                };
            }

            if (!string.IsNullOrEmpty(draft.Error))
                return false;

            line.GLAccount = GetLedgerAccount(settings, line.Kind, draft.RevenueAccountId);

            if (settings.DocumentType == DocumentType.SalesInvoice)
            {
                line.ItemId = GetStandardItem(settings, line.Kind);

                if (string.IsNullOrWhiteSpace(line.ItemId))
                {
                    draft.Error = "Er is geen standaardproduct ingesteld voor dit type regel.";
                    draft.FailedStep = ExactLogType.Item;
                    draft.Retryable = false;

                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Builds the sales invoice of an order, one invoice line per line of the draft
    /// </summary>
    /// <param name="draft">Draft</param>
    /// <param name="settings">Settings</param>
    /// <param name="order">Order</param>
    /// <param name="accountId">Account id</param>
    /// <param name="contactId">Contact person id</param>
    /// <param name="deliveryAddressId">Delivery address id</param>
    /// <param name="singleAccount">True to use one shared account</param>
    /// <returns>Invoice</returns>
    public virtual ExactSalesInvoice BuildInvoice(ExactInvoiceDraft draft, ExactOnlineSettings settings, Order order,
        string accountId, string contactId, string deliveryAddressId, bool singleAccount)
    {
        var remarks = draft.Remarks;

        //on a shared account the buyer is only known from the remarks
        if (singleAccount && !string.IsNullOrWhiteSpace(draft.BuyerText))
        {
            remarks = Cut(ExactDocumentTexts.Get(draft.Language, "Customer") + ": " + draft.BuyerText +
                (string.IsNullOrWhiteSpace(remarks) ? string.Empty : "\n" + remarks), 1000);
        }

        var unitCode = string.IsNullOrWhiteSpace(settings.UnitCode) ? null : settings.UnitCode.Trim();
        var lineNumber = 0;

        draft.Invoice = new ExactSalesInvoice
        {
            OrderedBy = accountId,
            InvoiceTo = accountId,
            DeliverTo = string.IsNullOrWhiteSpace(deliveryAddressId) ? null : accountId,
            DeliverToAddress = string.IsNullOrWhiteSpace(deliveryAddressId) ? null : deliveryAddressId,
            InvoiceToContactPerson = string.IsNullOrWhiteSpace(contactId) ? null : contactId,
            Journal = settings.SalesJournalCode?.Trim(),
            OrderNumber = order.Id,
            YourRef = Cut(order.CustomOrderNumber ?? order.Id.ToString(), ExactOnlineDefaults.MaxYourRefLength),
            Description = draft.Description,
            Remarks = remarks,
            OrderDate = ExactHttpClient.FormatDate(order.CreatedOnUtc.ToLocalDate()),
            InvoiceDate = ExactHttpClient.FormatDate(draft.DocumentDate),
            PaymentCondition = draft.PaymentCondition,
            PaymentReference = Cut(order.CustomOrderNumber ?? order.Id.ToString(), 30),
            Currency = string.IsNullOrWhiteSpace(settings.DivisionCurrency) ? null : settings.DivisionCurrency.Trim(),
            SalesInvoiceLines = draft.Lines.Select(line => new ExactSalesInvoiceLine
            {
                Item = line.ItemId,
                Description = Cut(string.IsNullOrWhiteSpace(line.Description) ? "." : line.Description.Replace("\n", " "), ExactOnlineDefaults.MaxDescriptionLength),
                Quantity = line.Quantity,
                UnitPrice = line.UnitPrice,
                UnitCode = line.Kind == ExactLineKind.Product ? unitCode : null,
                VATCode = line.VatCode,
                GLAccount = line.GLAccount,
                DeliveryDate = ExactHttpClient.FormatDate(draft.DeliveryDate),
                Notes = Cut(line.Notes, 1000),
                LineNumber = ++lineNumber
            }).ToList()
        };

        return draft.Invoice;
    }

    /// <summary>
    /// Builds the sales entry posted per order, with the lines grouped per ledger account
    /// and tax code. A small difference with the order total is booked as rounding on the
    /// zero rate, a larger one stops the build.
    /// </summary>
    /// <param name="draft">Draft</param>
    /// <param name="settings">Settings</param>
    /// <param name="order">Order</param>
    /// <param name="accountId">Account id</param>
    /// <param name="paymentDays">Payment term</param>
    /// <param name="singleAccount">True to use one shared account</param>
    /// <returns>Entry</returns>
    public virtual ExactSalesEntry BuildEntry(ExactInvoiceDraft draft, ExactOnlineSettings settings, Order order,
        string accountId, int? paymentDays, bool singleAccount)
    {
        var taxFree = IsTaxFree(draft.TaxType);
        var language = draft.Language;
        var zeroCode = GetZeroVatCode(settings, draft.TaxType, draft.ForcedVatCode);
        var orderText = ExactDocumentTexts.Get(language, "Order") + " " + order.CustomOrderNumber;

        var lines = draft.Lines.GroupBy(line => (line.GLAccount ?? string.Empty, line.VatCode ?? string.Empty))
            .Select(group => new ExactSalesEntryLine
            {
                GLAccount = group.Key.Item1,
                VATCode = group.Key.Item2,
                AmountFC = group.Sum(line => Round2(line.AmountExclTax)),
                VATAmountFC = taxFree ? 0 : Round2(group.Sum(line => line.AmountInclTax - line.AmountExclTax)),
                Quantity = 1,
                Description = Cut(group.Select(line => line.Rate).Distinct().Count() == 1 && group.First().Rate > 0
                    ? orderText + " - " + ExactDocumentTexts.FormatRate(language, group.First().Rate) + " VAT"
                    : orderText, 60)
            })
            .ToList();

        var difference = draft.ExpectedTotal - lines.Sum(group => (group.AmountFC ?? 0) + (group.VATAmountFC ?? 0));

        if (Math.Abs(difference) > 1.00m)
        {
            draft.Error = GetDifferenceError(draft.ExpectedTotal, difference, settings.DivisionCurrency);
            draft.FailedStep = ExactLogType.Tax;
            draft.Retryable = false;

            return null;
        }

        if (difference != decimal.Zero)
        {
            if (Math.Abs(difference) > 0.05m)
            {
                draft.Warnings.Add($"De regels tellen niet op tot het orderbedrag ({draft.ExpectedTotal:0.00}, verschil {difference:0.00}). " +
                    "Dat is niet voortgekomen uit fooien: die zijn een regel op de order (Nummerbetalingsbedrag), en ook in ERP met rekeningnummer 8220 geboekt. " +
                    "Controleer of er een andere toeslag, nulregel of productregel is die niet wordt meegenomen, en of BTW zit in de catalogusprijs van een product waarvan de belasting uitstaat.");
            }

            var zeroLine = lines.FirstOrDefault(group =>
                string.Equals(group.VATCode, zeroCode, StringComparison.InvariantCultureIgnoreCase) && group.VATAmountFC == 0);

            if (zeroLine is not null)
                zeroLine.AmountFC += difference;
            else
            {
                lines.Add(new ExactSalesEntryLine
                {
                    GLAccount = GetLedgerAccount(settings, ExactLineKind.Rounding, draft.RevenueAccountId),
                    VATCode = zeroCode,
                    AmountFC = difference,
                    VATAmountFC = 0,
                    Quantity = 1,
                    Description = Cut(orderText + " (" + ExactDocumentTexts.Get(language, "Rounding") + ")", ExactOnlineDefaults.MaxDescriptionLength)
                });
            }
        }

        lines = lines.Where(group => group.AmountFC != 0 || group.VATAmountFC != 0).ToList();

        if (lines.Count == 0)
        {
            draft.Error = "Alle regels verwijzen naar dezelfde heetopelf, geen regels over om te verstouwen.";
            draft.Retryable = false;

            return null;
        }

        var lineNumber = 0;

        foreach (var group in lines)
            group.LineNumber = ++lineNumber;

        var description = draft.Description;

        if (singleAccount && !string.IsNullOrWhiteSpace(draft.BuyerText))
            description = Cut($"{description} - {draft.BuyerText}", ExactOnlineDefaults.MaxDescriptionLength);

        draft.Entry = new()
        {
            Customer = accountId,
            Journal = settings.SalesJournalCode?.Trim(),
            Type = ExactOnlineDefaults.EntryTypeInvoice,
            EntryDate = ExactHttpClient.FormatDate(draft.DocumentDate),
            DueDate = draft.IsPaid ? ExactHttpClient.FormatDate(draft.DocumentDate) : (paymentDays.HasValue
                ? ExactHttpClient.FormatDate(draft.DocumentDate.AddDays(paymentDays.Value)) : null),
            YourRef = Cut(order.CustomOrderNumber ?? order.Id.ToString(), ExactOnlineDefaults.MaxYourRefLength),
            OrderNumber = order.Id,
            Description = description,
            PaymentCondition = draft.PaymentCondition,
            PaymentReference = Cut(order.CustomOrderNumber ?? order.Id.ToString(), 30),
            Currency = string.IsNullOrWhiteSpace(settings.DivisionCurrency) ? null : settings.DivisionCurrency.Trim(),
            SalesEntryLines = lines
        };

        return draft.Entry;
    }

    /// <summary>
    /// Gets the description shown on a credit document, with the sequence appended when
    /// the order has been credited more than once
    /// </summary>
    /// <param name="language">Document language</param>
    /// <param name="refund">Refund sync row</param>
    /// <param name="invoiceNumber">Invoice number</param>
    /// <param name="orderNumber">Order number</param>
    /// <param name="sequence">Sequence of the credit on the order</param>
    /// <returns>Description</returns>
    public static string GetCreditDescription(string language, ExactRefundSync refund, string invoiceNumber, string orderNumber, int sequence)
    {
        var template = refund.RefundType == ExactRefundType.Void ? "Void of invoice %1 of order %2" : "Credit invoice %1 of order %2";
        var description = ExactDocumentTexts.Format(language, template, invoiceNumber, orderNumber);

        return Cut(sequence <= 1 ? description : description + " " + sequence, ExactOnlineDefaults.MaxDescriptionLength);
    }

    /// <summary>
    /// Gets the reference of a credit document: the invoice number and the order number,
    /// with the sequence when the order has been credited more than once
    /// </summary>
    /// <param name="invoiceNumber">Invoice number</param>
    /// <param name="orderNumber">Order number</param>
    /// <param name="sequence">Sequence of the credit on the order</param>
    /// <returns>Reference</returns>
    public static string GetCreditYourRef(string invoiceNumber, string orderNumber, int sequence)
    {
        return Cut(invoiceNumber + ExactOnlineDefaults.ReferenceSeparator + orderNumber +
            (sequence <= 1 ? string.Empty : $"\\{sequence}"), ExactOnlineDefaults.MaxYourRefLength);
    }

    /// <summary>
    /// Builds the corrective invoice for a refund. When the whole invoice is refunded the
    /// lines of the original invoice are copied with a negative quantity; otherwise the
    /// refunded amount is split pro rata over the tax codes of the original invoice.
    /// </summary>
    /// <param name="order">Order the refund belongs to</param>
    /// <param name="settings">Settings</param>
    /// <param name="invoice">The product invoice</param>
    /// <param name="invoiceLines">Lines of the product invoice</param>
    /// <param name="refund">Refund sync row</param>
    /// <param name="sequence">Sequence of the credit on the order</param>
    /// <param name="remainingAmount">Amount to credit, when set</param>
    /// <param name="language">Document language</param>
    /// <returns>Invoice and credited amount</returns>
    public virtual (ExactSalesInvoice Invoice, decimal CreditedAmount) BuildCreditNote(
        Order order, ExactOnlineSettings settings, ExactSalesInvoice invoice, IList<ExactSalesInvoiceLine> invoiceLines,
        ExactRefundSync refund, int sequence, decimal? remainingAmount, string language)
    {
        var full = refund.RefundType != ExactRefundType.Partial && remainingAmount is null;
        var lines = new List<ExactSalesInvoiceLine>();

        decimal amount;
        int lineNumber = 0;

        if (full && invoiceLines is not null && invoiceLines.Any())
        {
            //a full refund: the lines of the product invoice are copied, negative
            foreach (var line in invoiceLines.OrderBy(line => line.LineNumber ?? 0))
            {
                lines.Add(new()
                {
                    Item = line.Item,
                    Description = Cut(line.Description, ExactOnlineDefaults.MaxDescriptionLength) ?? ".",
                    Quantity = -(line.Quantity ?? 1),
                    UnitPrice = line.UnitPrice,
                    UnitCode = string.IsNullOrWhiteSpace(line.UnitCode) ? null : line.UnitCode.Trim(),
                    VATCode = line.VATCode?.Trim(),
                    GLAccount = line.GLAccount,
                    LineNumber = ++lineNumber
                });
            }

            amount = -Math.Abs(invoice.AmountFC ?? Round2(refund.Amount));
        }
        else
        {
            var target = Round2(remainingAmount ?? refund.Amount);

            //per tax code, with the rate and the ledger account that carries most of the amount
            var groups = (invoiceLines ?? [])
                .Where(line => !string.IsNullOrWhiteSpace(line.VATCode))
                .GroupBy(line => line.VATCode.Trim(), StringComparer.InvariantCultureIgnoreCase)
                .Select(group =>
                {
                    var excluding = group.Sum(line => line.AmountFC ?? Round2((line.Quantity ?? 1) * (line.UnitPrice ?? 0m)));
                    var tax = group.Sum(line => line.VATAmountFC ?? 0m);
                    var rate = group.Select(line => ExactHttpClient.ToPercent(line.VATPercentage)).FirstOrDefault(value => value != 0m);

                    if (rate == 0m && excluding != 0m && tax != 0m)
                        rate = Math.Round(tax / excluding * 100, 2);

                    var glAccount = group.GroupBy(line => line.GLAccount).OrderByDescending(item => item.Sum(line => Math.Abs(line.AmountFC ?? 0m))).First().Key;

                    return (VatCode: group.Key, Rate: rate, Total: excluding + tax, GLAccount: glAccount);
                })
                .Where(group => group.Total > 0m)
                .OrderByDescending(group => group.Total)
                .ToList();

            if (!groups.Any())
                groups.Add((GetZeroVatCode(settings, ExactTaxType.Domestic, null), 0m, target, settings.SalesAccountId));

            var total = groups.Sum(group => group.Total);
            var remaining = target;

            for (var index = 0; index < groups.Count; index++)
            {
                var share = index == groups.Count - 1 ? remaining : Round2(target * groups[index].Total / total);

                remaining -= share;

                if (share == 0m)
                    continue;

                lines.Add(new()
                {
                    Item = settings.GenericProductItemId?.Trim(),
                    Description = Cut($"{ExactDocumentTexts.Get(language, ExactDocumentTexts.CreditNoteDescription)} {ExactDocumentTexts.FormatRate(language, groups[index].Rate)}", ExactOnlineDefaults.MaxDescriptionLength),
                    Quantity = -1,
                    UnitPrice = Round2(share * 100 / (100 + groups[index].Rate)),
                    VATCode = groups[index].VatCode,
                    GLAccount = groups[index].GLAccount ?? settings.SalesAccountId?.Trim(),
                    LineNumber = ++lineNumber
                });
            }

            //the credited amount is the target, the tax is included in the unit prices
            amount = -target;
        }

        return (new ExactSalesInvoice
        {
            OrderedBy = invoice.OrderedBy ?? invoice.InvoiceTo,
            InvoiceTo = invoice.InvoiceTo ?? invoice.OrderedBy,
            Journal = string.IsNullOrWhiteSpace(invoice.Journal) ? settings.SalesJournalCode?.Trim() : invoice.Journal.Trim(),
            OrderNumber = order.Id,
            YourRef = GetCreditYourRef(invoice.InvoiceNumber?.ToString() ?? string.Empty, order.CustomOrderNumber, sequence),
            Description = GetCreditDescription(language, refund, invoice.InvoiceNumber?.ToString() ?? string.Empty, order.CustomOrderNumber, sequence),
            InvoiceDate = ExactHttpClient.FormatDate(ExactHttpClient.GetToday()),
            Currency = invoice.Currency,
            SalesInvoiceLines = lines
        }, amount);
    }

    /// <summary>
    /// Builds the sales entry that credits a sales entry, with the same ledger accounts
    /// and tax codes as the original
    /// </summary>
    /// <param name="order">Order the refund belongs to</param>
    /// <param name="settings">Settings</param>
    /// <param name="entry">The sales entry</param>
    /// <param name="entryLines">Lines of the sales entry</param>
    /// <param name="refund">Refund sync row</param>
    /// <param name="sequence">Sequence of the credit on the order</param>
    /// <param name="remainingAmount">Amount to credit, when set</param>
    /// <param name="language">Document language</param>
    /// <returns>Entry and credited amount</returns>
    public virtual (ExactSalesEntry Entry, decimal CreditedAmount) BuildCreditEntry(
        Order order, ExactOnlineSettings settings, ExactSalesEntry entry, IList<ExactSalesEntryLine> entryLines,
        ExactRefundSync refund, int sequence, decimal? remainingAmount, string language)
    {
        const int lineCount = 1;

        var full = refund.RefundType != ExactRefundType.Partial && remainingAmount is null;
        var sourceLines = entryLines ?? new List<ExactSalesEntryLine>();
        var lines = new List<ExactSalesEntryLine>();

        decimal amount;

        if (full && sourceLines.Any())
        {
            lines.AddRange(sourceLines.Select(line => new ExactSalesEntryLine
            {
                GLAccount = line.GLAccount,
                VATCode = line.VATCode?.Trim(),
                AmountFC = -(line.AmountFC ?? 0m),
                VATAmountFC = -(line.VATAmountFC ?? 0m),
                Quantity = lineCount,
                Description = Cut(line.Description, ExactOnlineDefaults.MaxDescriptionLength)
            }));

            amount = lines.Sum(line => (line.AmountFC ?? 0m) + (line.VATAmountFC ?? 0m));
        }
        else
        {
            var target = Round2(remainingAmount ?? refund.Amount);

            var groups = sourceLines
                .Select(line => (Line: line, Total: (line.AmountFC ?? 0m) + (line.VATAmountFC ?? 0m)))
                .Where(item => item.Total > 0m)
                .OrderByDescending(item => item.Total)
                .ToList();

            if (!groups.Any())
            {
                lines.Add(new()
                {
                    GLAccount = settings.SalesAccountId?.Trim(),
                    VATCode = GetZeroVatCode(settings, ExactTaxType.Domestic, null),
                    AmountFC = -target,
                    VATAmountFC = 0m,
                    Quantity = lineCount,
                    Description = Cut(ExactDocumentTexts.Get(language, ExactDocumentTexts.CreditNoteDescription), ExactOnlineDefaults.MaxDescriptionLength)
                });
            }
            else
            {
                var total = groups.Sum(item => item.Total);
                var remaining = target;

                for (var index = 0; index < groups.Count; index++)
                {
                    var share = index == groups.Count - 1 ? remaining : Round2(target * groups[index].Total / total);

                    remaining -= share;

                    if (share == 0m)
                        continue;

                    //the tax share follows the proportion of tax on the original line
                    var tax = groups[index].Line.VATAmountFC ?? 0m;
                    var vatShare = groups[index].Total == 0m ? 0m : Round2(share * tax / groups[index].Total);

                    lines.Add(new()
                    {
                        GLAccount = groups[index].Line.GLAccount,
                        VATCode = groups[index].Line.VATCode?.Trim(),
                        AmountFC = -(share - vatShare),
                        VATAmountFC = -vatShare,
                        Quantity = lineCount,
                        Description = Cut(ExactDocumentTexts.Get(language, ExactDocumentTexts.CreditNoteDescription), ExactOnlineDefaults.MaxDescriptionLength)
                    });
                }
            }

            amount = -target;
        }

        var lineNumber = 0;

        foreach (var line in lines)
            line.LineNumber = ++lineNumber;

        return (new ExactSalesEntry
        {
            Customer = entry.Customer,
            Journal = string.IsNullOrWhiteSpace(entry.Journal) ? settings.SalesJournalCode?.Trim() : entry.Journal.Trim(),
            Type = ExactOnlineDefaults.EntryTypeCreditNote,
            EntryDate = ExactHttpClient.FormatDate(ExactHttpClient.GetToday()),
            YourRef = GetCreditYourRef(entry.EntryNumber?.ToString() ?? entry.InvoiceNumber?.ToString() ?? string.Empty, order.CustomOrderNumber, sequence),
            OrderNumber = order.Id,
            Description = GetCreditDescription(language, refund, entry.EntryNumber?.ToString() ?? entry.InvoiceNumber?.ToString() ?? string.Empty, order.CustomOrderNumber, sequence),
            Currency = entry.Currency,
            SalesEntryLines = lines
        }, amount);
    }

    #endregion

    #region Fields

    private readonly CurrencySettings currencySettings = currencySettings;
    private readonly IAddressService addressService = addressService;
    private readonly ICountryService countryService = countryService;
    private readonly ICurrencyService currencyService = currencyService;
    private readonly ICustomerService customerService = customerService;
    private readonly IExactTaxMappingService taxMappingService = taxMappingService;
    private readonly IGiftCardService giftCardService = giftCardService;
    private readonly ILanguageService languageService = languageService;
    private readonly ILocalizationService localizationService = localizationService;
    private readonly IOrderService orderService = orderService;
    private readonly IPaymentPluginManager paymentPluginManager = paymentPluginManager;
    private readonly IProductService productService = productService;
    private readonly IRewardPointService rewardPointService = rewardPointService;
    private readonly IShipmentService shipmentService = shipmentService;
    private readonly TaxSettings taxSettings = taxSettings;

    #endregion
}
