using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Configuration;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Misc.ExactOnline.Services
{
    /// <summary>
    /// Exact Online service: refund and void tracking, manual refund sending
    /// and marking shop orders as paid from paid Exact invoices.
    /// </summary>
    public partial class ExactOnlineService : IExactOnlineService
    {
        #region Methods

        /// <summary>
        /// Sends a single refund manually. The run is serialised against other
        /// Exact work for the same store.
        /// </summary>
        /// <param name="refundId">The refund tracking identifier.</param>
        public virtual async Task<(ExactRefundSync Record, string Error)> SendRefundManuallyAsync(int refundId)
        {
            var refund = await _orderSyncService.GetRefundByIdAsync(refundId);
            if (refund == null)
                return (null, "Refund not found.");
            if (refund.Status == ExactRefundStatus.Created)
                return (refund, "This refund has already been sent.");

            var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(refund.StoreId);
            if (!await IsEnabledAndConfiguredAsync(settings, refund.StoreId))
                return (refund, "The Exact plugin is not enabled or is missing credentials.");

            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
                return (refund, licenseError);

            //serialise against other Exact work for this store only
            var storeLock = GetStoreLock(refund.StoreId);
            if (!await storeLock.WaitAsync(ExactOnlineDefaults.ManualRunWait))
                return (refund, "Another run is already in progress, please try again later.");

            try
            {
                var outcome = (Refund: refund, Error: "Another run is already in progress, please try again later.");
                await RunWithStoreLockAsync(refund.StoreId, true,
                    async () => outcome = await SendRefundManuallyCoreAsync(refundId, settings));
                return outcome;
            }
            finally
            {
                storeLock.Release();
            }
        }

        /// <summary>
        /// Creates a pending refund tracking record for a refunded amount. It
        /// counts as a full refund when no earlier non-void refund exists and
        /// the amount covers the order total. Runs from an order event, so it
        /// never makes an Exact call.
        /// </summary>
        public virtual async Task HandleOrderRefundedAsync(Order order, decimal amount)
        {
            if (order == null || amount <= 0)
                return;

            try
            {
                var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(order.StoreId);
                if (!settings.Enabled || !settings.SyncRefunds)
                    return;

                var existing = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
                var hasUndone = existing.Any(refund => refund.RefundType != ExactRefundType.Void);
                var full = !hasUndone && amount >= order.OrderTotal - 0.005M;

                var now = DateTime.UtcNow;
                await _orderSyncService.InsertRefundAsync(new ExactRefundSync
                {
                    OrderId = order.Id,
                    StoreId = order.StoreId,
                    RefundType = full ? ExactRefundType.Full : ExactRefundType.Partial,
                    Status = ExactRefundStatus.Pending,
                    Amount = Math.Round(amount, 4),
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                });
            }
            catch (Exception exception)
            {
                await LogMessageAsync(
                    $"Exact refund tracking failed for order #{order.Id}, amount {amount}: {exception.Message}");
                await _logger.ErrorAsync(
                    $"Exact Online: could not record the refund of {amount:0.00} for order {order.CustomOrderNumber}.",
                    exception);
            }
        }

        /// <summary>
        /// Creates a pending void tracking record when an order with an
        /// uploaded invoice is cancelled. Runs from an order event, so it
        /// never makes an Exact call.
        /// </summary>
        public virtual async Task HandleOrderCancelledAsync(Order order)
        {
            if (order == null)
                return;

            try
            {
                var settings = await _settingService.LoadSettingAsync<ExactOnlineSettings>(order.StoreId);
                if (!settings.Enabled || !settings.VoidCancelledOrders)
                    return;

                var record = await _orderSyncService.GetByOrderIdAsync(order.Id);
                if (record?.Status != ExactSyncStatus.Uploaded || string.IsNullOrWhiteSpace(record.InvoiceId))
                    return;
                //skip the order once an active void or full refund exists
                var existing = await _orderSyncService.GetRefundsByOrderIdAsync(order.Id);
                if (existing.Any(refund =>
                        refund.RefundType == ExactRefundType.Void && refund.Status != ExactRefundStatus.Skipped)
                    || existing.Any(refund =>
                        refund.RefundType == ExactRefundType.Full && refund.Status != ExactRefundStatus.Skipped))
                    return;

                var now = DateTime.UtcNow;
                await _orderSyncService.InsertRefundAsync(new ExactRefundSync
                {
                    OrderId = order.Id,
                    StoreId = order.StoreId,
                    RefundType = ExactRefundType.Void,
                    Status = ExactRefundStatus.Pending,
                    Amount = Math.Round(record.InvoiceTotal, 4),
                    CreatedOnUtc = now,
                    UpdatedOnUtc = now
                });
            }
            catch (Exception exception)
            {
                await LogMessageAsync(
                    $"Exact void tracking failed for order #{order.Id}: {exception.Message}");
                await _logger.ErrorAsync(
                    $"Exact Online: could not record the void for order {order.CustomOrderNumber}.", exception);
            }
        }

        /// <summary>
        /// Checks whether an Exact receivable belongs to this order. Both
        /// notions of identity are matched when present: the account, when
        /// the invoice carried one, and the Your ref, compared with the order
        /// number.
        /// </summary>
        protected virtual async Task<bool> MatchesReceivableAsync(ExactOrderSync record, string account,
            string yourRef)
        {
            var hasAccount = !string.IsNullOrWhiteSpace(account);
            var hasYourRef = !string.IsNullOrWhiteSpace(yourRef);

            //no usable reference on the invoice, nothing to assert
            if (!hasAccount && !hasYourRef)
                return false;

            //mismatched account, never this order's
            if (hasAccount && !string.IsNullOrWhiteSpace(record.AccountId)
                && !string.Equals(account.Trim(), record.AccountId.Trim(),
                    StringComparison.InvariantCultureIgnoreCase))
                return false;

            //compare against the order number cut to 30 characters
            if (hasYourRef)
            {
                var localOrder = await _orderService.GetOrderByIdAsync(record.OrderId);
                var expected = ExactInvoiceBuilder.Cut(
                    localOrder?.CustomOrderNumber ?? record.OrderId.ToString(), 30);
                if (!string.Equals(yourRef.Trim(), expected, StringComparison.InvariantCultureIgnoreCase))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Marks a paid order as paid in the shop, guarded by the settings
        /// toggle and a local per-order idempotency timestamp. Orders with
        /// credited refunds or a refunded amount are left unpaid for manual
        /// review. Returns whether the order was marked in this run.
        /// </summary>
        protected virtual async Task<bool> TryMarkOrderPaidAsync(ExactOrderSync record, ExactOnlineSettings settings)
        {
            if (!settings.MarkOrdersPaid || record.MarkedPaidOnUtc != null)
                return false;

            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            if (order == null || order.Deleted
                || (order.PaymentStatus != PaymentStatus.Pending && order.PaymentStatus != PaymentStatus.Authorized)
                || !_orderProcessingService.CanMarkOrderAsPaid(order))
                return false;

            //an order with refunds is not marked, only stamped so it is not retried
            if ((await _orderSyncService.GetRefundsByOrderIdAsync(order.Id)).Any(HasCredited)
                || order.RefundedAmount > 0)
            {
                record.MarkedPaidOnUtc = DateTime.UtcNow;
                await _orderSyncService.UpdateAsync(record);
                await _logService.LogAsync(settings, record.StoreId, ExactLogType.PaymentStatus, ExactLogLevel.Warning,
                    $"Order '{record.InvoiceNumber}' for '{order.CustomOrderNumber}' is paid in Exact, but the order has refunds" +
                    " so it is left unpaid for manual review.",
                    orderId: order.Id);
                return false;
            }

            await _orderProcessingService.MarkOrderAsPaidAsync(order);
            record.MarkedPaidOnUtc = DateTime.UtcNow;
            await _orderSyncService.UpdateAsync(record);

            await _logService.LogAsync(settings, record.StoreId, ExactLogType.PaymentStatus, ExactLogLevel.Success,
                $"Order '{order.CustomOrderNumber}' marked as paid from Exact invoice '{record.InvoiceNumber}'" +
                (record.PaidOnUtc == null ? "." : $" ({record.PaidOnUtc:o})."), orderId: order.Id);

            await AddOrderNoteAsync(order.Id, "Marked as paid from Exact invoice " + record.InvoiceNumber + ".",
                false, 0);

            return true;
        }

        /// <summary>
        /// Retries the mark-as-paid step for every already uploaded order of
        /// the store whose invoice is paid but not yet marked, on every sync run.
        /// </summary>
        protected virtual async Task<int> RetryMarkOrdersPaidAsync(int storeId, ExactOnlineSettings settings)
        {
            if (!settings.MarkOrdersPaid)
                return 0;

            var markedPaid = 0;
            var horizon = DateTime.UtcNow.AddDays(-7);
            var records = await _orderSyncService.GetPaidNotMarkedAsync(storeId, horizon, 20);
            foreach (var record in records)
            {
                if (await TryMarkOrderPaidAsync(record, settings))
                    markedPaid++;
            }

            return markedPaid;
        }
        #endregion
    }
}
