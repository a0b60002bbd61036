/*
 * Serves the admin pages that list, create, edit and delete tax mappings. Each mapping pairs a
 * store, a country and a customer type, where 0 means any, with a tax type, a VAT code and a GL
 * account, where an empty value means automatic. Form pages are filled by PrepareModelAsync from
 * the store, country and localization services and from VAT codes and GL accounts fetched with the
 * active store scope's settings. Saves reject a mapping with no tax type, VAT code or GL account,
 * then copy the form into the entity through ApplyModel, which normalizes values. ListData returns
 * one grid page as JSON.
 */
using MelveVo.Plugin.Misc.ExactOnline.Api;
using MelveVo.Plugin.Misc.ExactOnline.Domain;
using MelveVo.Plugin.Misc.ExactOnline.Models;
using MelveVo.Plugin.Misc.ExactOnline.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.ExactOnline.Controllers
{
    public class ExactOnlineTaxMappingController : BaseAdminController
    {
        private readonly ICountryService countryService;
        private readonly IExactOnlineService exactOnlineService;
        private readonly IExactTaxMappingService taxMappingService;
        private readonly ILocalizationService localizationService;
        private readonly INotificationService notificationService;
        private readonly ISettingService settingService;
        private readonly IStoreContext storeContext;
        private readonly IStoreService storeService;
        private readonly TestDataPlugin testDataPlugin;
        #region Ctor

        public ExactOnlineTaxMappingController(ICountryService countryService, IExactOnlineService exactOnlineService, IExactTaxMappingService taxMappingService,
            ILocalizationService localizationService, INotificationService notificationService, ISettingService settingService, IStoreContext storeContext, IStoreService storeService,
            TestDataPlugin testDataPlugin)
        {
            this.countryService = countryService;
            this.exactOnlineService = exactOnlineService;
            this.taxMappingService = taxMappingService;
            this.localizationService = localizationService;
            this.notificationService = notificationService;
            this.settingService = settingService;
            this.storeContext = storeContext;
            this.storeService = storeService;
            this.testDataPlugin = testDataPlugin;
        }

        #endregion

        /// <summary>
        /// Appends the extension to the plugin's views root, so "Admin/ExactOnline/TaxMapping/List"
        /// becomes ViewsPath + "Admin/ExactOnline/TaxMapping/List.cshtml".
        /// </summary>
        private static string GetViewPath(string viewName)
        {
            return ExactOnlineDefaults.ViewsPath + viewName + ".cshtml";
        }

        /// <summary>
        /// Shows the licence text from testDataPlugin as an error notification, but only when it is
        /// non-empty. Only the GET pages call this; the JSON grid call and the POST handlers do
        /// not.
        /// </summary>
        private async Task ShowLicenceMessageAsync()
        {
            string text = await testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(text))
            {
                notificationService.ErrorNotification(text);
            }
        }

        /// <summary>
        /// Parses the stored text case-insensitively against ExactTaxType. Blank or unrecognised
        /// text falls back to the automatic resource, which matches how ApplyModel stores an
        /// invalid choice as an empty string.
        /// </summary>
        private async Task<string> GetTaxTypeNameAsync(string value)
        {
            if (!string.IsNullOrWhiteSpace(value) && Enum.TryParse<ExactTaxType>(value!, ignoreCase: true, out ExactTaxType parsed))
            {
                return await localizationService.GetLocalizedEnumAsync(parsed, null);
            }

            return await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.TaxMappings.Automatic");
        }

        private async Task<(IList<SelectListItem> VatCodes, IList<SelectListItem> GLAccounts)> GetSelectListsAsync()
        {
            // Both fetches use the settings of the active store scope, so the options shown follow
            // the scope selected in the admin.
            int storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
            ExactOnlineSettings settings = await settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);
            var (supportedVatCodes, vatCodesError) = await exactOnlineService.GetVatCodesAsync(settings, storeScope);
            // A fetch error becomes a notification instead of an exception, and the lists below
            // are still built from whatever collections the service returned.
            if (!string.IsNullOrEmpty(vatCodesError))
            {
                notificationService.ErrorNotification(vatCodesError);
            }

            var (glAccounts, glAccountsError) = await exactOnlineService.GetGLAccountsAsync(settings, storeScope);
            if (!string.IsNullOrEmpty(glAccountsError))
            {
                notificationService.ErrorNotification(glAccountsError);
            }

            // VAT codes are kept only when IsSalesVatCode accepts them and are ordered by trimmed
            // code. If ToPercent gives 21, code " 21 " with description "High", OSS country "DE"
            // and Charged true is labelled "21 - High (21%) - DE OSS - Charged" with value "21".
            // GL accounts skip blocked accounts and those without an ID, are ordered by trimmed
            // code, and use the ID as their value.
            return ((from code in supportedVatCodes
                                                                                 where ExactOnlineService.IsSalesVatCode(code)
                                                                                 orderby code.Code.Trim()
                                                                                 select code).Select((ExactVatCode code) => new SelectListItem($"{code.Code.Trim()} - {code.Description} ({ExactHttpClient.ToPercent(code.Percentage):0.##}%)" + (string.IsNullOrWhiteSpace(code.OssCountry) ? string.Empty : (" - " + code.OssCountry.Trim() + " OSS")) + (code.Charged.GetValueOrDefault() ? " - Charged" : string.Empty), code.Code.Trim())).ToList(),
                (from account in glAccounts
                 where !account.IsBlocked.GetValueOrDefault()
                 where !string.IsNullOrWhiteSpace(account.ID)
                 orderby account.Code?.Trim()
                 select account).Select((ExactGLAccount account) => new SelectListItem(account.Code?.Trim() + " - " + account.Description, account.ID)).ToList());
        }

        /// <summary>
        /// Fills every option list on the form and leaves the model's selected values unchanged.
        /// The Create and Edit pages call it again after a failed save, because the lists are not
        /// posted back.
        /// </summary>
        private async Task PrepareModelAsync(ExactTaxMappingModel model)
        {
            string anyText = await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.Common.Any");
            string automaticText = await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.Common.Automatic");
            // The "0" option is the any-store choice, which PrepareMappingModelAsync shows as
            // anyText.
            model.AvailableStores.Add(new SelectListItem(anyText, "0"));
            foreach (Store store in await storeService.GetAllStoresAsync())
            {
                model.AvailableStores.Add(new SelectListItem(store.Name, store.Id.ToString()));
            }

            model.AvailableCountries.Add(new SelectListItem(anyText, "0"));
            foreach (Country country in await countryService.GetAllCountriesAsync(showHidden: true))
            {
                model.AvailableCountries.Add(new SelectListItem(country.Name, country.Id.ToString()));
            }

            // Only text and value are copied from the CustomerType list, and markCurrentAsSelected
            // is false, so the selection is left to the model's CustomerTypeId.
            model.AvailableCustomerTypes = (from item in await CustomerType.Any.ToSelectListAsync(markCurrentAsSelected: false)
                                            select new SelectListItem(item.Text, item.Value)).ToList();
            // The empty value means automatic. ApplyModel stores unparseable tax types as empty,
            // so they land on this option.
            model.AvailableTaxTypes.Add(new SelectListItem(automaticText, string.Empty));
            ExactTaxType[] values = Enum.GetValues<ExactTaxType>();
            foreach (ExactTaxType exactTaxType in values)
            {
                model.AvailableTaxTypes.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(exactTaxType, null), exactTaxType.ToString()));
            }

            var (availableVatCodes, availableGLAccounts) = await GetSelectListsAsync();
            model.AvailableVatCodes = availableVatCodes;
            // A stored VAT code missing from the fetched list is added under its raw code. A code
            // may be missing because it is not a sales code or because the fetch failed, and
            // without this step the current choice could not be shown and would be lost on the
            // next save.
            if (!string.IsNullOrWhiteSpace(model.VatCode) && !model.AvailableVatCodes.Any((SelectListItem item) => item.Value == model.VatCode))
            {
                model.AvailableVatCodes.Add(new SelectListItem(model.VatCode, model.VatCode));
            }

            // Automatic is inserted at index 0 only after the missing-value check, so it always
            // appears first.
            model.AvailableVatCodes.Insert(0, new SelectListItem(automaticText, string.Empty));
            model.AvailableGLAccounts = availableGLAccounts;
            // The same rule applies to GL accounts; a blocked or unlisted stored account ID stays
            // selectable under its raw ID.
            if (!string.IsNullOrWhiteSpace(model.GLAccountId) && !model.AvailableGLAccounts.Any((SelectListItem item) => item.Value == model.GLAccountId))
            {
                model.AvailableGLAccounts.Add(new SelectListItem(model.GLAccountId, model.GLAccountId));
            }

            model.AvailableGLAccounts.Insert(0, new SelectListItem(automaticText, string.Empty));
        }

        /// <summary>
        /// Builds one grid row, resolving names against the lists ListData fetches once per
        /// request. A store or country id of 0, or one whose record no longer exists, shows
        /// anyText. An unknown VAT code or GL account shows its raw value, and an empty one shows
        /// automaticText.
        /// </summary>
        private async Task<ExactTaxMappingModel> PrepareMappingModelAsync(ExactTaxMapping entity, string anyText, string automaticText, IList<SelectListItem> vatCodes, IList<SelectListItem> glAccounts)
        {
            var model = new ExactTaxMappingModel();
            model.Id = entity.Id;
            model.StoreId = entity.StoreId;
            string storeName;
            if (entity.StoreId == 0)
            {
                storeName = anyText;
            }
            else
            {
                Store store = await storeService.GetStoreByIdAsync(entity.StoreId);
                storeName = store?.Name ?? anyText;
            }

            model.StoreName = storeName;
            model.CountryId = entity.CountryId;
            string countryName;
            if (entity.CountryId == 0)
            {
                countryName = anyText;
            }
            else
            {
                Country country = await countryService.GetCountryByIdAsync(entity.CountryId);
                countryName = country?.Name ?? anyText;
            }

            model.CountryName = countryName;
            model.CustomerTypeId = entity.CustomerTypeId;
            model.CustomerTypeName = await localizationService.GetLocalizedEnumAsync(entity.CustomerType);
            model.TaxType = entity.TaxType;
            model.TaxTypeName = await GetTaxTypeNameAsync(entity.TaxType);
            model.VatCode = entity.VatCode;
            model.VatCodeName = (string.IsNullOrWhiteSpace(entity.VatCode) ? automaticText : (vatCodes.FirstOrDefault((SelectListItem item) => item.Value == entity.VatCode)?.Text ?? entity.VatCode));
            model.GLAccountId = entity.GLAccountId;
            model.GLAccountName = (string.IsNullOrWhiteSpace(entity.GLAccountId) ? automaticText : (glAccounts.FirstOrDefault((SelectListItem item) => item.Value == entity.GLAccountId)?.Text ?? entity.GLAccountId));
            model.DisplayOrder = entity.DisplayOrder;
            return model;
        }

        /// <summary>
        /// Normalizes posted values before they are saved. A customer type id outside CustomerType
        /// becomes 0. A tax type is stored in the enum's own spelling when it parses ignoring case,
        /// and as empty otherwise. VAT code and GL account are trimmed, null becomes empty, and
        /// they are cut to 50 and 100 characters.
        /// </summary>
        private static void ApplyModel(ExactTaxMapping entity, ExactTaxMappingModel model)
        {
            entity.StoreId = model.StoreId;
            entity.CountryId = model.CountryId;
            entity.CustomerTypeId = (Enum.IsDefined(typeof(CustomerType), model.CustomerTypeId) ? model.CustomerTypeId : 0);
            entity.TaxType = (Enum.TryParse<ExactTaxType>(model.TaxType ?? string.Empty, ignoreCase: true, out var result) ? result.ToString() : string.Empty);
            entity.VatCode = CommonHelper.EnsureMaximumLength(model.VatCode?.Trim() ?? string.Empty, 50);
            entity.GLAccountId = CommonHelper.EnsureMaximumLength(model.GLAccountId?.Trim() ?? string.Empty, 100);
            entity.DisplayOrder = model.DisplayOrder;
        }

        /// <summary>
        /// Store, country and customer type may all be "any", but a mapping must set at least one
        /// of tax type, VAT code or GL account. A mapping with all three on automatic would carry
        /// no effect.
        /// </summary>
        private static bool HasNoSelection(ExactTaxMappingModel model)
        {
            return string.IsNullOrWhiteSpace(model.TaxType) && string.IsNullOrWhiteSpace(model.VatCode) && string.IsNullOrWhiteSpace(model.GLAccountId);
        }

        [CheckPermission("Configuration.ManageSettings")]
        public async Task<IActionResult> List()
        {
            ExactTaxMappingSearchModel model = new ExactTaxMappingSearchModel();
            model.SetGridPageSize();
            await ShowLicenceMessageAsync();
            return View(GetViewPath("Admin/ExactOnline/TaxMapping/List"), model);
        }

        [HttpPost]
        [CheckPermission("Configuration.ManageSettings")]
        public async Task<IActionResult> ListData(ExactTaxMappingSearchModel searchModel)
        {
            string anyText = await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.Common.Any");
            string automaticText = await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.Common.Automatic");
            var (vatCodes, glAccounts) = await GetSelectListsAsync();
            // The grid's page number is reduced by one before it is passed to GetAllAsync.
            IPagedList<ExactTaxMapping> mappings = await taxMappingService.GetAllAsync(searchModel.Page - 1, searchModel.PageSize);
            // The row projection is handed to PrepareToGridAsync, and each row resolves names
            // through PrepareMappingModelAsync with the anyText, automaticText and lists read just
            // above.
            ExactTaxMappingListModel model = await new ExactTaxMappingListModel().PrepareToGridAsync(searchModel, mappings, () => mappings.SelectAwait(async (ExactTaxMapping mapping) => await PrepareMappingModelAsync(mapping, anyText, automaticText, vatCodes, glAccounts)));
            return Json(model);
        }

        [CheckPermission("Configuration.ManageSettings")]
        public async Task<IActionResult> Create()
        {
            ExactTaxMappingModel model = new ExactTaxMappingModel();
            await PrepareModelAsync(model);
            await ShowLicenceMessageAsync();
            return View(GetViewPath("Admin/ExactOnline/TaxMapping/Create"), model);
        }

        [HttpPost]
        [ParameterBasedOnFormName("save-continue", "continueEditing")]
        [CheckPermission("Configuration.ManageSettings")]
        public async Task<IActionResult> Create(ExactTaxMappingModel model, bool continueEditing)
        {
            // The selection error is added to ModelState before IsValid is checked, so it blocks
            // the save in the same way a binding error does.
            if (HasNoSelection(model))
            {
                ModelState.AddModelError(string.Empty, await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.TaxMappings.SelectionRequired"));
            }

            if (ModelState.IsValid)
            {
                ExactTaxMapping entity = new ExactTaxMapping();
                ApplyModel(entity, model);
                // The redirect below reads entity.Id after InsertAsync. continueEditing is true
                // when the form was sent with the button named "save-continue".
                await taxMappingService.InsertAsync(entity);
                notificationService.SuccessNotification(await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.TaxMappings.Added"));
                if (continueEditing)
                {
                    return RedirectToAction("Edit", new
                    {
                        id = entity.Id
                    });
                }

                return RedirectToAction("List");
            }

            // A failed save re-renders the form with the posted selections intact, after
            // rebuilding the option lists.
            await PrepareModelAsync(model);
            return View(GetViewPath("Admin/ExactOnline/TaxMapping/Create"), model);
        }

        [CheckPermission("Configuration.ManageSettings")]
        public async Task<IActionResult> Edit(int id)
        {
            // An unknown id redirects to the list without any notification.
            ExactTaxMapping entity = await taxMappingService.GetByIdAsync(id);
            if (entity == null)
            {
                return RedirectToAction("List");
            }

            ExactTaxMappingModel model = new ExactTaxMappingModel
            {
                Id = entity.Id,
                StoreId = entity.StoreId,
                CountryId = entity.CountryId,
                CustomerTypeId = entity.CustomerTypeId,
                TaxType = entity.TaxType,
                VatCode = entity.VatCode,
                GLAccountId = entity.GLAccountId,
                DisplayOrder = entity.DisplayOrder
            };
            await PrepareModelAsync(model);
            await ShowLicenceMessageAsync();
            return View(GetViewPath("Admin/ExactOnline/TaxMapping/Edit"), model);
        }

        [HttpPost]
        [ParameterBasedOnFormName("save-continue", "continueEditing")]
        [CheckPermission("Configuration.ManageSettings")]
        public async Task<IActionResult> Edit(ExactTaxMappingModel model, bool continueEditing)
        {
            // The entity is loaded again by the posted Id. If it was deleted in the meantime, the
            // user is sent back to the list and nothing is saved.
            ExactTaxMapping entity = await taxMappingService.GetByIdAsync(model.Id);
            if (entity == null)
            {
                return RedirectToAction("List");
            }

            if (HasNoSelection(model))
            {
                ModelState.AddModelError(string.Empty, await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.TaxMappings.SelectionRequired"));
            }

            if (ModelState.IsValid)
            {
                // Only the fields set in ApplyModel change; the entity's Id stays as loaded.
                ApplyModel(entity, model);
                await taxMappingService.UpdateAsync(entity);
                notificationService.SuccessNotification(await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.TaxMappings.Updated"));
                if (continueEditing)
                {
                    return RedirectToAction("Edit", new
                    {
                        id = entity.Id
                    });
                }

                return RedirectToAction("List");
            }

            // The form is rebuilt with the posted values, so a stored VAT code or account the user
            // had picked stays in its list.
            await PrepareModelAsync(model);
            return View(GetViewPath("Admin/ExactOnline/TaxMapping/Edit"), model);
        }

        [HttpPost]
        [CheckPermission("Configuration.ManageSettings")]
        public async Task<IActionResult> Delete(int id)
        {
            // Deleting an id that no longer exists redirects to the list without a success
            // message.
            ExactTaxMapping entity = await taxMappingService.GetByIdAsync(id);
            if (entity == null)
            {
                return RedirectToAction("List");
            }

            await taxMappingService.DeleteAsync(entity);
            notificationService.SuccessNotification(await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.TaxMappings.Deleted"));
            return RedirectToAction("List");
        }
    }
}
