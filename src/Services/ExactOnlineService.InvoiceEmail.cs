/*
 * Sends the order confirmation notification with the invoice PDF attached, through nopCommerce's
 * message pipeline. It resolves the store, the message template, a recipient, a language and a
 * sending email account in turn. It builds the standard store, order and customer tokens plus two
 * invoice tokens, and hands everything to the workflow message service. It returns an error text,
 * or null on success. The flag is set for a missing or inactive template or a missing email
 * account, and is left false when only the recipient is missing.
 */
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Web.Framework.Menu;
using System.Security.Cryptography;

namespace MelveVo.Plugin.Misc.ExactOnline.Services;

/// <summary>
/// ExactOnline service implementation.
/// </summary>
public partial class ExactOnlineService : IExactOnlineService
{
    #region Invoice e-mail

    /// <inheritdoc/>
    public async Task<(string ErrorMessage, bool NotificationMissingReportedError)>
        SendOrderConfirmationNotificationAsync(Order order, ExactOrderSync record, string pdfPath, string fileName)
    {
        var store = await _storeService.GetStoreByIdAsync(order.StoreId);
        // Only the first template with the plugin's template name for the order's store is used.
        var template = (await _messageTemplateService.GetMessageTemplatesByNameAsync(ExactOnlineDefaults.InvoiceEmailTemplateName, order.StoreId)).FirstOrDefault();
        if (template is null)
            return ("Notification template 'Order Confirmation past onboarding' not found.", true);
        if (!template.IsActive)
            return ("Notification template 'Order Confirmation past onboarding' is not active.", true);

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var recipient = billingAddress?.Email;
        // The billing address email is used first, and the customer account email is the fallback.
        if (string.IsNullOrWhiteSpace(recipient))
        {
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            recipient = customer?.Email;
        }
        if (string.IsNullOrWhiteSpace(recipient))
            return ("No recipient email (billing address / customer) for the Order Confirmation notification.", false);

        // An unknown or unpublished customer language falls back to the first language available
        // for the store. If there is none, languageId becomes 0.
        var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
        if (language == null || !language.Published)
            language = (await _languageService.GetAllLanguagesAsync(storeId: order.StoreId)).FirstOrDefault();
        var languageId = language?.Id ?? 0;

        // The sending account comes from the localized template, then the default email account
        // setting, then any configured account.
        var emailAccountId = await _localizationService.GetLocalizedAsync(template, x => x.EmailAccountId, languageId);
        var emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(emailAccountId)
                          ?? await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId)
                          ?? (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault();
        if (emailAccount == null)
            return ("No email account is configured to send the Order Confirmation notification.", true);

        var tokens = new List<Token>();
        await _messageTokenProvider.AddStoreTokensAsync(tokens, store, emailAccount, languageId);
        await _messageTokenProvider.AddOrderTokensAsync(tokens, order, languageId);
        await _messageTokenProvider.AddCustomerTokensAsync(tokens, order.CustomerId);
        tokens.Add(new Token("Invoice.Number", record.InvoiceNumber ?? string.Empty));
        // The total is formatted with two decimals in the current culture, so 121.5 becomes
        // "121.50" or "121,50" depending on the culture.
        tokens.Add(new Token("Invoice.Total", record.InvoiceTotal.ToString("F2")));

        // Missing name parts collapse after trimming, and a missing billing address gives an empty
        // name.
        var recipientName = $"{billingAddress?.FirstName} {billingAddress?.LastName}".Trim();

        await _workflowMessageService.SendNotificationAsync(template, emailAccount, languageId, tokens, recipient, recipientName,
            attachmentFilePath: pdfPath, attachmentFileName: fileName);

        // Null means the message was handed to the workflow service without an error.
        return (null, false);
    }

    #endregion
}
