/*
 * Defines the cache key templates that the plugin uses for data it reads and for tax mappings.
 * Each key starts with one of two prefixes, so a whole group can be removed by prefix. The {n}
 * placeholders are filled by callers when a key is built.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.ExactOnline.Infrastructure.Cache;

/// <summary>
/// Cache keys for Exact Online Plugin
/// </summary>
public static class ExactCacheKeys
{
    /// <summary>
    /// Every key below except TaxMappingAllCacheKey starts with this string, so removing by this
    /// prefix clears all of those entries together.
    /// </summary>
    public const string ExactPrefix = "MelveVo.ExactOnline.Exact.";
    /// <summary>
    /// TaxMappingAllCacheKey starts with this prefix, so clearing by it drops the cached mapping
    /// list.
    /// </summary>
    public const string TaxMappingPrefix = "MelveVo.ExactOnline.TaxMapping.";

    //Cache keys for main exact read functionalities
    public static CacheKey DivisionsCacheKey => new("MelveVo.ExactOnline.Exact.Divisions.{0}.{1}");
    /// <summary>
    /// Each of these properties is expression-bodied, so every access builds a new CacheKey from
    /// the template.
    /// </summary>
    public static CacheKey JournalsCacheKey => new("MelveVo.ExactOnline.Exact.Journals.{0}.{1}");
    public static CacheKey GLAccountsCacheKey => new("MelveVo.ExactOnline.Exact.GLAccounts.{0}.{1}");
    public static CacheKey VatCodesCacheKey => new("MelveVo.ExactOnline.Exact.VatCodes.{0}.{1}");
    public static CacheKey PaymentConditionsCacheKey => new("MelveVo.ExactOnline.Exact.PaymentConditions.{0}.{1}");
    public static CacheKey LayoutsCacheKey => new("MelveVo.ExactOnline.Exact.Layouts.{0}.{1}");
    public static CacheKey DocumentTypesCacheKey => new("MelveVo.ExactOnline.Exact.DocumentTypes.{0}.{1}");
    public static CacheKey StandardItemsCacheKey => new("MelveVo.ExactOnline.Exact.StandardItems.{0}.{1}");
    public static CacheKey SalesAccountsCacheKey => new("MelveVo.ExactOnline.Exact.SalesAccounts.{0}.{1}");

    //Cache for other methods
    public static CacheKey AccountIdCacheKey => new("MelveVo.ExactOnline.Exact.AccountId.{0}.{1}.{2}");
    /// <summary>
    /// These keys take three placeholders instead of two, so callers must pass one more argument to
    /// fill them.
    /// </summary>
    public static CacheKey ItemIdCacheKey => new("MelveVo.ExactOnline.Exact.ItemId.{0}.{1}.{2}");
    public static CacheKey ItemCheckedCacheKey => new("MelveVo.ExactOnline.Exact.ItemChecked.{0}.{1}.{2}");

    //Cache for tax mappings
    public static CacheKey TaxMappingAllCacheKey => new("MelveVo.ExactOnline.TaxMapping.All");
}
