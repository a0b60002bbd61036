/*
 * Decides whether an order may be exported and keeps the per-order sync record in step with
 * failures and with the invoice state Exact returns. GetExportBlocker is the gate: it returns a
 * reason text or null. It checks hard blockers first, then the configurable filters and the export
 * trigger, and manual and bulk uploads skip those last two. RegisterFailedAttempt counts attempts
 * and sets the next retry time from a delay table, and ApplyInvoice copies onto the record only
 * the fields Exact actually sent. ResolveAccountAsync finds the customer's Exact account by email
 * and VAT number, caches the account id and code per connection, division and identity, and
 * creates an account when nothing matches.
 */
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Http.Extensions;
using Nop.Core.Infrastructure;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.ExportImport;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// Orchestrates the generation of Exact Online sales invoices from nopCommerce orders
/// </summary>
public partial class ExactOnlineService : IExactOnlineService
{
    #region Utilities

    /// <summary>
    /// Returns a readable display text for an Exact invoice status code
    /// </summary>
    public static string? GetStatusText(int? status) => status switch
    {
        10 => "New",
        20 => "Sent",
        50 => "Processed",
        0 or null => null,
        _ => status.Value.ToString()
    };

    /// <summary>
    /// Determines whether an order is not eligible for export at all (regardless of trigger)
    /// </summary>
    protected static string? GetExportBlocker(Order order, ExactOnlineSettings settings, UploadSource source)
    {
        // A null or soft-deleted order is rejected before any of its properties are read, so the
        // checks below can use order freely.
        if (order == null || order.Deleted)
            return "The order no longer exists.";

        // Cancelled, refunded and voided orders are blocked for every upload source, because these
        // checks run before the manual/bulk early return; even an explicit re-upload cannot export
        // them.
        if (order.OrderStatus == OrderStatus.Cancelled)
            return $"Order {order.CustomOrderNumber} has been cancelled and will not be exported.";

        if (order.PaymentStatus == PaymentStatus.Refunded)
            return $"Order {order.CustomOrderNumber} has been refunded and will not be exported.";

        if (order.PaymentStatus == PaymentStatus.Voided)
            return $"Order {order.CustomOrderNumber} has been voided and will not be exported.";

        // Manual exports (previews and explicit re-uploads) bypass the configurable
        // automatic-export filters
        if (source == UploadSource.Manual || source == UploadSource.Bulk)
            return null;

        // The setting is a comma-separated list: empty entries are dropped and each name is
        // trimmed, so "A, ,B" yields A and B. A null setting gives an empty array that excludes
        // nothing.
        var excludedPaymentMethods = (settings.ExcludedPaymentMethods ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // The comparison ignores case, and an order without a payment method name is never
        // excluded here.
        if (!string.IsNullOrWhiteSpace(order.PaymentMethodSystemName) &&
            excludedPaymentMethods.Contains(order.PaymentMethodSystemName,
                StringComparer.InvariantCultureIgnoreCase))
        {
            return $"Payment method {order.PaymentMethodSystemName} has been excluded from export.";
        }

        // Only a total of exactly zero blocks the order; a negative total passes this check.
        if (settings.SkipZeroTotalOrders && order.OrderTotal == decimal.Zero)
            return "The order total is zero.";

        // The trigger check runs last. A trigger whose condition holds, or any trigger value not
        // listed, falls through to null, which means the order may be exported.
        return settings.ExportTrigger switch
        {
            ExportTrigger.OrderPaid when !ExactInvoiceBuilder.IsPaid(order) =>
                $"Order {order.CustomOrderNumber} is not paid yet (payment status: {order.PaymentStatus}).",

            ExportTrigger.OrderShipped when !IsShipped(order) =>
                $"Order {order.CustomOrderNumber} has not been shipped yet (shipping status: {order.ShippingStatus}).",

            ExportTrigger.OrderCompleted when order.OrderStatus != OrderStatus.Complete =>
                $"Order {order.CustomOrderNumber} is not completed yet (order status: {order.OrderStatus}).",

            _ => null
        };
    }

    /// <summary>
    /// Registers a failed attempt and schedules the next retry
    /// </summary>
    /// <returns>True when the order is permanently failed, false when scheduled for a retry</returns>
    protected static bool RegisterFailedAttempt(ExactOrderSync record, ExactOnlineSettings settings, string error,
        bool retryable)
    {
        // A setting of zero or less still allows one attempt, so the first failure is then final.
        var maximumAttempts = Math.Max(1, settings.MaxUploadAttempts);

        // The attempt is counted and the error (cut to 4000 characters) is kept on both the final
        // path and the retry path.
        record.Attempts++;
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);

        // A non-retryable error ends the record at once, and clearing NextAttemptOnUtc leaves no
        // retry time on it.
        if (!retryable || record.Attempts >= maximumAttempts)
        {
            record.NextAttemptOnUtc = null;
            return true;
        }

        // The attempt count is already incremented, so attempt n uses delay n-1, clamped to the
        // last entry. With three delays, attempts 1, 2 and 3 use entries 0, 1 and 2, and attempt 5
        // reuses entry 2.
        var delays = ExactOnlineDefaults.RetryDelays;
        record.NextAttemptOnUtc = DateTime.UtcNow.Add(delays[Math.Min(record.Attempts, delays.Length) - 1]);

        return false;
    }

