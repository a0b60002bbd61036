/*
 * Builds one typed call per Exact Online entity operation on top of the generic helpers
 * GetEntityAsync, GetListAsync, PostAsync, PutAsync and DeleteAsync. Each method composes an
 * entity path, with a GUID key in parentheses for single-entity access, plus OData query options
 * ($filter, $select, $orderby), and passes the connection through unchanged. The division
 * therefore comes from connection.Division for every call here. List lookups cap how many server
 * pages are followed with maxPages, and the helper reports through IsComplete whether more pages
 * were left unread.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Typed C# wrapper around the Exact Online REST API.
/// </summary>
public partial class ExactHttpClient
{
    #region Reads

    /// <summary>
    /// The key is placed after the entity path in parentheses and $select limits the returned
    /// fields; ReadEntity then yields the default value when the payload holds an empty results
    /// array.
    /// </summary>
    public virtual Task<ExactResponse<ExactAccount?>> GetAccountAsync(ExactConnection connection, string accountId) =>
        GetEntityAsync<ExactAccount?>(connection,
            $"{ExactApiPaths.Account}({GuidLiteral(accountId)})",
            new List<KeyValuePair<string, string>> { new("$select", ExactSelect.Account) });

    /// <summary>
    /// The account object is serialized with SerializerSettings as the POST body, and the created
    /// record is read back from the response through ReadEntity.
    /// </summary>
    public virtual Task<ExactResponse<ExactAccount?>> CreateAccountAsync(ExactConnection connection, ExactAccount account) =>
        PostAsync<ExactAccount?>(connection, ExactApiPaths.Account, account);

    /// <summary>
    /// Sends a PUT whose body is a fresh ExactAccount carrying only VATNumber; the response is
    /// returned as the raw JToken envelope without typed conversion.
    /// </summary>
    public virtual Task<ExactResponse<JToken?>> UpdateAccountVatNumberAsync(ExactConnection connection, string accountId, string? vatNumber) =>
        PutAsync(connection, $"{ExactApiPaths.Account}({GuidLiteral(accountId)})", new ExactAccount { VATNumber = vatNumber });

    public virtual Task<ExactResponse<ExactContact?>> CreateContactAsync(ExactConnection connection, ExactContact contact) =>
        PostAsync<ExactContact?>(connection, ExactApiPaths.Contact, contact);

    public virtual Task<ExactResponse<ExactAddress?>> CreateAddressAsync(ExactConnection connection, ExactAddress address) =>
        PostAsync<ExactAddress?>(connection, ExactApiPaths.Address, address);

    /// <summary>
    /// The code is escaped before it goes inside the single-quoted OData string literal; only one
    /// page is requested, so IsComplete is false when the server still offers a next link.
    /// </summary>
    public virtual Task<ExactResponse<List<ExactItem>?>> FindItemsByCodeAsync(ExactConnection connection, string code) =>
        GetListAsync<ExactItem>(connection, ExactApiPaths.Items,
            new List<KeyValuePair<string, string>>
            {
                new("$filter", $"Code eq '{EscapeODataString(code)}'"),
                new("$select", ExactSelect.Item)
            },
            maxPages: 1);

    /// <summary>
    /// Same key-in-parentheses pattern as GetAccountAsync, with the item field selection.
    /// </summary>
    public virtual Task<ExactResponse<ExactItem?>> GetItemAsync(ExactConnection connection, string itemId) =>
        GetEntityAsync<ExactItem?>(connection,
            $"{ExactApiPaths.Items}({GuidLiteral(itemId)})",
            new List<KeyValuePair<string, string>> { new("$select", ExactSelect.Item) });

    /// <summary>
    /// Results come back ordered by Code, and at most five pages are followed before the partial
    /// list is returned with IsComplete false.
    /// </summary>
    public virtual Task<ExactResponse<List<ExactItem>?>> GetSalesItemsAsync(ExactConnection connection) =>
        GetListAsync<ExactItem>(connection, ExactApiPaths.Items,
            new List<KeyValuePair<string, string>>
            {
                new("$filter", "Type eq 10"),
                new("$select", ExactSelect.Item),
                new("$orderby", "Code")
            },
            maxPages: 5);

    public virtual Task<ExactResponse<ExactItem?>> CreateItemAsync(ExactConnection connection, ExactItem item) =>
        PostAsync<ExactItem?>(connection, ExactApiPaths.Items, item);

    public virtual Task<ExactResponse<ExactSalesInvoice?>> CreateSalesInvoiceAsync(ExactConnection connection, ExactSalesInvoice invoice) =>
        PostAsync<ExactSalesInvoice?>(connection, ExactApiPaths.SalesInvoices, invoice);

    /// <summary>
    /// Fetches a single sales invoice by its GUID key with the invoice field selection.
    /// </summary>
    public virtual Task<ExactResponse<ExactSalesInvoice?>> GetSalesInvoiceAsync(ExactConnection connection, string invoiceId) =>
        GetEntityAsync<ExactSalesInvoice?>(connection,
            $"{ExactApiPaths.SalesInvoices}({GuidLiteral(invoiceId)})",
            new List<KeyValuePair<string, string>> { new("$select", ExactSelect.SalesInvoice) });

    /// <summary>
    /// InvariantCulture keeps the number as plain digits, so 12345 becomes "OrderNumber eq 12345"
    /// whatever the thread culture; matches are ordered by InvoiceDate, one page only.
    /// </summary>
    public virtual Task<ExactResponse<List<ExactSalesInvoice>?>> FindSalesInvoicesByOrderNumberAsync(ExactConnection connection, int orderNumber) =>
        GetListAsync<ExactSalesInvoice>(connection, ExactApiPaths.SalesInvoices,
            new List<KeyValuePair<string, string>>
            {
                new("$filter", $"OrderNumber eq {orderNumber.ToString(CultureInfo.InvariantCulture)}"),
                new("$select", ExactSelect.SalesInvoice),
                new("$orderby", "InvoiceDate")
            },
            maxPages: 1);

    /// <summary>
    /// Lines are filtered on the parent invoice GUID and up to ten pages are followed.
    /// </summary>
    public virtual Task<ExactResponse<List<ExactSalesInvoiceLine>?>> GetSalesInvoiceLinesAsync(ExactConnection connection, string invoiceId) =>
        GetListAsync<ExactSalesInvoiceLine>(connection, ExactApiPaths.SalesInvoiceLines,
            new List<KeyValuePair<string, string>>
            {
                new("$filter", $"InvoiceID eq {GuidLiteral(invoiceId)}"),
                new("$select", ExactSelect.SalesInvoiceLine)
            },
            maxPages: 10);

    public virtual Task<ExactResponse<ExactSalesInvoiceLine?>> CreateSalesInvoiceLineAsync(ExactConnection connection, ExactSalesInvoiceLine line) =>
        PostAsync<ExactSalesInvoiceLine?>(connection, ExactApiPaths.SalesInvoiceLines, line);

    /// <summary>
    /// DELETE returns the raw envelope, so callers inspect IsSuccess and the error flags directly.
    /// </summary>
    public virtual Task<ExactResponse<JToken?>> DeleteSalesInvoiceAsync(ExactConnection connection, string invoiceId) =>
        DeleteAsync(connection, $"{ExactApiPaths.SalesInvoices}({GuidLiteral(invoiceId)})");

    public virtual Task<ExactResponse<ExactPrintedSalesInvoice?>> PrintSalesInvoiceAsync(ExactConnection connection, ExactPrintedSalesInvoice print) =>
        PostAsync<ExactPrintedSalesInvoice?>(connection, ExactApiPaths.PrintedSalesInvoices, print);

    public virtual Task<ExactResponse<ExactSalesEntry?>> CreateSalesEntryAsync(ExactConnection connection, ExactSalesEntry entry) =>
        PostAsync<ExactSalesEntry?>(connection, ExactApiPaths.SalesEntries, entry);

    public virtual Task<ExactResponse<ExactSalesEntry?>> GetSalesEntryAsync(ExactConnection connection, string entryId) =>
        GetEntityAsync<ExactSalesEntry?>(connection,
            $"{ExactApiPaths.SalesEntries}({GuidLiteral(entryId)})",
            new List<KeyValuePair<string, string>> { new("$select", ExactSelect.SalesEntry) });

    /// <summary>
    /// Same filter shape as the invoice lookup, but ordered by EntryDate.
    /// </summary>
    public virtual Task<ExactResponse<List<ExactSalesEntry>?>> FindSalesEntriesByOrderNumberAsync(
        ExactConnection connection, int orderNumber) =>
        GetListAsync<ExactSalesEntry>(connection, ExactApiPaths.SalesEntries,
            new List<KeyValuePair<string, string>>
            {
                new("$filter", $"OrderNumber eq {orderNumber.ToString(CultureInfo.InvariantCulture)}"),
                new("$select", ExactSelect.SalesEntry),
                new("$orderby", "EntryDate")
            },
            maxPages: 1);

    #endregion
}
