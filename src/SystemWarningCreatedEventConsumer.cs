/*
 * Appends one entry to the admin system warnings when the plugin reports a licence message,
 * prefixing the text with the plugin system name; a null or empty message adds nothing.
 */
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Misc.ExactOnline;

/// <summary>
/// Adds the plugin's licence message to the admin system warnings.
/// </summary>
public partial class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
{
    private readonly TestDataPlugin _plugin;

    public SystemWarningCreatedEventConsumer(TestDataPlugin plugin)
    {
        _plugin = plugin;
    }

    public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
    {
        var message = await _plugin.GetMessageAboutLicenceAsync();
        if (string.IsNullOrEmpty(message))
            return;

        // DontEncode keeps the text from being encoded, so any markup in the message is rendered
        // as is.
        eventMessage.SystemWarnings.Add(new SystemWarningModel
        {
            Level = SystemWarningLevel.CopyrightRemovalKey,
            Text = PluginLog.SystemName + LicenceMessageSeparator + message,
            DontEncode = true
        });
    }
}
