/*
 * Holds one tax mapping row for the admin pages. The store, country and customer type it applies
 * to are numeric ids, while the tax type, VAT code and GL account are strings. Each value is
 * paired with a display name. The model also carries a display order and the option lists for the
 * dropdowns.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ExactOnline.Models;

/// <summary>
/// Represents an Exact Online tax mapping model
/// </summary>
public record ExactTaxMappingModel : BaseNopEntityModel
{
    #region Ctor

    /// <summary>
    /// Every option list starts empty rather than null, so a view can enumerate the lists before
    /// they are filled.
    /// </summary>
    public ExactTaxMappingModel()
    {
        AvailableStores = [];
        AvailableCountries = [];
        AvailableCustomerTypes = [];
        AvailableTaxTypes = [];
        AvailableVatCodes = [];
        AvailableGLAccounts = [];
    }

    #endregion

    #region Properties

    /// <summary>
    /// The label comes from the locale resource named in the attribute. The Name property beside
    /// each value has no attribute and only holds text shown in lists.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.TaxMapping.Fields.Store")]
    public int StoreId { get; set; }

    public string StoreName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.TaxMapping.Fields.Country")]
    public int CountryId { get; set; }

    public string CountryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.TaxMapping.Fields.CustomerType")]
    public int CustomerTypeId { get; set; }

    public string CustomerTypeName { get; set; }

    /// <summary>
    /// Unlike the store, country and customer type ids, this key and the two after it are strings.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.TaxMapping.Fields.TaxType")]
    public string TaxType { get; set; }

    public string TaxTypeName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.TaxMapping.Fields.VatCode")]
    public string VatCode { get; set; }

    public string VatCodeName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.TaxMapping.Fields.GLAccountId")]
    public string GLAccountId { get; set; }

    public string GLAccountName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.TaxMapping.Fields.DisplayOrder")]
    public int DisplayOrder { get; set; }

    #endregion

    #region Available lists

    public IList<SelectListItem> AvailableStores { get; set; }

    public IList<SelectListItem> AvailableCountries { get; set; }

    public IList<SelectListItem> AvailableCustomerTypes { get; set; }

    public IList<SelectListItem> AvailableTaxTypes { get; set; }

    public IList<SelectListItem> AvailableVatCodes { get; set; }

    public IList<SelectListItem> AvailableGLAccounts { get; set; }

    #endregion
}
