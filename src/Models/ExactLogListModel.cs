/*
 * Pages of ExactLogModel rows, in the base paged-list shape.
 */
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Misc.ExactOnline.Models;

public record ExactLogListModel : BasePagedListModel<ExactLogModel>
{
}
