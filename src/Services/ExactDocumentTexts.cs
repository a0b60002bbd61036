/*
 * Supplies the Dutch or English wording for Exact invoices and credit notes from one table keyed
 * by the public constants below. Get looks a key up case-insensitively and picks the Dutch or
 * English half of the entry. Format runs Get, rewrites %1-style placeholders into composite-format
 * ones and fills them with culture-aware formatting. IsDutch decides the language for every
 * method, so an empty language selects Dutch, and GetCulture, FormatDate and FormatRate all derive
 * their formatting from that same choice.
 */
using System.Globalization;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Texts we put on Exact invoices and credit notes (line descriptions, totals, notes, pdf titles).
/// Dutch is the reference, English the fallback: any other store language is rendered as English.
/// </summary>
public static partial class ExactDocumentTexts
{
    /// <summary>
    /// Keys compare case-insensitively, so "shipping" finds the Shipping entry. Each value holds
    /// the Dutch text first, then the English one. The last three entries are keyed by their own
    /// English template, so Format can be called with the template itself as the key.
    /// </summary>
    private static readonly Dictionary<string, (string Nl, string En)> Texts =
        new(StringComparer.InvariantCultureIgnoreCase)
        {
            [Shipping] = ("Verzending", Shipping),
            [PaymentFee] = ("Betaaltoeslag", "Payment fee"),
            [CheckoutAttributes] = ("Checkout attributen", "Checkout attributes"),
            [Discount] = ("Korting", Discount),
            [OrderDiscount] = ("Orderkorting", "Order discount"),
            [GiftCard] = ("Waardebon", "Gift card"),
            [RewardPoints] = ("Puntenaftrek", "Reward points"),
            [Rounding] = ("Afronding", Rounding),
            [Adjustment] = ("Correctie", Adjustment),
            [ArticleNumber] = ("Artikelnummer", "Article number"),
            [Order] = ("Order", Order),
            [OrderOf] = ("Order van", "Order of"),
            [CreditNoteTitle] = ("Creditnota", "Credit note"),
            [CreditNoteDescription] = ("Creditnota", "Credit note"),
            [CancellationDescription] = ("Annulering", "Cancellation"),
            [Refund] = ("Terugbetaling", Refund),
            [InvoiceNote] = ("Factuur voor order", "Invoice for order"),
            [Customer] = ("Klant", Customer),
            [ItemProduct] = ("Product", "Product"),
            [ItemShipping] = ("Verzending", "Shipping"),
            [ItemPaymentFee] = ("Betaaltoeslag", "Payment fee"),
            [ItemDiscount] = ("Korting", "Discount"),
            [ItemGiftCard] = ("Waardebon", "Gift card"),
            [ItemRounding] = ("Afronding", "Rounding"),
            [InvoicePdf] = ("Factuur", "Invoice"),
            [CreditNotePdf] = ("Creditnota", "Credit note"),
            ["Order %1 on %2"] = ("Order %1 van %2", "Order %1 on %2"),
            ["Credit invoice %1 of order %2"] = ("Creditnota bij factuur %1 van order %2", "Credit invoice %1 of order %2"),
            ["Void of invoice %1 of order %2"] = ("Annulering van factuur %1 van order %2", "Void of invoice %1 of order %2")
        };

    /// <summary>
    /// These are const, so the table above can use them as keys even though it is declared first;
    /// as static readonly fields they would still be null when the table is built, and adding a
    /// null key would throw.
    /// </summary>
    public const string Shipping = nameof(Shipping);
    public const string PaymentFee = nameof(PaymentFee);
    public const string CheckoutAttributes = nameof(CheckoutAttributes);
    public const string Discount = nameof(Discount);
    public const string OrderDiscount = nameof(OrderDiscount);
    public const string GiftCard = nameof(GiftCard);
    public const string RewardPoints = nameof(RewardPoints);
    public const string Rounding = nameof(Rounding);
    public const string Adjustment = nameof(Adjustment);
    public const string ArticleNumber = nameof(ArticleNumber);
    public const string Order = nameof(Order);
    public const string OrderOf = nameof(OrderOf);
    public const string CreditNoteTitle = nameof(CreditNoteTitle);
    public const string CreditNoteDescription = nameof(CreditNoteDescription);
    public const string CancellationDescription = nameof(CancellationDescription);
    public const string Refund = nameof(Refund);
    public const string InvoiceNote = nameof(InvoiceNote);
    public const string Customer = nameof(Customer);
    public const string ItemProduct = nameof(ItemProduct);
    public const string ItemShipping = nameof(ItemShipping);
    public const string ItemPaymentFee = nameof(ItemPaymentFee);
    public const string ItemDiscount = nameof(ItemDiscount);
    public const string ItemGiftCard = nameof(ItemGiftCard);
    public const string ItemRounding = nameof(ItemRounding);
    public const string InvoicePdf = nameof(InvoicePdf);
    public const string CreditNotePdf = nameof(CreditNotePdf);

    /// <summary>
    /// Returns the text for the given key and the store language.
    /// Falls back to English for any language that is not Dutch.
    /// </summary>
    public static string Get(string language, string key)
    {
        // An unknown key comes back unchanged, so a missing entry shows the key text instead of
        // failing.
        if (!Texts.TryGetValue(key, out var texts))
            return key;

        return IsDutch(language) ? texts.Nl : texts.En;
    }

    /// <summary>Returns the text for the given key with placeholders filled in ({0}, {1}, ... or %1, %2, ...).</summary>
    public static string Format(string language, string key, params object[] args)
    {
        // Each %n with n from 1 to 9 becomes {n-1}: "Order %1 van %2" turns into "Order {0} van
        // {1}", and with arguments 42 and "Klant" the result is "Order 42 van Klant". Existing {0}
        // placeholders pass through untouched, and literal braces in a text would make
        // string.Format throw.
        var text = System.Text.RegularExpressions.Regex.Replace(Get(language, key), "%([1-9])", match => "{" + (match.Groups[1].Value[0] - '1') + "}");
        return string.Format(GetCulture(language), text, args);
    }

    /// <summary>Date format for the store language.</summary>
    public static string FormatDate(string language, DateTime date)
    {
        // Only the pattern depends on the language; the date itself is always rendered with the
        // invariant culture.
        return date.ToString(IsDutch(language) ? MonthDateFormat : DefaultDateFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>Percentage for the store language.</summary>
    public static string FormatRate(string language, decimal rate)
    {
        // The number is formatted with the store culture, so its decimal separator follows that
        // language, and the percent suffix is appended after it.
        return rate.ToString(PlainDateFormat, GetCulture(language)) + Percent;
    }

    /// <summary>True when the language identifier is empty or means Dutch.</summary>
    public static bool IsDutch(string language)
    {
        // Matches by prefix and ignores case, so any identifier that starts with the Dutch culture
        // name counts as Dutch.
        return string.IsNullOrWhiteSpace(language) || language.StartsWith(DutchCultureName, StringComparison.InvariantCultureIgnoreCase);
    }

    /// <summary>Culture for number and date formatting for the store language.</summary>
    public static CultureInfo GetCulture(string language)
    {
        // If the culture cannot be created, the invariant culture is returned so that formatting
        // still succeeds.
        try
        {
            return CultureInfo.GetCultureInfo(IsDutch(language) ? DutchCultureName : EnglishCultureName);
        }
        catch
        {
            return CultureInfo.InvariantCulture;
        }
    }
}
