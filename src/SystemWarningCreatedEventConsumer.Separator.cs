namespace MelveVo.Plugin.Misc.ExactOnline;

public partial class SystemWarningCreatedEventConsumer
{
    /// <summary>Between the plugin's name and its licence message</summary>
    public const string LicenceMessageSeparator = ": ";
}
