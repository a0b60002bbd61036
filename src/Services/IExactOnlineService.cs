/*
 * Defines the kinds of order lines sent to the accounting service and the contract for all syncing
 * with it. Setup follows the OAuth code flow: GetRedirectUri gives the address the service returns
 * to, CompleteAuthorizationAsync takes the code received there, and GetDivisionsAsync and
 * SelectDivisionAsync pick the administration. Orders reach the service through a scheduled
 * export, a manual export or the queue, while the Handle methods react to store order events such
 * as placing, paying, refunding and cancelling. Most calls report failure as an Error text inside
 * their result tuple.
 */
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Affiliates;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>Soort regel van een order die naar Exact gaat.</summary>
public enum ExactLineKind
{
    /// <summary>
    /// Product is 0, so a line kind left at its default counts as a product line. The other kinds
    /// follow in steps of ten.
    /// </summary>
    Product = 0,
    Attributes = 10,
    Discount = 20,
    Shipping = 30,
    PaymentFee = 40,
    OrderDiscount = 50,
    GiftCard = 60,
    RewardPoints = 70,
    Rounding = 80
}

/// <summary>
/// De kernsynchronisatielogica met Exact Online: verbinding, keuzelijsten, export van orders,
/// terugbetalingen (creditnota's), statusvernieuwing en PDF-documenten.
/// </summary>
public interface IExactOnlineService
{
    /// <summary>Controleert of de integratie is ingeschakeld en de belangrijkste velden zijn ingevuld.</summary>
    Task<bool> IsEnabledAndConfiguredAsync(ExactOnlineSettings settings, int storeId);

    /// <summary>Controleert of er een bestaande verbinding is.</summary>
    Task<bool> IsConnectedAsync(ExactOnlineSettings settings, int storeId);

    /// <summary>Bouwt een <see cref="ExactConnection" /> voor de opgegeven webshop.</summary>
    Task<ExactConnection> CreateConnectionAsync(ExactOnlineSettings settings, int storeId);

    /// <summary>Bepaalt de OAuth-redirect-URI voor deze webshop.</summary>
    string GetRedirectUri(Store store);

    /// <summary>Rondt de OAuth-autorisatie af met de ontvangen code.</summary>
    Task<(bool Success, string Error)> CompleteAuthorizationAsync(int storeScope, Store store, string code);

    /// <summary>Haalt de toegangbare Exact-administraties (divisions) op.</summary>
    Task<(IList<ExactDivision> Divisions, string Error)> GetDivisionsAsync(ExactOnlineSettings settings, int storeId);

    /// <summary>Kiest de administratie (<paramref name="overrideForStore" /> true = alleen voor deze winkel).</summary>
    Task<string> SelectDivisionAsync(int storeScope, int division, bool overrideForStore);

    /// <summary>Test de verbinding en geeft de goedgekeurde gebruiker + geselecteerde administratie terug.</summary>
    Task<(ExactMe Me, ExactDivision SelectedDivision, long? DailyRemaining, string Error)> TestConnectionAsync(
        int storeScope);

    /// <summary>Verbreekt de verbinding.</summary>
    Task<(bool Success, string Error)> DisconnectAsync(int storeScope);

    /// <summary>Haalt de dagboeken op.</summary>
    Task<(IList<ExactJournal> Journals, string Error)> GetJournalsAsync(ExactOnlineSettings settings, int storeId);

    /// <summary>Haalt de grootboekrekeningen op.</summary>
    Task<(IList<ExactGLAccount> Accounts, string Error)> GetGLAccountsAsync(ExactOnlineSettings settings, int storeId);

    /// <summary>Haalt de BTW-codes op.</summary>
    Task<(IList<ExactVatCode> VatCodes, string Error)> GetVatCodesAsync(ExactOnlineSettings settings, int storeId);

    /// <summary>Haalt de betaalvoorwaarden op.</summary>
    Task<(IList<ExactPaymentCondition> PaymentConditions, string Error)> GetPaymentConditionsAsync(
        ExactOnlineSettings settings, int storeId);

