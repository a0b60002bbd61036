/*
 * Appends timestamped debug messages to one text log file in the plugin's folder, and can also
 * clear it, read it back as bytes or return its path. A static semaphore shared by every instance
 * makes writes, deletes and reads take turns, and the path is resolved once through the engine's
 * file provider and cached in a static field.
 */
using Nop.Core.Infrastructure;
using Nop.Data;

namespace MelveVo.Plugin.Misc.ExactOnline.Logger;

public class ZENDATRALogger
{
    #region Fields

    private static readonly SemaphoreSlim FileLock = new(1, 1);
    /// <summary>
    /// Checked before each write: once the file is larger than this, it is deleted and logging
    /// starts again in a new file.
    /// </summary>
    private const long MaxFileSizeBytes = 10 * 1024 * 1024; // 10 MB
    private readonly bool _showDebugInfo;
    private static string _logFilePath;

    #endregion

    #region Ctor

    public ZENDATRALogger(bool showDebugInfo = false)
    {
        _showDebugInfo = showDebugInfo;
    }

    #endregion

    #region Methods

    /// <summary>
    /// On first use, "Nop" is removed from PluginLog.SystemName, so a name such as NopFoo gives the
    /// folder Foo; an empty result falls back to Misc.ExactOnline.
    /// </summary>
    private static string ResolveLogFilePath()
    {
        if (_logFilePath == null)
        {
            var folderName = PluginLog.SystemName.Replace(nameof(Nop), "");
            if (folderName.Length == 0)
                folderName = "Misc.ExactOnline";

            _logFilePath = EngineContext.Current
                .Resolve<INopFileProvider>()
                .MapPath($"Plugins/{folderName}/Log.txt");
        }

        return _logFilePath;
    }

    public async Task LogMessageAsync(string message)
    {
        try
        {
            // With debug info off, the call returns at once without taking the lock or touching
            // the file.
            if (!_showDebugInfo)
                return;

            message = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}{message}";

            await FileLock.WaitAsync();
            try
            {
                var fi = new FileInfo(ResolveLogFilePath());
                if (fi.Exists && fi.Length > MaxFileSizeBytes)
                    fi.Delete();
                // The append stream creates a missing file but not its folder, so the folder is
                // created first; this does nothing if it already exists.
                fi.Directory!.Create();

                await using var fs = new FileStream(fi.FullName, FileMode.Append, FileAccess.Write, FileShare.Read);
                await using var sw = new StreamWriter(fs);
                await sw.WriteLineAsync(message);
            }
            finally
            {
                FileLock.Release();
            }
        }
        catch
        {
        }
    }

    public void ClearLogFile()
    {
        FileLock.Wait();
        try
        {
            var fi = new FileInfo(ResolveLogFilePath());
            if (fi.Exists)
                fi.Delete();
        }
        catch
        {
        }
        finally
        {
            FileLock.Release();
        }
    }

    public string GetLogFilePath() => ResolveLogFilePath();

    public async Task<byte[]> ReadAllBytesAsync()
    {
        await FileLock.WaitAsync();
        try
        {
            var filePath = ResolveLogFilePath();
            // Returns null both when the file is missing and, through the catch, when reading
            // fails, so callers must handle null.
            return !File.Exists(filePath) ? null : await File.ReadAllBytesAsync(filePath);
        }
        catch
        {
            return null;
        }
        finally
        {
            FileLock.Release();
        }
    }

    #endregion
}
