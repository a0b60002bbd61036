/*
 * Stores tax mappings keyed by store, country and customer type, and resolves which one applies to
 * a given sale. Reads go through one cached list of all mappings. Writes go straight to the
 * repository and then clear every cache entry under the tax mapping prefix, so the next read
 * reloads the list. Paging and resolving work on that list in memory, while lookup by id queries
 * the repository directly.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Data;
using Nop.Data.Extensions;
namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    /// <summary>
    /// Service for managing Exact tax mappings.
    /// </summary>
    public class ExactTaxMappingService : IExactTaxMappingService
    {
        private readonly IRepository<ExactTaxMapping> _mappingRepository;
        private readonly IStaticCacheManager _staticCacheManager;

        public ExactTaxMappingService(
            IRepository<ExactTaxMapping> mappingRepository,
            IStaticCacheManager staticCacheManager)
        {
            _mappingRepository = mappingRepository;
            _staticCacheManager = staticCacheManager;
        }

        /// <summary>
        /// Loads every mapping ordered by display order, store, country and customer type id. The
        /// result is cached under the all-mappings key and reused until a write clears the prefix.
        /// </summary>
        private async Task<IList<ExactTaxMapping>> GetCachedMappingsAsync()
        {
            return await _mappingRepository.GetAllAsync(query =>
                from m in query
                orderby m.DisplayOrder, m.StoreId, m.CountryId, m.CustomerTypeId
                select m,
                _ => _staticCacheManager.PrepareKeyForDefaultCache(ExactCacheKeys.TaxMappingAllCacheKey));
        }

        /// <summary>
        /// Pages the full cached list in memory; with the default page size of int.MaxValue
        /// everything comes back as one page.
        /// </summary>
        public virtual async Task<IPagedList<ExactTaxMapping>> GetAllAsync(int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var mappings = await GetCachedMappingsAsync();
            return new PagedList<ExactTaxMapping>(mappings, pageIndex, pageSize);
        }

        public virtual async Task<ExactTaxMapping> GetByIdAsync(int id)
        {
            // Id 0 returns null without a repository query.
            if (id == 0)
                return null;

            return await _mappingRepository.GetByIdAsync(id);
        }

        public virtual async Task InsertAsync(ExactTaxMapping mapping)
        {
            ArgumentNullException.ThrowIfNull(mapping);

            await _mappingRepository.InsertAsync(mapping);
            // The cache is cleared only after the insert completes; if the insert throws, cached
            // data is left as it was.
            await _staticCacheManager.RemoveByPrefixAsync(ExactCacheKeys.TaxMappingPrefix);
        }

        public virtual async Task UpdateAsync(ExactTaxMapping mapping)
        {
            ArgumentNullException.ThrowIfNull(mapping);

            await _mappingRepository.UpdateAsync(mapping);
            await _staticCacheManager.RemoveByPrefixAsync(ExactCacheKeys.TaxMappingPrefix);
        }

        public virtual async Task DeleteAsync(ExactTaxMapping mapping)
        {
            ArgumentNullException.ThrowIfNull(mapping);

            await _mappingRepository.DeleteAsync(mapping);
            await _staticCacheManager.RemoveByPrefixAsync(ExactCacheKeys.TaxMappingPrefix);
        }

        public virtual async Task<ExactTaxMapping> ResolveAsync(int storeId, int countryId, bool isBusiness)
        {
            var mappings = await GetCachedMappingsAsync();

            if (!mappings.Any())
                return null;

            // A StoreId or CountryId of 0 and CustomerType.Any act as wildcards in the filter
            // below.
            var customerType = isBusiness ? CustomerType.Business : CustomerType.Consumer;

            // Find best match: mapping must have matching store, country, and customer type (or be a wildcard)
            var matches = mappings
                .Where(m =>
                    (m.StoreId == 0 || m.StoreId == storeId) &&
                    (m.CountryId == 0 || m.CountryId == countryId) &&
                    (m.CustomerType == CustomerType.Any || m.CustomerType == customerType))
                .ToList();

            if (!matches.Any())
                return null;

            // Prefer the most specific match (no wildcards), then lowest display order, then ID
            return matches
                .OrderByDescending(m => m.CountryId != 0 ? 1 : 0)
                .ThenByDescending(m => m.CustomerType != CustomerType.Any ? 1 : 0)
                .ThenByDescending(m => m.StoreId != 0 ? 1 : 0)
                .ThenBy(m => m.DisplayOrder)
                .ThenBy(m => m.Id)
                .FirstOrDefault();
        }
    }
}