    /// <summary>Haalt de factuurindelingen op.</summary>
    Task<(IList<ExactLayout> Layouts, string Error)> GetLayoutsAsync(ExactOnlineSettings settings, int storeId);

    /// <summary>Haalt de documentsoorten op.</summary>
    Task<(IList<ExactDocumentType> DocumentTypes, string Error)> GetDocumentTypesAsync(ExactOnlineSettings settings,
        int storeId);

    /// <summary>Haalt de verkoopartikelen op.</summary>
    Task<(IList<ExactItem> Items, string Error)> GetSalesItemsAsync(ExactOnlineSettings settings, int storeId);

    /// <summary>Haalt de verkooprelaties op.</summary>
    Task<(IList<ExactAccount> Accounts, string Error)> GetSalesAccountsAsync(ExactOnlineSettings settings,
        int storeId);

    /// <summary>Stelt standaardwaarden voor de instellingen voor.</summary>
    Task<IList<string>> ProposeDefaultsAsync(int storeScope);

    /// <summary>Maakt de standaardartikelen aan in de Exact-administratie.</summary>
    Task<(bool Success, string Error)> CreateStandardItemsAsync(int storeScope);

    /// <summary>Wist de gecachte keuzelijsten.</summary>
    Task ClearCacheAsync();

    /// <summary>Exporteert de wachtende orders naar Exact (geplande taak).</summary>
    Task<ExactRunResult> ExportOrdersAsync(int? storeId = null, bool waitForRun = false);

    /// <summary>Exporteert een order direct vanuit de admin.</summary>
    Task<(ExactOrderSync Record, ExactUploadResult Result)> ExportOrderManuallyAsync(int orderId);

    /// <summary>Plaatst geselecteerde orders in de wachtrij; geeft het aantal geplaatste en al aanwezige orders terug.</summary>
    Task<(int Queued, int AlreadyQueued)> QueueOrdersAsync(IList<int> orderIds, UploadSource source);

    /// <summary>Plaatst de orders uit de opgegeven periode die nog niet in Exact staan in de wachtrij.</summary>
    Task<(int Queued, int AlreadyQueued)> QueueMissingOrdersAsync(int? storeId, DateTime createdFromUtc,
        DateTime createdToUtc);

    /// <summary>Haalt de actuele status van de factuur van één order op uit Exact.</summary>
    Task<(ExactOrderSync Record, string Error)> RefreshStatusManuallyAsync(int orderId);

    /// <summary>Behandelt het plaatsen van een order.</summary>
    Task HandleOrderPlacedAsync(Order order);

    /// <summary>Behandelt het betalen van een order.</summary>
    Task HandleOrderPaidAsync(Order order);

    /// <summary>Behandelt het verzenden van een order.</summary>
    Task HandleOrderShippedAsync(Order order);

    /// <summary>Behandelt het voltooien van een order.</summary>
    Task HandleOrderCompletedAsync(Order order);

    /// <summary>Verstuurt een terugbetaling handmatig (opnieuw) naar Exact.</summary>
    Task<(ExactRefundSync Record, string Error)> SendRefundManuallyAsync(int refundId);

    /// <summary>Behandelt een terugbetaling van <paramref name="amount"/> voor een order.</summary>
    Task HandleOrderRefundedAsync(Order order, decimal amount);

    /// <summary>Behandelt het annuleren van een order.</summary>
    Task HandleOrderCancelledAsync(Order order);

    /// <summary>Haalt de factuur PDF van een order op uit Exact (voor de PDF-knop).</summary>
    Task<(byte[] Content, string FileName, string Error)> GetInvoicePdfAsync(int orderId);

    /// <summary>Ontvangt de credit nota PDF van een terugbetaling van Exact (voor de PDF-knop).</summary>
    Task<(byte[] Content, string FileName, string Error)> GetCreditNotePdfAsync(int refundId);
    
    /// <summary>Verstuurt het factuurdocument van een order handmatig.</summary>
    Task<(ExactOrderSync Record, string Error)> SendDocumentManuallyAsync(int orderId);
}
