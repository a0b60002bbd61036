using System.Globalization;
using System.Linq.Expressions;
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// The helpers the partial files of the service call
/// </summary>
public partial class ExactOnlineService
{
    /// <summary>The prefix of the order event names</summary>
    protected const string EventNamePrefix = "ExactOnline.Event.";

    /// <summary>A resource text of the plugin</summary>
    protected string T(string resourceKey) => _localizationService.GetResourceAsync(resourceKey).GetAwaiter().GetResult();

    /// <summary>The English or the Dutch text, by the admin's language</summary>
    protected static string GetString(string english, string dutch) =>
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "nl" ? dutch : english;

    /// <summary>
    /// Whether a credit document found in Exact is the one an earlier attempt created for this refund:
    /// the same reference and description, and no other order number
    /// </summary>
    protected static bool MatchesRefund(string description, string yourRef, string expectedDescription, string expectedYourRef,
        string created, int? orderNumber, int orderId)
    {
        return string.Equals(yourRef?.Trim(), expectedYourRef?.Trim(), StringComparison.InvariantCultureIgnoreCase)
            && string.Equals(description?.Trim(), expectedDescription?.Trim(), StringComparison.InvariantCultureIgnoreCase)
            && (orderNumber is null or 0 || orderNumber == orderId);
    }

    /// <summary>Copies the number and the status of a credit note read from Exact onto the refund</summary>
    protected static void SetCreditNoteNumberAndStatus(ExactSalesInvoice creditNote, ExactRefundSync refund)
    {
        if (creditNote.InvoiceNumber > 0)
            refund.CreditNoteNumber = creditNote.InvoiceNumber.Value.ToString(CultureInfo.InvariantCulture);
        refund.CreditNoteStatus = GetStatusText(creditNote.Status) ?? refund.CreditNoteStatus;
    }

    /// <summary>The user and package of the connected Exact account, and the administration</summary>
    protected static void SetConnectionState(ExactOnlineSettings settings, ExactMe me, long? currentDivision)
    {
        if (me != null)
        {
            settings.ConnectedUserName = me.FullName?.Trim() ?? me.UserName?.Trim() ?? string.Empty;
            settings.ConnectedUserEmail = me.Email?.Trim() ?? me.UserName?.Trim() ?? string.Empty;
            settings.PackageCode = me.PackageCode?.Trim() ?? string.Empty;
        }

        if (currentDivision > 0 && settings.Division <= 0)
            settings.Division = (int)currentDivision.Value;
    }

    /// <summary>Ensures the standard items exist in Exact; the error, or null</summary>
    protected virtual async Task<string> EnsureStandardItemAsync(ExactOnlineSettings settings, int storeScope, string code)
    {
        var (success, message) = await CreateStandardItemsAsync(storeScope);
        return success ? null : message;
    }

    #region VAT codes

    /// <summary>The percentage of a VAT code, as a fraction or a percentage in Exact, in percent</summary>
    protected static decimal GetPercent(ExactVatCode code) => ExactHttpClient.ToPercent(code.Percentage);

    protected static bool IsIntraCommunityGoods(ExactVatCode code) =>
        string.Equals(code.EUSalesListing?.Trim(), "L", StringComparison.InvariantCultureIgnoreCase);

    protected static bool IsIntraCommunityServices(ExactVatCode code) =>
        string.Equals(code.EUSalesListing?.Trim(), "S", StringComparison.InvariantCultureIgnoreCase);

    protected static bool IsExport(ExactVatCode code) =>
        string.IsNullOrWhiteSpace(code.EUSalesListing) && GetPercent(code) == decimal.Zero && DescriptionHas(code, "export", "buiten de EU", "outside the EU");

    protected static bool IsExempt(ExactVatCode code) =>
        string.IsNullOrWhiteSpace(code.EUSalesListing) && GetPercent(code) == decimal.Zero && DescriptionHas(code, "vrijgesteld", "exempt");

    #endregion
}
