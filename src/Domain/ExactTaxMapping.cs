using Nop.Core;

namespace MelveVo.Plugin.Misc.ExactOnline.Domain;

/// <summary>
/// The VAT code and GL account to use for a store, country and customer type (0 = any).
/// </summary>
public class ExactTaxMapping : BaseEntity
{
    public int StoreId { get; set; }
    public int CountryId { get; set; }
    public int CustomerTypeId { get; set; }
    public string TaxType { get; set; }
    public string VatCode { get; set; }
    public string GLAccountId { get; set; }
    public int DisplayOrder { get; set; }

    public CustomerType CustomerType { get => (CustomerType)CustomerTypeId; set => CustomerTypeId = (int)value; }
}
