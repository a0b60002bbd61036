using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.ExactOnline.Models;

/// <summary>
/// Represents an Exact Online tax mapping search model
/// </summary>
public record ExactTaxMappingSearchModel : BaseSearchModel;
