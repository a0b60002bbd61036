using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Beheert de 'ExactTaxMapping'-records: de BTW-toewijzing per winkel, land en klanttype.
/// </summary>
public interface IExactTaxMappingService
{
    /// <summary>Haalt alle toewijzingen op, met paginering.</summary>
    Task<IPagedList<ExactTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>Zoekt een toewijzing op.</summary>
    Task<ExactTaxMapping> GetByIdAsync(int id);

    /// <summary>Voegt een toewijzing toe.</summary>
    Task InsertAsync(ExactTaxMapping mapping);

    /// <summary>Werkt een toewijzing bij.</summary>
    Task UpdateAsync(ExactTaxMapping mapping);

    /// <summary>Verwijdert een toewijzing.</summary>
    Task DeleteAsync(ExactTaxMapping mapping);

    /// <summary>Bepaalt de toewijzing voor de winkel, het land en zakelijke of particuliere klant (<paramref name="isBusiness" />).</summary>
    Task<ExactTaxMapping> ResolveAsync(int storeId, int countryId, bool isBusiness);
}
