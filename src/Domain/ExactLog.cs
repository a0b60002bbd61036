/*
 * Holds one log entry of the integration, tied to a store, order and SKU, with message, details
 * and creation time; LogType and LogLevel cast to and from the stored integer ids.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.ExactOnline.Domain;

/// <summary>
/// One entry of the integration log.
/// </summary>
public class ExactLog : BaseEntity
{
    public int StoreId { get; set; }
    public int LogTypeId { get; set; }
    public int LogLevelId { get; set; }
    public int OrderId { get; set; }
    public string Sku { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public ExactLogType LogType { get => (ExactLogType)LogTypeId; set => LogTypeId = (int)value; }
    public ExactLogLevel LogLevel { get => (ExactLogLevel)LogLevelId; set => LogLevelId = (int)value; }
}
