// Stand-in for nopCommerce's data layer (Nop.Data): repositories over one SQLite file through linq2db, tables made
// by FluentMigrator from the entity's builder and its mappable properties, as nopCommerce does.
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Runner;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data
{
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id, Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true, bool useShortTermCache = false);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
        Task TruncateAsync(bool resetIdentity = false);
    }

    /// <summary>The columns of an entity: Id and every property of a mappable type, as the migrations create them.</summary>
    public static class NopMappingSchema
    {
        private static readonly ConcurrentDictionary<Type, bool> Mapped = new();
        public static MappingSchema Schema { get; } = new();

        public static Type MappableType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return type == typeof(int) || type == typeof(long) || type == typeof(string) || type == typeof(bool) ||
                type == typeof(decimal) || type == typeof(double) || type == typeof(DateTime) || type == typeof(Guid) ||
                type == typeof(byte[]) ? type : null;
        }

        public static IEnumerable<PropertyInfo> ColumnProperties(Type type) => type
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanWrite && property.Name != nameof(BaseEntity.Id) && MappableType(property.PropertyType) != null);

        private static int _scannedAssemblies;

        /// <summary>Maps every entity of the loaded assemblies; a connection sees the mappings made before it opened.</summary>
        public static MappingSchema MapAll()
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            if (assemblies.Length == _scannedAssemblies)
                return Schema;

            var map = typeof(NopMappingSchema).GetMethod(nameof(Map))!;
            foreach (var type in assemblies.Where(assembly => !assembly.IsDynamic)
                         .SelectMany(assembly => { try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); } })
                         .Where(type => type.IsClass && !type.IsAbstract && !type.ContainsGenericParameters && typeof(BaseEntity).IsAssignableFrom(type)))
                map.MakeGenericMethod(type).Invoke(null, null);

            _scannedAssemblies = assemblies.Length;
            return Schema;
        }

        public static void Map<TEntity>() where TEntity : BaseEntity
        {
            lock (Mapped)
            {
                if (!Mapped.TryAdd(typeof(TEntity), true))
                    return;

                var builder = new FluentMappingBuilder(Schema);
                var entity = builder.Entity<TEntity>().HasTableName(NameCompatibilityManager.GetTableName(typeof(TEntity)));
                var columns = ColumnProperties(typeof(TEntity)).ToHashSet();
                foreach (var property in typeof(TEntity).GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    var parameter = Expression.Parameter(typeof(TEntity));
                    var member = Expression.Lambda<Func<TEntity, object>>(
                        Expression.Convert(Expression.Property(parameter, property), typeof(object)), parameter);
                    if (property.Name == nameof(BaseEntity.Id))
                        entity.Property(member).IsPrimaryKey().IsIdentity();
                    else if (columns.Contains(property))
                        entity.Property(member).IsColumn();
                    else
                        entity.Property(member).IsNotColumn();
                }

                builder.Build();
            }
        }
    }

    /// <summary>One linq2db connection per scope, so that the tables of one request join.</summary>
    public class NopDataConnection(NopDataSettings settings) : DataConnection(new DataOptions()
        .UseSQLite(settings.ConnectionString, SQLiteProvider.Microsoft)
        .UseMappingSchema(NopMappingSchema.MapAll()));

    public class NopDataSettings
    {
        public NopDataSettings(string dataFile)
        {
            DataFile = Path.GetFullPath(dataFile);
            Directory.CreateDirectory(Path.GetDirectoryName(DataFile)!);
        }

        public string DataFile { get; }
        public string ConnectionString => $"Data Source={DataFile};Default Timeout=30";
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly NopDataConnection _dataConnection;
        private readonly IStaticCacheManager _staticCacheManager;

        public EntityRepository(NopDataConnection dataConnection, IStaticCacheManager staticCacheManager)
        {
            _dataConnection = dataConnection;
            _staticCacheManager = staticCacheManager;
        }

        public IQueryable<TEntity> Table => _dataConnection.GetTable<TEntity>();

        public async Task<TEntity> GetByIdAsync(int? id, Func<ICacheKeyService, CacheKey> getCacheKey = null,
            bool includeDeleted = true, bool useShortTermCache = false)
        {
            // The cache key, includeDeleted and useShortTermCache arguments are ignored, so each
            // call queries the table. nopCommerce caches the entity by the key and, when
            // includeDeleted is false, skips soft-deleted rows. An id that is null, 0 or negative
            // gives null without a query.
            return id is > 0 ? await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value) : null;
        }

        public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
            Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true)
        {
            // includeDeleted is ignored, so soft-deleted rows are always loaded. nopCommerce
            // leaves them out when includeDeleted is false.
            async Task<IList<TEntity>> LoadAsync() => await (func?.Invoke(Table) ?? Table).ToListAsync();

            if (getCacheKey == null)
                return await LoadAsync();

            var key = getCacheKey(_staticCacheManager);
            var cached = await _staticCacheManager.GetAsync<IList<TEntity>>(key);
            if (cached != null)
                return cached;

            var entities = await LoadAsync();
            await _staticCacheManager.SetAsync(key, entities);
            return entities;
        }

        public async Task InsertAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            // publishEvent is ignored and no entity-inserted event is published. nopCommerce's
            // repository publishes one when publishEvent is true.
            entity.Id = await _dataConnection.InsertWithInt32IdentityAsync(entity);
        }

        public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            // publishEvent is ignored and no entity-updated event is published, unlike
            // nopCommerce's repository.
            await _dataConnection.UpdateAsync(entity);
        }

        public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
        {
            ArgumentNullException.ThrowIfNull(entity);
            // Always removes the row, even for an entity with a Deleted flag such as Order, and
            // publishes no event. nopCommerce only sets Deleted on a soft-deleted entity and
            // updates the row, and publishes an entity-deleted event when publishEvent is true.
            await _dataConnection.DeleteAsync(entity);
        }

        public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate) =>
            _dataConnection.GetTable<TEntity>().Where(predicate).DeleteAsync();

        /// <summary>
        /// Deletes every row and ignores resetIdentity. nopCommerce truncates the table and, when
        /// asked, resets its identity seed.
        /// </summary>
        public Task TruncateAsync(bool resetIdentity = false) => _dataConnection.GetTable<TEntity>().DeleteAsync();
    }

    /// <summary>Runs the FluentMigrator migrations of one assembly against the SQLite file, up or down.</summary>
    public class NopMigrationManager(NopDataSettings settings)
    {
        private IMigrationRunner CreateRunner(Assembly assembly) => new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(settings.ConnectionString)
                .ScanIn(assembly).For.Migrations())
            .BuildServiceProvider()
            .GetRequiredService<IMigrationRunner>();

        public void ApplyUpMigrations(Assembly assembly) => CreateRunner(assembly).MigrateUp();

        public void ApplyDownMigrations(Assembly assembly) => CreateRunner(assembly).MigrateDown(0);
    }
}

