using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.ExactOnline.Models;

/// <summary>
/// Represents an Exact Online tax mapping list model
/// </summary>
public record ExactTaxMappingListModel : BasePagedListModel<ExactTaxMappingModel>;
