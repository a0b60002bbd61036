using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.ExactOnline.Infrastructure.Cache;

/// <summary>
/// Cache keys for Exact Online Plugin
/// </summary>
public static class ExactCacheKeys
{
    public const string ExactPrefix = "MelveVo.ExactOnline.Exact.";
    public const string TaxMappingPrefix = "MelveVo.ExactOnline.TaxMapping.";

    //Cache keys for main exact read functionalities
    public static CacheKey DivisionsCacheKey => new("MelveVo.ExactOnline.Exact.Divisions");
    public static CacheKey JournalsCacheKey => new("MelveVo.ExactOnline.Exact.Journals");
    public static CacheKey GLAccountsCacheKey => new("MelveVo.ExactOnline.Exact.GLAccounts");
    public static CacheKey VatCodesCacheKey => new("MelveVo.ExactOnline.Exact.VatCodes");
    public static CacheKey PaymentConditionsCacheKey => new("MelveVo.ExactOnline.Exact.PaymentConditions");
    public static CacheKey LayoutsCacheKey => new("MelveVo.ExactOnline.Exact.Layouts");
    public static CacheKey DocumentTypesCacheKey => new("MelveVo.ExactOnline.Exact.DocumentTypes");
    public static CacheKey StandardItemsCacheKey => new("MelveVo.ExactOnline.Exact.StandardItems");
    public static CacheKey SalesAccountsCacheKey => new("MelveVo.ExactOnline.Exact.SalesAccounts");

    //Cache for other methods
    public static CacheKey AccountIdCacheKey => new("MelveVo.ExactOnline.Exact.AccountId");
    public static CacheKey ItemIdCacheKey => new("MelveVo.ExactOnline.Exact.ItemId");
    public static CacheKey ItemCheckedCacheKey => new("MelveVo.ExactOnline.Exact.ItemChecked");

    //Cache for tax mappings
    public static CacheKey TaxMappingAllCacheKey => new("MelveVo.ExactOnline.TaxMapping.All");
}
