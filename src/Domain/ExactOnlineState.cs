using Nop.Core;

namespace MelveVo.Plugin.Misc.ExactOnline.Domain;

/// <summary>
/// A named state value of the plugin (tokens, timestamps) per store (0 = shared).
/// </summary>
public class ExactOnlineState : BaseEntity
{
    public string Name { get; set; }
    public int StoreId { get; set; }
    public string Value { get; set; }
    public DateTime UpdatedOnUtc { get; set; }
}
