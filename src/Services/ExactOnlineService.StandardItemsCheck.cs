/*
 * Checks, before an invoice draft is exported, that each article referenced by id on its lines
 * still exists in Exact and has not passed its end date. An article that passes is remembered in
 * the static cache under the connection's client hash, division and article id, so repeat exports
 * skip the API call while the entry lasts. The first missing, ended or failed lookup ends the
 * check, and its message comes back in the result tuple.
 */
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Infrastructure;
using MelveVo.Plugin.Misc.ExactOnline.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Common;
using Nop.Services.ExportImport;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using System.Text.Json;
using System.Xml.Serialization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Catalog;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    public partial class ExactOnlineService : IExactOnlineService
    {
        private async Task<(string? Warning, bool StopSync, DateTime? RetryAtUtc, string? Details)> CheckStandardItemsAsync(
            ExactInvoiceDraft draft,
            ExactConnection connection)
        {
            var version = ExactHttpClient.GetHash(connection.ClientId);

            // Keeps lines that have no item code or that carry an item id, then drops blank ids;
            // ids are compared ignoring case, so "ab12" and "AB12" are fetched once.
            var itemIds = draft.Lines
                .Where(line => string.IsNullOrWhiteSpace(line.ItemCode) || line.ItemId != null)
                .Select(line => line.ItemId)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.InvariantCultureIgnoreCase);

            foreach (var itemId in itemIds!)
            {
                // The key contains a hash of the client id as a version, and the cached value is
                // compared with that same hash below, so a different client id never reuses an
                // entry.
                var cacheKey = _staticCacheManager
                    .PrepareKeyForDefaultCache(
                        ExactCacheKeys.ItemCheckedCacheKey,
                        version,
                        connection.Division,
                        itemId.ToLowerInvariant());
                // nopCommerce counts cache time in minutes.
                cacheKey.CacheTime = 60;

                var checkedVersion = await _staticCacheManager.GetAsync<string?>(cacheKey, null);

                if (checkedVersion == version)
                    continue;

                var itemResponse = await _exactHttpClient.GetItemAsync(connection, itemId);

                if (!itemResponse.IsSuccess)
                {
                    if (itemResponse.IsNotFound)
                    {
                        // A missing article returns StopSync false with no retry time; the mapping
                        // must change before a retry can succeed.
                        return ($"Tracked article {itemId} no longer exists in Exact. " + "Update the article mapping before exporting this order.", false, null, itemResponse.FormatDetails());
                    }

                    // Other failures stop the sync only when the client reports a connection
                    // problem, and pass on its retry time.
                    return (itemResponse.Error, itemResponse.IsConnectionProblem, itemResponse.RetryAtUtc, itemResponse.FormatDetails());
                }

                var endDate = ExactHttpClient.ParseDate(itemResponse.Data?.EndDate);

                // Compared in UTC; an article without an end date counts as active.
                if (endDate != null && endDate < DateTime.UtcNow)
                {
                    return ($"Tracked article {itemResponse.Data!.Code} is no longer active. " + "Update the article mapping before exporting this order.", false, null, itemResponse.FormatDetails());
                }

                // Cached only after both checks pass, so a failed article is queried again next
                // time.
                await _staticCacheManager.SetAsync(cacheKey, version);
            }

            // A null warning with StopSync false means every article passed.
            return (null, false, null, null);
        }
    }
}
