/*
 * Names the integration's setting choices and the states of synced orders, refunds, payments,
 * documents and log entries. Every member has an explicit number, all multiples of ten, so values
 * never depend on declaration order and a new member can sit between two others without shifting
 * any.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.ExactOnline.Domain;

public enum ExactRegion
{
    Netherlands = 0,
    Belgium = 10,
    Germany = 20,
    UnitedKingdom = 30,
    UnitedStates = 40,
    Spain = 50,
    France = 60
}

public enum ExactTaxType
{
    Domestic = 0,
    IntraCommunityGoods = 10,
    IntraCommunityServices = 20,
    Export = 30,
    Oss = 40,
    Exempt = 50,
    ReverseCharge = 60
}

public enum ExportTrigger
{
    Manual = 0,
    OrderPaid = 10,
    OrderPlaced = 20,
    OrderShipped = 30,
    OrderCompleted = 40
}

public enum CustomerType
{
    Any = 0,
    Business = 10,
    Consumer = 20
}

public enum ContactMode
{
    PerCustomer = 0,
    SingleAccount = 10
}

public enum InvoiceDateSource
{
    OrderCreated = 0,
    OrderPaid = 10,
    ExportDate = 20
}

public enum DocumentType
{
    SalesInvoice = 0,
    SalesEntry = 10
}

public enum DocumentLanguage
{
    Dutch = 0,
    English = 10,
    CustomerLanguage = 20
}

public enum ShippingDateSource
{
    InvoiceDate = 0,
    ShippedDate = 10,
    OrderDate = 20
}

public enum SalesType
{
    Goods = 0,
    Services = 10
}

public enum ProductKey
{
    Sku = 0,
    Id = 10,
    Gtin = 20,
    ManufacturerPartNumber = 30
}

public enum ItemSyncMode
{
    GenericItem = 0,
    MatchExisting = 10,
    MatchAndCreate = 20
}

/// <summary>
/// No member is 0, as also in the refund status, refund type, log type and log level enums, so a
/// default value of this type matches no name.
/// </summary>
public enum ExactSyncStatus
{
    Pending = 10,
    Uploaded = 20,
    Failed = 30,
    Abandoned = 40,
    Voided = 50,
    Skipped = 70
}

/// <summary>
/// Uses the same numbers as ExactSyncStatus for Pending, Failed, Abandoned and Skipped, with
/// Created taking the 20 that Uploaded has there.
/// </summary>
public enum ExactRefundStatus
{
    Pending = 10,
    Created = 20,
    Failed = 30,
    Abandoned = 40,
    Skipped = 70
}

public enum ExactRefundType
{
    Partial = 10,
    Full = 20,
    Void = 30
}

public enum ExactPaymentStatus
{
    None = 0,
    Open = 10,
    Paid = 20,
    Voided = 30
}

/// <summary>
/// Unlike the sync and refund statuses it has None at 0, so a default value reads as None.
/// </summary>
public enum ExactDocumentStatus
{
    None = 0,
    Pending = 10,
    Sent = 20,
    Failed = 30,
    Abandoned = 40,
    Skipped = 70
}

public enum UploadSource
{
    None = 0,
    Scheduled = 10,
    Manual = 20,
    Bulk = 30,
    Event = 40
}

public enum ExactLogType
{
    Connection = 10,
    OrderUpload = 20,
    Payment = 30,
    Contact = 40,
    Item = 50,
    CreditNote = 60,
    PaymentStatus = 70,
    Tax = 80,
    Document = 90
}

public enum ExactLogLevel
{
    Success = 10,
    Warning = 20,
    Error = 30
}

public enum IntegrationLogMode
{
    All = 0,
    WarningsAndErrors = 10,
    ErrorsOnly = 20
}
