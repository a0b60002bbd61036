/*
 * Carries one integration log entry for the admin grid: its store name, the log type and level
 * both as numeric id and as display text, the order and SKU involved, the message with its
 * details, and the creation time.
 */
using System;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.ExactOnline.Models;

public record ExactLogModel : BaseNopEntityModel
{
    #region Properties    
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.Store")]
    public string StoreName { get; set; }
    /// <summary>
    /// Numeric counterpart of LogType; only the text property has a display label.
    /// </summary>
    public int LogTypeId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.LogType")]
    public string LogType { get; set; }
    public int LogLevelId { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.LogLevel")]
    public string LogLevel { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.OrderId")]
    public int OrderId { get; set; }
    /// <summary>
    /// Has no display label, unlike OrderId above it.
    /// </summary>
    public string CustomOrderNumber { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.Sku")]
    public string Sku { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.Message")]
    public string Message { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.Details")]
    public string Details { get; set; }
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.ExactOnline.Log.CreatedOn")]
    public DateTime CreatedOn { get; set; }
    #endregion
}