    /// <summary>
    /// Builds a result for an order that was already uploaded successfully
    /// </summary>
    protected static ExactUploadResult GetExistingResult(ExactOrderSync record)
    {
        // When Exact gave no invoice number, InvoiceNumber carries a phrase with the status
        // instead, such as "the Exact invoice (status: New).", so text that prints it still reads
        // as a sentence.
        return new ExactUploadResult
        {
            Outcome = ExactUploadResult.UploadOutcome.AlreadyUploaded,
            InvoiceId = record.InvoiceId,
            InvoiceNumber = string.IsNullOrWhiteSpace(record.InvoiceNumber)
                ? $"the Exact invoice (status: {record.InvoiceStatus})."
                : record.InvoiceNumber,
            InvoiceStatus = record.InvoiceStatus,
            InvoiceTotal = record.InvoiceTotal,
            AccountId = record.AccountId
        };
    }

    /// <summary>
    /// Builds an error result
    /// </summary>
    protected static ExactUploadResult ErrorResult(string message)
    {
        // Results built here are marked as not retryable.
        return new ExactUploadResult { Outcome = ExactUploadResult.UploadOutcome.Failed, ErrorMessage = message, Retryable = false };
    }

    /// <summary>
    /// Concatenates multiple detail blocks
    /// </summary>
    protected static string? JoinDetails(params string?[] parts)
    {
        // Blank or null parts are dropped and the rest are separated by an empty line. With no
        // non-blank parts the result is an empty string, not null.
        return string.Join(Environment.NewLine + Environment.NewLine,
            parts.Where(part => !string.IsNullOrWhiteSpace(part)));
    }

    /// <summary>
    /// Gets the VAT code used for rounding differences
    /// </summary>
    protected static string? GetRoundingVatCode(ExactOnlineSettings settings, string? taxTypeName, string? vatCodes)
    {
        // An unknown or missing tax type name falls back to the enum's default value instead of
        // failing.
        var taxType = Enum.TryParse<ExactTaxType>(taxTypeName ?? string.Empty, true, out var parsedTaxType)
            ? parsedTaxType
            : default;

        // The stored VAT codes are separated by slashes and trimmed, so "A / B" gives two codes.
        var codes = (vatCodes ?? string.Empty)
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // For a tax-free type with exactly one stored code, that code is reused for the rounding
        // line. In every other case the builder's zero-rate code for the tax type is used.
        if (ExactInvoiceBuilder.IsTaxFree(taxType) && codes.Length == 1)
            return codes[0];

        return ExactInvoiceBuilder.GetZeroVatCode(settings, taxType, null);
    }

