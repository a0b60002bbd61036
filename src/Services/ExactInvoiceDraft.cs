/*
 * Holds one sales invoice as it is built for Exact, along with the result of sending it: header
 * values, customer records, line drafts and collected warnings, plus the returned invoice or
 * entry, error text, failing step and retry flag. Both helpers only read the lines and header. One
 * joins the lines' distinct VAT codes, and the other renders a subset of header and line fields as
 * indented JSON text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public class ExactInvoiceDraft
{
    public ExactTaxType TaxType { get; set; }

    public string ForcedVatCode { get; set; }

    public string RevenueAccountId { get; set; }

    public string CountryCode { get; set; }

    public bool IsBusiness { get; set; }

    public decimal ExpectedTotal { get; set; }

    public string Language { get; set; }

    public DateTime DocumentDate { get; set; }

    public DateTime DeliveryDate { get; set; }

    public string Description { get; set; }

    public string Remarks { get; set; }

    public string PaymentCondition { get; set; }

    public bool IsPaid { get; set; }

    public string Email { get; set; }

    public ExactAccount Account { get; set; }

    public ExactContact ContactPerson { get; set; }

    public ExactAddress DeliveryAddress { get; set; }

    public string BuyerText { get; set; }

    public bool RequiresOwnAccount { get; set; }

    public bool RequiresVatAccount { get; set; }

    public List<ExactLineDraft> Lines { get; } = new List<ExactLineDraft>();

    public IList<string> Warnings { get; } = new List<string>();

    /// <summary>
    /// A failure is attributed to the order upload step unless code sets another step.
    /// </summary>
    public ExactLogType FailedStep { get; set; } = ExactLogType.OrderUpload;

    /// <summary>
    /// Starts as retryable, so a failure counts as retryable until this is set to false.
    /// </summary>
    public bool Retryable { get; set; } = true;

    public ExactSalesInvoice Invoice { get; set; }

    public ExactSalesEntry Entry { get; set; }

    public string Error { get; set; }

    public string Sku { get; set; }

    public string GetVatCodes()
    {
        // Blank and null codes are dropped, and duplicates are removed in order of first
        // appearance with a case-sensitive comparison. For example, codes "A", null, "A", "B" give
        // "A/B", and no usable codes give an empty string.
        return string.Join("/", Lines.Select(line => line.VatCode).Where(code => !string.IsNullOrWhiteSpace(code)).Distinct());
    }

    public string FormatSummary()
    {
        try
        {
            // Only the date part of DocumentDate is written, and a null Account produces a null
            // name. DeliveryDate, Remarks, the contact, the address and the notes are left out.
            return "Sent invoice (draft):" + Environment.NewLine + JsonConvert.SerializeObject(new
            {
                TaxType = TaxType.ToString(),
                CountryCode,
                IsBusiness,
                ForcedVatCode,
                ExpectedTotal,
                Language,
                DocumentDate = DocumentDate.ToString("yyyy-MM-dd"),
                Description,
                PaymentCondition,
                Account = Account?.Name,
                Email,
                Lines = Lines.Select(line => new
                {
                    Kind = line.Kind.ToString(),
                    line.Description,
                    line.Quantity,
                    line.AmountExclTax,
                    line.AmountInclTax,
                    line.Rate,
                    line.VatCode,
                    line.GLAccount,
                    line.ItemId,
                    line.ItemCode
                })
            }, Formatting.Indented);
        }
        catch
        {
            // Any serialization exception is swallowed, so callers get null instead of an
            // exception.
            return null;
        }
    }
}
