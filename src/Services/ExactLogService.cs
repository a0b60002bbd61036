/*
 * Records Exact Online integration events as ExactLog rows and serves the queries and deletions
 * over them. LogAsync can echo each entry to ZENDATRALogger, then filters it by the configured
 * LogMode before inserting. It catches its own failures, so logging does not interrupt the caller.
 * SearchAsync, CountByOrderAsync and GetByIdAsync read the same repository, while the DeleteAsync
 * overloads and ClearAsync remove rows. DeleteOldRecordsAsync loads the settings itself and
 * applies retention to both the table rows and the files under the exactdocuments folder.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Logger;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public class ExactLogService : IExactLogService
{
    private readonly ZENDATRALogger _zendatraLogger;
    private readonly INopFileProvider _fileProvider;
    private readonly IRepository<ExactLog> _logRepository;
    private readonly ISettingService _settingService;

    public ExactLogService(ZENDATRALogger zendatraLogger, INopFileProvider fileProvider,
        IRepository<ExactLog> logRepository, ISettingService settingService)
    {
        _zendatraLogger = zendatraLogger;
        _fileProvider = fileProvider;
        _logRepository = logRepository;
        _settingService = settingService;
    }

    public virtual async Task LogAsync(ExactOnlineSettings settings, int storeId, ExactLogType logType,
        ExactLogLevel logLevel, string message, string details = null, int orderId = 0, string sku = null)
    {
        try
        {
            // The debug echo runs before the LogMode filter, so with showDebugInfo on, entries
            // that are skipped below still reach ZENDATRALogger. Null settings turn the echo off.
            if (settings?.showDebugInfo ?? false)
            {
                await _zendatraLogger.LogMessageAsync($"[{logType}|{logLevel}|store{storeId}|order{orderId}|{sku}] {message}"
                    + (string.IsNullOrEmpty(details) ? string.Empty : Environment.NewLine + CommonHelper.EnsureMaximumLength(details, 20000)));
            }

            // Null settings fall back to All. For example, with WarningsAndErrors an entry below
            // Warning sets skip to true and is not stored. Any mode other than the two listed
            // stores every level.
            var threshold = settings?.LogMode ?? IntegrationLogMode.All;
            var skip = threshold switch
            {
                IntegrationLogMode.WarningsAndErrors => logLevel < ExactLogLevel.Warning,
                IntegrationLogMode.ErrorsOnly => logLevel < ExactLogLevel.Error,
                _ => false,
            };

            if (skip)
                return;

            // Sku and Message are truncated to 400 and 4000 characters, and Details to the
            // configured maximum.
            await _logRepository.InsertAsync(new ExactLog
            {
                StoreId = storeId,
                LogType = logType,
                LogLevel = logLevel,
                OrderId = orderId,
                Sku = CommonHelper.EnsureMaximumLength(sku, 400),
                Message = CommonHelper.EnsureMaximumLength(message, 4000),
                Details = CommonHelper.EnsureMaximumLength(details, ExactOnlineDefaults.MaxLoggedDetailsLength),
                CreatedOnUtc = DateTime.UtcNow,
            });
        }
        catch (Exception ex)
        {
            // Reporting the failure is guarded too, so neither catch path lets an exception escape
            // LogAsync.
            try
            {
                await _zendatraLogger.LogMessageAsync("ExactLogService.LogAsync failed: " + ex.Message);
            }
            catch
            {
                // Nothing more we can do
            }
        }
    }

    public virtual async Task<IPagedList<ExactLog>> SearchAsync(DateTime? createdFromUtc = null,
        DateTime? createdToUtc = null, int? storeId = null, int? logTypeId = null, int? logLevelId = null,
        int? orderId = null, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // Each supplied filter narrows the query, and the filters combine with AND. Null filters
        // add no condition.
        var query = _logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(x => x.CreatedOnUtc >= createdFromUtc.Value);

        if (createdToUtc.HasValue)
            query = query.Where(x => x.CreatedOnUtc <= createdToUtc.Value);

        if (storeId.HasValue)
            query = query.Where(x => x.StoreId == storeId.Value);

        if (logTypeId.HasValue)
            query = query.Where(x => x.LogTypeId == logTypeId.Value);

        if (logLevelId.HasValue)
            query = query.Where(x => x.LogLevelId == logLevelId.Value);

        if (orderId.HasValue)
            query = query.Where(x => x.OrderId == orderId.Value);

        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The trimmed text matches as a substring of either Sku or Message.
            var text = searchText.Trim();
            query = query.Where(x => x.Sku.Contains(text) || x.Message.Contains(text));
        }

        // Id breaks ties between equal timestamps so page boundaries stay stable. The default
        // int.MaxValue page size returns every match in one page.
        query = query.OrderByDescending(x => x.CreatedOnUtc).ThenByDescending(x => x.Id);

        return await query.ToPagedListAsync(pageIndex, pageSize);
    }

    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        // Zero is treated as no order and returns 0 without querying.
        if (orderId == 0)
            return 0;

        return await _logRepository.Table.CountAsync(x => x.OrderId == orderId);
    }

    public virtual async Task<ExactLog> GetByIdAsync(int id)
    {
        // Id 0 returns null without a repository lookup.
        if (id == 0)
            return null;

        return await _logRepository.GetByIdAsync(id);
    }

    public virtual async Task DeleteAsync(ExactLog logItem)
    {
        ArgumentNullException.ThrowIfNull(logItem, nameof(logItem));
        await _logRepository.DeleteAsync(logItem);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        // A null or empty array does nothing. Otherwise all matching rows are deleted in a single
        // predicate-based repository call.
        if (ids == null || ids.Length == 0)
            return;

        await _logRepository.DeleteAsync(x => ids.Contains(x.Id));
    }

    public virtual async Task ClearAsync()
    {
        // Truncation empties the whole table across every store, not just one store's entries.
        await _logRepository.TruncateAsync();
    }

    public virtual async Task DeleteOldRecordsAsync()
    {
        var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>();

        // A retention of zero or less keeps table rows indefinitely.
        if (settings.LogRetentionDays > 0)
        {
            var createdBeforeUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);
            await _logRepository.DeleteAsync(x => x.CreatedOnUtc < createdBeforeUtc);
        }

        // File cleanup uses at least 7 days: a retention of 0 gives 7, and a retention of 30 gives
        // 30.
        await DeleteOldDocumentFilesAsync(Math.Max(settings.LogRetentionDays, 7), settings.showDebugInfo);
    }

    protected virtual async Task DeleteOldDocumentFilesAsync(int days, bool debug)
    {
        try
        {
            var folder = _fileProvider.MapPath("~/wwwroot/files/exactdocuments/");
            if (!_fileProvider.DirectoryExists(folder))
                return;

            var threshold = DateTime.UtcNow.AddDays(-days);

            // Walks subfolders recursively and deletes files by last write time. An exception
            // stops processing of the remaining files and is reported only when debug is set.
            foreach (var file in _fileProvider.GetFiles(folder, "*", true))
            {
                if (_fileProvider.GetLastWriteTimeUtc(file) < threshold)
                    _fileProvider.DeleteFile(file);
            }
        }
        catch (Exception exception)
        {
            if (debug)
                await _zendatraLogger.LogMessageAsync("Exact Online document file cleanup failed: " + exception.Message);
        }
    }
}