    /// <summary>
    /// Stores the returned invoice state on the sync record
    /// </summary>
    protected static void ApplyInvoice(ExactOrderSync record, ExactSalesInvoice? invoice)
    {
        // A null invoice leaves the record untouched.
        if (invoice == null)
            return;

        // Each field is overwritten only when Exact supplied it, so a partial response does not
        // erase values from an earlier read.
        if (invoice.Status.HasValue)
        {
            record.ExactStatusId = invoice.Status.Value;
            // A status of 0 maps to null and keeps the earlier text. Codes not in the switch are
            // stored as their number, so 30 becomes "30".
            record.InvoiceStatus = GetStatusText(invoice.Status) ?? record.InvoiceStatus;
        }

        // An invoice number of zero or less counts as not yet assigned and leaves the stored
        // number alone.
        if (invoice.InvoiceNumber is > 0)
            record.InvoiceNumber = invoice.InvoiceNumber.Value.ToString();

        if (invoice.AmountFC.HasValue)
            record.InvoiceTotal = invoice.AmountFC.Value;

        if (!string.IsNullOrWhiteSpace(invoice.Document))
            record.DocumentId = CommonHelper.EnsureMaximumLength(invoice.Document, 100);

        if (!string.IsNullOrWhiteSpace(invoice.Currency))
            record.CurrencyCode = invoice.Currency.Trim();

        // ProcessedOnUtc is stamped the first time the processed status is seen and is kept on
        // later reads.
        if (record.ExactStatusId == ExactOnlineDefaults.InvoiceStatusProcessed)
            record.ProcessedOnUtc ??= DateTime.UtcNow;
    }

