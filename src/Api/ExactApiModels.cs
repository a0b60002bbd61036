/*
 * The Exact Online REST entities the plugin reads and writes. The JSON names are the property names (OData
 * style); a null property is left out of a request body, so what may stay unset is nullable.
 */
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.ExactOnline.Api;

/// <summary>
/// Reply from the OAuth token endpoint. It is the only type here with explicit JsonProperty names,
/// because these fields are snake_case rather than OData property names. In OAuth 2.0 a failed
/// token request answers with error and error_description, which land in the last two properties
/// instead of the tokens.
/// </summary>
public class ExactTokenResponse
{
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }
    [JsonProperty("refresh_token")]
    public string RefreshToken { get; set; }
    /// <summary>
    /// Token lifetime in seconds, as OAuth 2.0 defines expires_in; being a plain int, it reads as 0
    /// when the field is absent.
    /// </summary>
    [JsonProperty("expires_in")]
    public int ExpiresIn { get; set; }
    [JsonProperty("token_type")]
    public string TokenType { get; set; }
    [JsonProperty("error")]
    public string Error { get; set; }
    [JsonProperty("error_description")]
    public string ErrorDescription { get; set; }
}

/// <summary>
/// Profile of the signed-in user; CurrentDivision is nullable, so a reply without it stays
/// distinguishable from division 0.
/// </summary>
public class ExactMe
{
    public int? CurrentDivision { get; set; }
    public string FullName { get; set; }
    public string UserName { get; set; }
    public string Email { get; set; }
    public string PackageCode { get; set; }
}

/// <summary>
/// Code is a non-nullable int, so it reads as 0 when absent. The settings page uses it as the
/// dropdown value and, together with the trimmed Country and Currency, in the label.
/// </summary>
public class ExactDivision
{
    public int Code { get; set; }
    public string Description { get; set; }
    public string Country { get; set; }
    public string Currency { get; set; }
    public string VATNumber { get; set; }
    public int? Status { get; set; }
    public bool? IsPrimary { get; set; }
}

public class ExactJournal
{
    public string Code { get; set; }
    public string Description { get; set; }
    public int? Type { get; set; }
}

/// <summary>
/// The settings page hides accounts whose IsBlocked is true, with null counted as not blocked, and
/// stores ID rather than Code as the chosen value.
/// </summary>
public class ExactGLAccount
{
    public string ID { get; set; }
    public string Code { get; set; }
    public string Description { get; set; }
    public bool? IsBlocked { get; set; }
}

/// <summary>
/// On the settings page this list is narrowed by ExactOnlineService.IsSalesVatCode, and Percentage
/// goes through ExactHttpClient.ToPercent for the label. A non-blank OssCountry or EUSalesListing
/// is appended in brackets, and the trimmed Code is the stored value.
/// </summary>
public class ExactVatCode
{
    public string Code { get; set; }
    public string Description { get; set; }
    public decimal? Percentage { get; set; }
    public bool? IsBlocked { get; set; }
    public string VATTransactionType { get; set; }
    public string OssCountry { get; set; }
    public string EUSalesListing { get; set; }
    public bool? Charged { get; set; }
}

public class ExactPaymentCondition
{
    public string Code { get; set; }
    public string Description { get; set; }
    public int? PaymentDays { get; set; }
}

/// <summary>
/// The settings page keys layouts on ID and shows the ID as text when Description is null.
/// </summary>
public class ExactLayout
{
    public string ID { get; set; }
    public string Description { get; set; }
}

/// <summary>
/// ID is a non-nullable int, unlike most keys here, which are strings; absent, it reads as 0. The
/// settings page sorts these numerically and fetches them only when the document type setting is
/// SalesEntry.
/// </summary>
public class ExactDocumentType
{
    public int ID { get; set; }
    public string Description { get; set; }
}

