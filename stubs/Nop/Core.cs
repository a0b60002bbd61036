// Stand-in for nopCommerce's Nop.Core: only the members the plugin uses, with plain working implementations.
using System.Collections.Concurrent;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Vendors;

namespace Nop.Core
{
    public abstract class BaseEntity
    {
        public int Id { get; set; }
    }

    public static class CommonHelper
    {
        public static string EnsureMaximumLength(string str, int maxLength, string postfix = null)
        {
            if (string.IsNullOrEmpty(str) || str.Length <= maxLength)
                return str;

            var postfixLength = postfix?.Length ?? 0;
            var result = str[..Math.Max(0, maxLength - postfixLength)];
            return string.IsNullOrEmpty(postfix) ? result : result + postfix;
        }
    }

    public interface IPagedList<T> : IList<T>
    {
        int PageIndex { get; }
        int PageSize { get; }
        int TotalCount { get; }
        int TotalPages { get; }
        bool HasPreviousPage { get; }
        bool HasNextPage { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IList<T> source, int pageIndex, int pageSize, int? totalCount = null)
        {
            pageSize = Math.Max(pageSize, 1);
            TotalCount = totalCount ?? source.Count;
            TotalPages = TotalCount / pageSize + (TotalCount % pageSize > 0 ? 1 : 0);
            PageSize = pageSize;
            PageIndex = pageIndex;
            AddRange(totalCount != null ? source : source.Skip(pageIndex * pageSize).Take(pageSize));
        }

        public int PageIndex { get; }
        public int PageSize { get; }
        public int TotalCount { get; }
        public int TotalPages { get; }
        public bool HasPreviousPage => PageIndex > 0;
        public bool HasNextPage => PageIndex + 1 < TotalPages;
    }

    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
    }

    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Vendor> GetCurrentVendorAsync();
    }

    public static class MimeTypes
    {
        public const string ApplicationPdf = "application/pdf";
    }

    public class NopException(string message) : Exception(message);
}

namespace Nop.Core.Caching
{
    public class CacheKey
    {
        public CacheKey(string key, params string[] prefixes)
        {
            Key = key;
            Prefixes.AddRange(prefixes.Where(prefix => !string.IsNullOrEmpty(prefix)));
        }

        public string Key { get; protected set; }
        public List<string> Prefixes { get; protected set; } = new();
        public int CacheTime { get; set; } = 60;

        public virtual CacheKey Create(Func<object, object> createCacheKeyParameters, params object[] keyObjects)
        {
            var cacheKey = new CacheKey(Key, Prefixes.ToArray()) { CacheTime = CacheTime };
            if (keyObjects.Any())
                cacheKey.Key = string.Format(cacheKey.Key, keyObjects.Select(createCacheKeyParameters).ToArray());
            return cacheKey;
        }
    }

    public interface ICacheKeyService
    {
        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    public interface IStaticCacheManager : ICacheKeyService
    {
        Task<T> GetAsync<T>(CacheKey key, T defaultValue = default);
        Task SetAsync<T>(CacheKey key, T data);
        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);
        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);
    }

    /// <summary>In-memory cache: keys formatted with their parameters, removal by key prefix.</summary>
    public class MemoryCacheManager : IStaticCacheManager
    {
        /// <summary>
        /// Entries sit in a plain dictionary, and one past its expiry stays there until it is
        /// removed or overwritten; GetAsync only treats it as missing. nopCommerce's cache is built
        /// on IMemoryCache, which evicts expired entries itself.
        /// </summary>
        private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresOnUtc)> _entries = new();

        private static object CreateParameter(object parameter) => parameter switch
        {
            null => "null",
            BaseEntity entity => entity.Id,
            decimal number => number.ToString(System.Globalization.CultureInfo.InvariantCulture),
            _ => parameter
        };

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters) =>
            cacheKey.Create(CreateParameter, cacheKeyParameters);

        public Task<T> GetAsync<T>(CacheKey key, T defaultValue = default)
        {
            if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresOnUtc > DateTime.UtcNow && entry.Value is T value)
                return Task.FromResult(value);
            return Task.FromResult(defaultValue);
        }

        public Task SetAsync<T>(CacheKey key, T data)
        {
            if (data != null && key.CacheTime > 0)
                _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _entries.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            prefix = prefixParameters.Any() ? string.Format(prefix, prefixParameters.Select(CreateParameter).ToArray()) : prefix;
            foreach (var key in _entries.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                _entries.TryRemove(key, out _);
            return Task.CompletedTask;
        }
    }

    public interface ILocker
    {
        Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action);
    }

    /// <summary>Mutual exclusion per resource within this process; a held lock makes other callers return false.</summary>
    public class MemoryLocker : ILocker
    {
        private static readonly ConcurrentDictionary<string, DateTime> Locks = new();

        public async Task<bool> PerformActionWithLockAsync(string resource, TimeSpan expirationTime, Func<Task> action)
        {
            var now = DateTime.UtcNow;
            var expiresOnUtc = now + expirationTime;
            var taken = Locks.AddOrUpdate(resource, expiresOnUtc, (_, current) => current > now ? current : expiresOnUtc);
            if (taken != expiresOnUtc)
                return false;

            try
            {
                await action();
                return true;
            }
            finally
            {
                Locks.TryRemove(new KeyValuePair<string, DateTime>(resource, expiresOnUtc));
            }
        }
    }
}

