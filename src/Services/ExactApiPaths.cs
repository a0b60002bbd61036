/*
 * Collects the relative REST resource paths and the $select field lists that the HTTP client puts
 * into its request URLs. The invoice and sales entry selections reuse field lists declared on
 * ExactHttpClient and add Created to them.
 */
namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// The Exact Online REST resources, relative to the division URL
/// </summary>
public static class ExactApiPaths
{
    public const string Account = "crm/Accounts";
    public const string Contact = "crm/Contacts";
    public const string Address = "crm/Addresses";
    public const string Items = "logistics/Items";
    public const string SalesInvoices = "salesinvoice/SalesInvoices";
    public const string SalesInvoiceLines = "salesinvoice/SalesInvoiceLines";
    public const string PrintedSalesInvoices = "salesinvoice/PrintedSalesInvoices";
    /// <summary>
    /// Also addressed with a parenthesised GUID key when a single sales entry is updated.
    /// </summary>
    public const string SalesEntries = "salesentry/SalesEntries";
}

/// <summary>
/// The fields read of each entity ($select)
/// </summary>
public static class ExactSelect
{
    public const string Account = "ID,Code,Name,Email,VATNumber,Blocked,IsSales,Status";
    public const string Item = "ID,Code,Description,IsSalesItem,GLRevenue,SalesVatCode,Notes,EndDate";
    /// <summary>
    /// Changing ExactHttpClient.SalesInvoiceFields changes this selection too.
    /// </summary>
    public const string SalesInvoice = ExactHttpClient.SalesInvoiceFields + ",Created";
    public const string SalesInvoiceLine = "InvoiceID,LineNumber,Item,Description,Quantity,UnitPrice,UnitCode,VATCode,GLAccount,AmountFC,VATAmountFC,VATPercentage";
    public const string SalesEntry = ExactHttpClient.SalesEntryFields + ",Created";
}