    /// <summary>
    /// Resolves the Exact account of the customer, creating it when necessary
    /// </summary>
    protected virtual async Task<AccountOutcome> ResolveAccountAsync(Order order, ExactOnlineSettings settings,
        ExactConnection connection, ExactInvoiceDraft draft)
    {
        var outcome = new AccountOutcome();
        var email = draft.Email?.Trim();
        var vatNumber = ExactHttpClient.NormalizeVatNumber(order.VatNumber);

        // The identity part of the cache key separates the three lookup modes, so a consumer order
        // and a business order with the same email do not share a cached account. For example, a
        // VAT-required order with VAT number X uses "vat:X".
        var identityKey = draft.RequiresVatAccount ? $"vat:{vatNumber}" :
            draft.IsBusiness ? $"business:{vatNumber}" : "contact";

        // Without an email no search or caching happens: the method goes straight to creating an
        // account, and CacheKey stays null.
        if (!string.IsNullOrWhiteSpace(email))
        {
            // The key holds a hash of the client id and the division, so different Exact
            // connections and administrations never share an entry. The email is lower-cased so
            // differently cased addresses share one entry.
            outcome.CacheKey = _staticCacheManager.PrepareKeyForDefaultCache(ExactCacheKeys.AccountIdCacheKey,
                ExactHttpClient.GetHash(connection.ClientId), connection.Division,
                $"{identityKey}|{email.ToLowerInvariant()}");

            var cached = await _staticCacheManager.GetAsync<string?>(outcome.CacheKey);

            if (!string.IsNullOrEmpty(cached))
            {
                // Cached values have the form "id|code". A value without the separator yields the
                // id alone and a null code.
                var cachedParts = cached.Split('|');
                outcome.AccountId = cachedParts[0];
                outcome.AccountCode = cachedParts.Length > 1 ? cachedParts[1] : null;
                return outcome;
            }

            var accounts = await _exactHttpClient.FindAccountsByEmailAsync(connection, email);

            // A failed search returns its error. StopRun is set only for connection problems, so
            // other errors affect just this order.
            if (!accounts.IsSuccess)
            {
                outcome.Error = accounts.Error;
                outcome.Details = accounts.FormatDetails();
                outcome.StopRun = accounts.IsConnectionProblem;
                outcome.RetryAtUtc = accounts.RetryAtUtc;
                return outcome;
            }

            // The candidates are non-blocked accounts that have an id and whose email matches,
            // ignoring case and surrounding spaces. Sales accounts are sorted first, so each
            // FirstOrDefault below prefers them.
            var sameEmailAccounts = (accounts.Data ?? new List<ExactAccount>())
                .Where(account => !account.Blocked.GetValueOrDefault() &&
                                  !string.IsNullOrWhiteSpace(account.ID) &&
                                  string.Equals(account.Email?.Trim(), email,
                                      StringComparison.InvariantCultureIgnoreCase))
                .OrderBy(account => account.IsSales.GetValueOrDefault() ? 0 : 1)
                .ToList();

            ExactAccount? matchingAccount;

            // A VAT-required order accepts only an account with the same normalized VAT number.
            // Failing that, it accepts an account with this email and no VAT number, after that
            // account has been given the order's VAT number.
            if (draft.RequiresVatAccount)
            {
                matchingAccount = sameEmailAccounts.FirstOrDefault(account =>
                    ExactHttpClient.NormalizeVatNumber(account.VATNumber) == vatNumber);

                var vatlessAccount = matchingAccount == null
                    ? sameEmailAccounts.FirstOrDefault(account => string.IsNullOrWhiteSpace(account.VATNumber))
                    : null;

                if (vatlessAccount != null)
                {
                    var enrichResponse = await _exactHttpClient.UpdateAccountVatNumberAsync(connection,
                        vatlessAccount.ID, draft.Account.VATNumber);

                    // If adding the VAT number fails for a reason other than the connection,
                    // matchingAccount stays null and a new account is created below.
                    if (enrichResponse.IsSuccess)
                    {
                        matchingAccount = vatlessAccount;

                        await _logService.LogAsync(settings, order.StoreId, ExactLogType.Contact,
                            ExactLogLevel.Success,
                            $"The VAT number {draft.Account.VATNumber} has been added for order {order.CustomOrderNumber} to account {vatlessAccount.Name}.",
                            enrichResponse.FormatDetails(), order.Id);
                    }
                    else if (enrichResponse.IsConnectionProblem)
                    {
                        outcome.Error = enrichResponse.Error;
                        outcome.Details = enrichResponse.FormatDetails();
                        outcome.StopRun = true;
                        outcome.RetryAtUtc = enrichResponse.RetryAtUtc;
                        return outcome;
                    }
                }
            }
            else if (draft.IsBusiness)
            {
                // A business order prefers a VAT match but accepts any account with the email.
                matchingAccount = sameEmailAccounts.FirstOrDefault(account =>
                        ExactHttpClient.NormalizeVatNumber(account.VATNumber) == vatNumber) ??
                    sameEmailAccounts.FirstOrDefault();
            }
            else
            {
                // A consumer order takes the first candidate, which is a sales account when one
                // exists.
                matchingAccount = sameEmailAccounts.FirstOrDefault();
            }

            if (matchingAccount != null)
            {
                outcome.AccountId = matchingAccount.ID;
                outcome.AccountCode = matchingAccount.Code?.Trim();

                // The match is cached, so later orders with the same key skip the search.
                await _staticCacheManager.SetAsync(outcome.CacheKey,
                    $"{outcome.AccountId}|{outcome.AccountCode}");

                return outcome;
            }
        }

        // This is reached when there is no email, when no candidate matched, or when the VAT
        // update failed without a connection problem.
        var createResponse = await _exactHttpClient.CreateAccountAsync(connection, draft.Account);

        // A success without an account id is handled as a failure.
        if (createResponse.IsSuccess && !string.IsNullOrWhiteSpace(createResponse.Data?.ID))
        {
            outcome.AccountId = createResponse.Data.ID;
            outcome.AccountCode = createResponse.Data.Code?.Trim();
            outcome.Created = true;

            // The new account is cached only when an email produced a key.
            if (outcome.CacheKey != null)
            {
                await _staticCacheManager.SetAsync(outcome.CacheKey,
                    $"{outcome.AccountId}|{outcome.AccountCode}");
            }

            await _logService.LogAsync(settings, order.StoreId, ExactLogType.Contact, ExactLogLevel.Success,
                $"Exact contact {draft.Account.Name} has been created for order {order.CustomOrderNumber}",
                createResponse.FormatDetails(), order.Id);

            return outcome;
        }

        outcome.Error = createResponse.Error ?? "The Exact contact could not be created.";

        // A duplicate-VAT error gets an explanation, because the matching above only looked at
        // accounts with this email, so an account holding the VAT number under another email was
        // not found.
        if (createResponse.Error?.Contains("VATNumberDuplicate", StringComparison.InvariantCultureIgnoreCase) ?? false)
        {
            outcome.Error += $" The VAT number {order.VatNumber} is already linked to a different Exact account. " +
                             "The Exact connection is configured to only use accounts with a matching email address.";
        }

        outcome.Details = createResponse.FormatDetails();
        outcome.StopRun = createResponse.IsConnectionProblem;
        outcome.RetryAtUtc = createResponse.RetryAtUtc;

        return outcome;
    }

    #endregion
}
