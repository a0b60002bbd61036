/*
 * Exports one order on demand and returns its sync row along with the upload result. The order is
 * loaded, and its sync row is fetched or created as Pending from a manual source. An order that is
 * already uploaded with an invoice is never sent again: at most its open sales invoice is
 * finalized, and then the existing result is returned. An order voided with an invoice is refused.
 * Any other order goes back to Pending and is passed to ExportRecordAsync.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

public partial class ExactOnlineService : IExactOnlineService
{
    protected async Task<(ExactOrderSync Record, ExactUploadResult Result)> ExportOrderManuallyCoreAsync(int orderId, ExactOnlineSettings settings)
    {
        var order = await _orderService.GetOrderByIdAsync(orderId);
        // A deleted order is treated as missing, and the returned record is then null.
        if (order == null || order.Deleted)
            return (null, ErrorResult($"Order {orderId} not found."));

        var orderSync = await _orderSyncService.GetOrCreateAsync(order, ExactSyncStatus.Pending, UploadSource.Manual);
        if (orderSync.Status == ExactSyncStatus.Uploaded && !string.IsNullOrWhiteSpace(orderSync.InvoiceId))
        {
            // Finalizing needs all four conditions. An invoice booked in a division other than the
            // current settings' division is left open.
            if (orderSync.DocumentType == DocumentType.SalesInvoice
                && orderSync.ExactStatusId == ExactOnlineDefaults.InvoiceStatusOpen
                && settings.FinalizeInvoices
                && orderSync.Division == settings.Division)
            {
                var (completionOrderSync, completionOrder, completionSettings) = (orderSync, order, settings);
                var connection = await CreateConnectionAsync(settings, order.StoreId);
                var completion = await CompleteInvoiceAsync(completionOrderSync, completionOrder, completionSettings, connection);
                // A non-empty message here turns the result into an error that still says the
                // invoice was uploaded.
                var errorMessageOnCompletion = await ApplyCompletionAsync(orderSync, order, settings, completion);
                if (!string.IsNullOrEmpty(errorMessageOnCompletion))
                    return (orderSync, ErrorResult("Invoice uploaded but " + errorMessageOnCompletion));
            }

            return (orderSync, GetExistingResult(orderSync));
        }

        if (orderSync.Status == ExactSyncStatus.Voided && !string.IsNullOrWhiteSpace(orderSync.InvoiceId))
        {
            return (orderSync, ErrorResult($"Record {orderSync.InvoiceNumber} for order {order.CustomOrderNumber}"
                + $" was voided in Exact Online. It will not be retried."));
        }

        // Only Abandoned and Skipped rows get a new attempt window. A Failed row keeps its count.
        if (orderSync.Status == ExactSyncStatus.Abandoned || orderSync.Status == ExactSyncStatus.Skipped)
            orderSync.Attempts = 0;

        // The row has to be Pending before ExportRecordAsync runs.
        orderSync.Status = ExactSyncStatus.Pending;
        var result = await ExportRecordAsync(orderSync, order, settings, UploadSource.Manual);
        return (orderSync, result);
    }
}