namespace Nop.Core.Configuration
{
    public interface ISettings;
}

namespace Nop.Core.Infrastructure
{
    public interface IEngine
    {
        T Resolve<T>(IServiceScope scope = null) where T : class;
    }

    public class EngineContext : IEngine
    {
        public static IEngine Current { get; private set; } = new EngineContext();

        /// <summary>The host's container; set once at start.</summary>
        public IServiceProvider ServiceProvider { get; set; }

        public static void Create(IServiceProvider serviceProvider) => Current = new EngineContext { ServiceProvider = serviceProvider };

        public T Resolve<T>(IServiceScope scope = null) where T : class
        {
            var accessor = ServiceProvider?.GetService<Microsoft.AspNetCore.Http.IHttpContextAccessor>();
            var provider = scope?.ServiceProvider ?? accessor?.HttpContext?.RequestServices ?? ServiceProvider;
            return provider?.GetService<T>();
        }
    }

    public interface INopFileProvider
    {
        string Combine(params string[] paths);
        void CreateDirectory(string path);
        void DeleteDirectory(string path);
        void DeleteFile(string filePath);
        bool DirectoryExists(string path);
        bool FileExists(string filePath);
        string GetFileName(string path);
        string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true);
        DateTime GetLastWriteTimeUtc(string path);
        string MapPath(string path);
        Task<byte[]> ReadAllBytesAsync(string filePath);
        Task WriteAllBytesAsync(string filePath, byte[] bytes);
    }

    /// <summary>The file system under one root folder (the host's content root).</summary>
    public class NopFileProvider(string root) : INopFileProvider
    {
        public string Combine(params string[] paths) => Path.Combine(paths);
        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void DeleteDirectory(string path)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, true);
        }

        public void DeleteFile(string filePath) => File.Delete(filePath);
        public bool DirectoryExists(string path) => Directory.Exists(path);
        public bool FileExists(string filePath) => File.Exists(filePath);
        public string GetFileName(string path) => Path.GetFileName(path);

        public string[] GetFiles(string directoryPath, string searchPattern = "", bool topDirectoryOnly = true) =>
            Directory.GetFiles(directoryPath, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern,
                topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);

        public DateTime GetLastWriteTimeUtc(string path) => File.GetLastWriteTimeUtc(path);

        public string MapPath(string path)
        {
            path = path.Replace("~/", "").TrimStart('/').Replace('\\', '/');
            var mapped = Path.Combine(root, path);
            return path.EndsWith('/') ? mapped + Path.DirectorySeparatorChar : mapped;
        }

        public Task<byte[]> ReadAllBytesAsync(string filePath) => File.ReadAllBytesAsync(filePath);
        public Task WriteAllBytesAsync(string filePath, byte[] bytes) => File.WriteAllBytesAsync(filePath, bytes);
    }

    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, Microsoft.Extensions.Configuration.IConfiguration configuration);
        void Configure(Microsoft.AspNetCore.Builder.IApplicationBuilder application);
        int Order { get; }
    }
}

// Namespaces the plugin imports without using a type from them.
namespace Nop.Core.Events { public class EventsNamespace; }
namespace Nop.Core.Http.Extensions { public static class HttpExtensionsNamespace; }
namespace Nop.Core.Domain.Discounts { public class DiscountsNamespace; }
