using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Beheert de Exact Online-integratielog ('ExactLog'-records) volgens het standaard nopCommerce-service-contract.
/// </summary>
public interface IExactLogService
{
    /// <summary>Schrijft een logboekregel op basis van het instellingsniveau.</summary>
    Task LogAsync(ExactOnlineSettings settings, int storeId, ExactLogType logType, ExactLogLevel logLevel,
        string message, string details = null, int orderId = 0, string sku = null);

    /// <summary>Doorzoekt de logboekregels (geschikt voor gepagineerde admin-lijst-ophaling).</summary>
    Task<IPagedList<ExactLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? orderId = null,
        string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>Telt de logboekrecords die aan een bestelling zijn gekoppeld.</summary>
    Task<int> CountByOrderAsync(int orderId);

    /// <summary>Haalt een logboekrecord op.</summary>
    Task<ExactLog> GetByIdAsync(int id);

    /// <summary>Verwijdert een logboekrecord.</summary>
    Task DeleteAsync(ExactLog logItem);
    
    /// <summary>Verwijdert logboekrecords per id.</summary>
    Task DeleteAsync(int[] ids);
    
    /// <summary>Wist alle logboekrecords.</summary>
    Task ClearAsync();
    
    /// <summary>Verwijdert oude logboekrecords.</summary>
    Task DeleteOldRecordsAsync();
}
