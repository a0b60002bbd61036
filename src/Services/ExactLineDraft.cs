/*
 * Describes one invoice line with its kind, texts, amounts with and without tax, quantity (default
 * one), VAT rate and code, ledger account and item identifiers. The unit price is derived from
 * these on each read.
 */
using System;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public class ExactLineDraft
{
    public ExactLineKind Kind { get; set; }

    public string Description { get; set; }

    public string Notes { get; set; }

    public decimal AmountExclTax { get; set; }

    public decimal AmountInclTax { get; set; }

    public decimal Quantity { get; set; } = decimal.One;

    public decimal UnitPrice
    {
        // A zero quantity is treated as one, so the division cannot throw. For example, 10 over 3
        // gives 3.3333, and 5 over 0 gives 5.
        get => Math.Round(AmountExclTax / (Quantity == decimal.Zero ? decimal.One : Quantity), 4, MidpointRounding.AwayFromZero);
    }

    public decimal Rate { get; set; }

    public bool IsGoods { get; set; }

    public string VatCode { get; set; }

    public string GLAccount { get; set; }

    public string ItemId { get; set; }

    public string ItemCode { get; set; }

    public string ItemDescription { get; set; }

    public string Sku { get; set; }
}
