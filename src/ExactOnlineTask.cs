/*
 * Runs as a nopCommerce scheduled task in three guarded stages: it confirms the plugin is
 * installed, exports orders, and then removes old integration log records. Each stage has its own
 * try/catch that writes any exception to the nopCommerce log. If the install check fails or
 * throws, the task returns early. An export failure does not stop the log cleanup.
 */
using System;
using System.Threading.Tasks;
using Nop.Services.Logging;
using Nop.Services.ScheduleTasks;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Nop.Services.Plugins;

namespace MelveVo.Plugin.Misc.ExactOnline
{
    /// <summary>
    /// Scheduled task that runs the Exact Online order export and removes old log records.
    /// </summary>
    public class ExactOnlineTask : IScheduleTask
    {
        private readonly IPluginService _pluginService;
        private readonly IExactOnlineService _exactOnlineService;
        private readonly IExactLogService _logService;
        private readonly ILogger _logger;

        public ExactOnlineTask(
            IPluginService pluginService,
            IExactOnlineService exactOnlineService,
            IExactLogService logService,
            ILogger logger)
        {
            _pluginService = pluginService;
            _exactOnlineService = exactOnlineService;
            _logService = logService;
            _logger = logger;
        }

        public async Task ExecuteAsync()
        {
            try
            {
                // Verify whether the plugin is installed.
                var pluginDescriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(
                    PluginLog.SystemName, LoadPluginsMode.InstalledOnly);
                // Checks Installed as well as null, although the lookup already asks for installed
                // plugins only.
                if (pluginDescriptor == null || !pluginDescriptor.Installed)
                    return;
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync(PluginLog.SystemName, ex);
                return;
            }

            try
            {
                // Runs after the installation check has passed.
                await _exactOnlineService.ExportOrdersAsync(null, false);
            }
            catch (Exception ex)
            {
                await _logger.ErrorAsync(PluginLog.SystemName, ex);
            }

            try
            {
                // Runs after the export stage even when the export has thrown.
                await _logService.DeleteOldRecordsAsync();
            }
            catch (Exception ex)
            {
                // Logged under the data system name, unlike the other two stages, which use the
                // plugin's system name.
                await _logger.ErrorAsync(PluginLog.DataSystemName, ex);
            }
        }
    }

}