/// <summary>
/// In single-account contact mode the settings page lists these by ID, labelled with the trimmed
/// Code and the Name.
/// </summary>
public class ExactAccount
{
    public string ID { get; set; }
    public string Code { get; set; }
    public string Name { get; set; }
    public string Status { get; set; }
    public bool? IsSales { get; set; }
    public bool? Blocked { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public string AddressLine1 { get; set; }
    public string AddressLine2 { get; set; }
    public string Postcode { get; set; }
    public string City { get; set; }
    public string Country { get; set; }
    public string VATNumber { get; set; }
    public string Language { get; set; }
    public string Remarks { get; set; }
}

public class ExactContact
{
    public string ID { get; set; }
    public string Account { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string Email { get; set; }
    public string Phone { get; set; }
    public bool? IsMainContact { get; set; }
}

public class ExactAddress
{
    public string ID { get; set; }
    public string Account { get; set; }
    public int? Type { get; set; }
    public string AddressLine1 { get; set; }
    public string AddressLine2 { get; set; }
    public string Postcode { get; set; }
    public string City { get; set; }
    public string Country { get; set; }
    public bool? Main { get; set; }
}

/// <summary>
/// The settings page lists items by ID with the trimmed Code in the label, and only when the
/// document type setting is SalesInvoice. EndDate is carried as a string, not as a date type.
/// </summary>
public class ExactItem
{
    public string ID { get; set; }
    public string Code { get; set; }
    public string Description { get; set; }
    public bool? IsSalesItem { get; set; }
    public string GLRevenue { get; set; }
    public string SalesVatCode { get; set; }
    public string Notes { get; set; }
    public string EndDate { get; set; }
}

/// <summary>
/// Lines are nested in SalesInvoiceLines rather than sent separately. Dates are strings, so their
/// format is whatever the caller writes, and amounts are decimal.
/// </summary>
public class ExactSalesInvoice
{
    public string InvoiceID { get; set; }
    public int? InvoiceNumber { get; set; }
    public int? Status { get; set; }
    public int? Type { get; set; }
    public decimal? AmountFC { get; set; }
    public string Document { get; set; }
    public string OrderedBy { get; set; }
    public string InvoiceTo { get; set; }
    public string DeliverTo { get; set; }
    public string DeliverToAddress { get; set; }
    public string InvoiceToContactPerson { get; set; }
    public string Journal { get; set; }
    public int? OrderNumber { get; set; }
    public string YourRef { get; set; }
    public string Description { get; set; }
    public string Remarks { get; set; }
    public string OrderDate { get; set; }
    public string InvoiceDate { get; set; }
    public string PaymentCondition { get; set; }
    public string PaymentReference { get; set; }
    public string Currency { get; set; }
    public string Created { get; set; }
    public List<ExactSalesInvoiceLine> SalesInvoiceLines { get; set; }
}

public class ExactSalesInvoiceLine
{
    public string InvoiceID { get; set; }
    public int? LineNumber { get; set; }
    public string Item { get; set; }
    public string Description { get; set; }
    public decimal? Quantity { get; set; }
    public decimal? UnitPrice { get; set; }
    public string UnitCode { get; set; }
    public string VATCode { get; set; }
    public string GLAccount { get; set; }
    public string DeliveryDate { get; set; }
    public string Notes { get; set; }
    public decimal? AmountFC { get; set; }
    public decimal? VATAmountFC { get; set; }
    public decimal? VATPercentage { get; set; }
}

/// <summary>
/// Unlike ExactSalesInvoiceLine, an entry line in SalesEntryLines has no Item or UnitPrice field;
/// each line names a GLAccount and a VATCode directly.
/// </summary>
public class ExactSalesEntry
{
    public string EntryID { get; set; }
    public int? EntryNumber { get; set; }
    public int? InvoiceNumber { get; set; }
    public int? Status { get; set; }
    public int? Type { get; set; }
    public decimal? AmountFC { get; set; }
    public string Customer { get; set; }
    public string Journal { get; set; }
    public string EntryDate { get; set; }
    public string DueDate { get; set; }
    public string YourRef { get; set; }
    public int? OrderNumber { get; set; }
    public string Description { get; set; }
    public string PaymentCondition { get; set; }
    public string PaymentReference { get; set; }
    public string Currency { get; set; }
    public string Document { get; set; }
    public string Created { get; set; }
    public List<ExactSalesEntryLine> SalesEntryLines { get; set; }
}

public class ExactSalesEntryLine
{
    public int? LineNumber { get; set; }
    public string GLAccount { get; set; }
    public string VATCode { get; set; }
    public decimal? AmountFC { get; set; }
    public decimal? VATAmountFC { get; set; }
    public decimal? Quantity { get; set; }
    public string Description { get; set; }
}

public class ExactPrintedSalesInvoice
{
    public string InvoiceID { get; set; }
    public string DocumentLayout { get; set; }
    public bool? SendEmailToCustomer { get; set; }
    public string Document { get; set; }
    public string DocumentCreationError { get; set; }
    public string EmailCreationError { get; set; }
}

public class ExactDocument
{
    public string ID { get; set; }
    public int? Type { get; set; }
    public string Subject { get; set; }
    public string Account { get; set; }
    public string DocumentDate { get; set; }
}

public class ExactDocumentAttachment
{
    public string ID { get; set; }
    public string Document { get; set; }
    public string FileName { get; set; }
    public string Attachment { get; set; }
    public string Url { get; set; }
}
