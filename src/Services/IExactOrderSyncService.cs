using System.Linq.Expressions;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Data;
using ILogger = Nop.Services.Logging.ILogger;
using Task = System.Threading.Tasks.Task;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Beheert de <see cref="ExactOrderSync" />-statusrecords.
/// </summary>
public interface IExactOrderSyncService
{
    /// <summary>Haalt het record voor een order op.</summary>
    Task<ExactOrderSync> GetByOrderIdAsync(int orderId);

    /// <summary>Haalt de records voor de opgegeven orders op.</summary>
    Task<IList<ExactOrderSync>> GetByOrderIdsAsync(int[] orderIds);

    /// <summary>Haalt de records voor de opgegeven Exact-factuur-ID's op.</summary>
    Task<IList<ExactOrderSync>> GetByInvoiceIdsAsync(string[] invoiceIds);

    /// <summary>Haalt een record op.</summary>
    Task<ExactOrderSync> GetByIdAsync(int id);

    /// <summary>Werkt een record bij.</summary>
    Task UpdateAsync(ExactOrderSync record);

    /// <summary>Zoekt records.</summary>
    Task<IPagedList<ExactOrderSync>> SearchAsync(int? storeId = null, int? statusId = null,
        int? paymentStatusId = null, int? orderId = null, string invoiceText = null, int pageIndex = 0,
        int pageSize = int.MaxValue);

    /// <summary>Haalt de records op die aan de beurt zijn voor uploaden/opnieuw proberen.</summary>
    Task<IList<ExactOrderSync>> GetDueAsync(int storeId, DateTime utcNow, int batchSize);

    /// <summary>Haalt de records op waarvan het document aan de beurt is.</summary>
    Task<IList<ExactOrderSync>> GetDueDocumentsAsync(int storeId, DateTime utcNow, int batchSize);

    /// <summary>Haalt de records op die nog niet zijn afgerond.</summary>
    Task<IList<ExactOrderSync>> GetUnfinishedAsync(int storeId, DateTime utcNow, int batchSize);

    /// <summary>Haalt de records op met deze factuurnummers in de opgegeven administratie.</summary>
    Task<IList<ExactOrderSync>> GetByInvoiceNumbersAsync(int division, string[] invoiceNumbers);

    /// <summary>Haalt de records op waarvan de order in de winkel betaald is maar de betaling in Exact nog niet is gemarkeerd, vanaf <paramref name="paidFromUtc"/>.</summary>
    Task<IList<ExactOrderSync>> GetPaidNotMarkedAsync(int storeId, DateTime paidFromUtc, int batchSize);

    /// <summary>Haalt het bestaande record op of maakt een nieuw aan.</summary>
    Task<ExactOrderSync> GetOrCreateAsync(Order order, ExactSyncStatus initialStatus, UploadSource source);

    /// <summary>Alle terugbetalingsrecords voor een order.</summary>
    Task<IList<ExactRefundSync>> GetRefundsByOrderIdAsync(int orderId);
    
    /// <summary>Haalt de terugbetalingsrecords voor de opgegeven orders op.</summary>
    Task<IList<ExactRefundSync>> GetRefundsByOrderIdsAsync(int[] orderIds);

    /// <summary>Haalt de terugbetalingsrecords voor de opgegeven creditnota-ID's op.</summary>
    Task<IList<ExactRefundSync>> GetRefundsByCreditNoteIdsAsync(string[] creditNoteIds);

    /// <summary>Haalt een terugbetalingsrecord op.</summary>
    Task<ExactRefundSync> GetRefundByIdAsync(int id);

    /// <summary>Voegt een terugbetalingsrecord toe.</summary>
    Task InsertRefundAsync(ExactRefundSync refund);

    /// <summary>Werkt een terugbetalingsrecord bij.</summary>
    Task UpdateRefundAsync(ExactRefundSync refund);

    /// <summary>Haalt de terugbetalingsrecords op die aan de beurt zijn voor versturen/opnieuw proberen.</summary>
    Task<IList<ExactRefundSync>> GetDueRefundsAsync(int storeId, DateTime utcNow, int batchSize);
}