namespace Nop.Data.Mapping
{
    public static class NameCompatibilityManager
    {
        /// <summary>
        /// Always the type's own name. nopCommerce first looks the type up among the table names
        /// its name-compatibility providers register.
        /// </summary>
        public static string GetTableName(Type type) => type.Name;
    }
}

namespace Nop.Data.Mapping.Builders
{
    public abstract class NopEntityBuilder<TEntity> where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter = 0
    }

    public class NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
        : MigrationAttribute(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
    {
        public MigrationProcessType TargetMigrationProcess { get; } = targetMigrationProcess;
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>Creates the entity's table: its builder's columns, Id, then one column per mappable property.</summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var table = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(typeof(TEntity)));

            var builderType = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(assembly => { try { return assembly.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.OfType<Type>(); } })
                .FirstOrDefault(type => !type.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(type));
            if (builderType != null)
                ((NopEntityBuilder<TEntity>)Activator.CreateInstance(builderType)).MapEntity(table);

            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

            foreach (var property in NopMappingSchema.ColumnProperties(typeof(TEntity)))
            {
                if (table.Expression.Columns.Any(column => column.Name.Equals(property.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;

                var column = table.WithColumn(property.Name);
                var type = NopMappingSchema.MappableType(property.PropertyType);
                var typed = type == typeof(int) ? column.AsInt32()
                    : type == typeof(long) ? column.AsInt64()
                    : type == typeof(string) ? column.AsString(int.MaxValue)
                    : type == typeof(bool) ? column.AsBoolean()
                    : type == typeof(decimal) ? column.AsDecimal(18, 4)
                    : type == typeof(double) ? column.AsDouble()
                    : type == typeof(DateTime) ? column.AsDateTime2()
                    : type == typeof(Guid) ? column.AsGuid()
                    : column.AsBinary(int.MaxValue);

                if (type == typeof(string) || type == typeof(byte[]) || Nullable.GetUnderlyingType(property.PropertyType) != null)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }
    }
}

namespace System.Linq
{
    public static class AsyncIQueryableExtensions
    {
        public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? LinqToDB.Async.AsyncExtensions.AnyAsync(source) : LinqToDB.Async.AsyncExtensions.AnyAsync(source, predicate);

        public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? LinqToDB.Async.AsyncExtensions.CountAsync(source) : LinqToDB.Async.AsyncExtensions.CountAsync(source, predicate);

        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expression<Func<TSource, bool>> predicate = null) =>
            predicate == null ? LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source) : LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source, predicate);

        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) => LinqToDB.Async.AsyncExtensions.ToListAsync(source);

        public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize, bool getOnlyTotalCount = false)
        {
            pageSize = Math.Max(pageSize, 1);
            var count = await source.CountAsync();
            var data = getOnlyTotalCount
                ? new List<T>()
                : await source.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync();
            return new PagedList<T>(data, pageIndex, pageSize, count);
        }
    }

    public static class AsyncIEnumerableExtensions
    {
        public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
            Func<TSource, ValueTask<TResult>> predicate)
        {
            foreach (var item in source)
                yield return await predicate(item);
        }
    }
}
