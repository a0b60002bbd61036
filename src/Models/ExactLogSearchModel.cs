/*
 * Holds the admin log search filters and the option lists for their drop-downs, along with
 * whatever BaseSearchModel contributes. The constructor starts each option list empty, so a view
 * can enumerate them before any options are added.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ExactOnline.Models;

public record ExactLogSearchModel : BaseSearchModel
{
    #region Ctor

    public ExactLogSearchModel()
    {
        AvailableStores = new List<SelectListItem>();
        AvailableLogTypes = new List<SelectListItem>();
        AvailableLogLevels = new List<SelectListItem>();
    }
    #endregion

    #region Properties
    /// <summary>
    /// Nullable, so an empty date box binds to null instead of DateTime.MinValue; the DateNullable
    /// hint selects the matching editor template.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.Search.CreatedFrom")]
    [UIHint("DateNullable")]
    public DateTime? CreatedFrom { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.Search.CreatedTo")]
    [UIHint("DateNullable")]
    public DateTime? CreatedTo { get; set; }
    /// <summary>
    /// A plain int, so an unset choice binds as 0, like LogTypeId and LogLevelId below.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.Search.Store")]
    public int StoreId { get; set; }
    public IList<SelectListItem> AvailableStores { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.Search.LogType")]
    public int LogTypeId { get; set; }
    public IList<SelectListItem> AvailableLogTypes { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.Search.LogLevel")]
    public int LogLevelId { get; set; }
    public IList<SelectListItem> AvailableLogLevels { get; set; }
    /// <summary>
    /// Unlike the other numeric filters it is nullable, so an empty box binds to null instead of 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.Search.SearchText")]
    public string SearchText { get; set; }
    #endregion
}
