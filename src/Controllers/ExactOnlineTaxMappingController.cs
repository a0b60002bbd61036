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

        private static string GetViewPath(string viewName)
        {
            return ExactOnlineDefaults.ViewsPath + viewName + ".cshtml";
        }

        private async Task ShowLicenceMessageAsync()
        {
            string text = await testDataPlugin.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(text))
            {
                notificationService.ErrorNotification(text);
            }
        }

        private async Task<string> GetTaxTypeNameAsync(string value)
        {
            if (!string.IsNullOrWhiteSpace(value) && Enum.TryParse<ExactTaxType>(value!, ignoreCase: true, out ExactTaxType parsed))
            {
                return await localizationService.GetLocalizedEnumAsync(parsed, null);
            }

            return await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.TaxMappings.Automatic");
        }

        private async Task<ValueTuple<IList<SelectListItem>, IList<SelectListItem>>> GetSelectListsAsync()
        {
            int storeScope = await storeContext.GetActiveStoreScopeConfigurationAsync();
            ExactOnlineSettings settings = await settingService.LoadSettingAsync<ExactOnlineSettings>(storeScope);
            ValueTuple<IList<ExactVatCode>, string> vatResult = await exactOnlineService.GetVatCodesAsync(settings, storeScope);
            IList<ExactVatCode> supportedVatCodes = vatResult.Item1;
            string text = vatResult.Item2;
            if (!string.IsNullOrEmpty(text))
            {
                notificationService.ErrorNotification(text);
            }

            ValueTuple<IList<ExactGLAccount>, string> vatResult2 = await exactOnlineService.GetGLAccountsAsync(settings, storeScope);
            IList<ExactGLAccount> glAccounts = vatResult2.Item1;
            string text2 = vatResult2.Item2;
            if (!string.IsNullOrEmpty(text2))
            {
                notificationService.ErrorNotification(text2);
            }

            return new ValueTuple<IList<SelectListItem>, IList<SelectListItem>>((from code in supportedVatCodes
                                                                                 where ExactOnlineService.IsSalesVatCode(code)
                                                                                 orderby code.Code.Trim()
                                                                                 select code).Select((ExactVatCode code) => new SelectListItem($"{code.Code.Trim()} - {code.Description} ({ExactHttpClient.ToPercent(code.Percentage):0.##}%)" + (string.IsNullOrWhiteSpace(code.OssCountry) ? string.Empty : (" - " + code.OssCountry.Trim() + " OSS")) + (code.Charged.GetValueOrDefault() ? " - Charged" : string.Empty), code.Code.Trim())).ToList(),
                (from account in glAccounts
                 where !account.IsBlocked.GetValueOrDefault()
                 where !string.IsNullOrWhiteSpace(account.ID)
                 orderby account.Code?.Trim()
                 select account).Select((ExactGLAccount account) => new SelectListItem(account.Code?.Trim() + " - " + account.Description, account.ID)).ToList());
        }

        private async Task PrepareModelAsync(ExactTaxMappingModel model)
        {
            string anyText = await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.Common.Any");
            string text = await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.Common.Automatic");
            model.AvailableStores.Add(new SelectListItem(anyText, "0"));
            foreach (Store item in await storeService.GetAllStoresAsync())
            {
                IList<SelectListItem> availableStores = model.AvailableStores;
                string text2 = item.Name;
                int num = item.Id;
                availableStores.Add(new SelectListItem(text2, num.ToString()));
            }

            model.AvailableCountries.Add(new SelectListItem(anyText, "0"));
            foreach (Country item2 in await countryService.GetAllCountriesAsync(showHidden: true))
            {
                IList<SelectListItem> availableCountries = model.AvailableCountries;
                string text3 = item2.Name;
                int num = item2.Id;
                availableCountries.Add(new SelectListItem(text3, num.ToString()));
            }

            model.AvailableCustomerTypes = (from item in await CustomerType.Any.ToSelectListAsync(markCurrentAsSelected: false)
                                            select new SelectListItem(item.Text, item.Value)).ToList();
            model.AvailableTaxTypes.Add(new SelectListItem(text, string.Empty));
            ExactTaxType[] values = Enum.GetValues<ExactTaxType>();
            foreach (ExactTaxType exactTaxType in values)
            {
                model.AvailableTaxTypes.Add(new SelectListItem(await localizationService.GetLocalizedEnumAsync(exactTaxType, null), exactTaxType.ToString()));
            }

            ValueTuple<IList<SelectListItem>, IList<SelectListItem>> valueTuple = await GetSelectListsAsync();
            IList<SelectListItem> availableVatCodes = valueTuple.Item1;
            IList<SelectListItem> availableGLAccounts = valueTuple.Item2;
            model.AvailableVatCodes = availableVatCodes;
            if (!string.IsNullOrWhiteSpace(model.VatCode) && !model.AvailableVatCodes.Any((SelectListItem item) => item.Value == model.VatCode))
            {
                model.AvailableVatCodes.Add(new SelectListItem(model.VatCode, model.VatCode));
            }

            model.AvailableVatCodes.Insert(0, new SelectListItem(text, string.Empty));
            model.AvailableGLAccounts = availableGLAccounts;
            if (!string.IsNullOrWhiteSpace(model.GLAccountId) && !model.AvailableGLAccounts.Any((SelectListItem item) => item.Value == model.GLAccountId))
            {
                model.AvailableGLAccounts.Add(new SelectListItem(model.GLAccountId, model.GLAccountId));
            }

            model.AvailableGLAccounts.Insert(0, new SelectListItem(text, string.Empty));
        }

        private async Task<ExactTaxMappingModel> PrepareMappingModelAsync(ExactTaxMapping entity, string anyText, string automaticText, IList<SelectListItem> vatCodes, IList<SelectListItem> glAccounts)
        {
            var arg = entity;
            var model = new ExactTaxMappingModel();
            model.Id = arg.Id;
            model.StoreId = arg.StoreId;
            string storeName;
            if (arg.StoreId == 0)
            {
                storeName = anyText;
            }
            else
            {
                Store storeByIdAsync = await storeService.GetStoreByIdAsync(arg.StoreId);
                storeName = storeByIdAsync?.Name ?? anyText;
            }

            model.StoreName = storeName;
            model.CountryId = arg.CountryId;
            string countryName;
            if (arg.CountryId == 0)
            {
                countryName = anyText;
            }
            else
            {
                Country countryByIdAsync = await countryService.GetCountryByIdAsync(arg.CountryId);
                countryName = countryByIdAsync?.Name ?? anyText;
            }

            model.CountryName = countryName;
            model.CustomerTypeId = arg.CustomerTypeId;
            model.CustomerTypeName = await localizationService.GetLocalizedEnumAsync(arg.CustomerType);
            model.TaxType = arg.TaxType;
            model.TaxTypeName = await GetTaxTypeNameAsync(arg.TaxType);
            model.VatCode = arg.VatCode;
            model.VatCodeName = (string.IsNullOrWhiteSpace(arg.VatCode) ? automaticText : (vatCodes.FirstOrDefault((SelectListItem item) => item.Value == arg.VatCode)?.Text ?? arg.VatCode));
            model.GLAccountId = arg.GLAccountId;
            model.GLAccountName = (string.IsNullOrWhiteSpace(arg.GLAccountId) ? automaticText : (glAccounts.FirstOrDefault((SelectListItem item) => item.Value == arg.GLAccountId)?.Text ?? arg.GLAccountId));
            model.DisplayOrder = arg.DisplayOrder;
            return model;
        }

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
            ValueTuple<IList<SelectListItem>, IList<SelectListItem>> valueTuple = await GetSelectListsAsync();
            IList<SelectListItem> vatCodes = valueTuple.Item1;
            IList<SelectListItem> glAccounts = valueTuple.Item2;
            IPagedList<ExactTaxMapping> mappings = await taxMappingService.GetAllAsync(searchModel.Page - 1, searchModel.PageSize);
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
            if (HasNoSelection(model))
            {
                ModelState.AddModelError(string.Empty, await localizationService.GetResourceAsync("MelveVo.Plugin.Misc.ExactOnline.Admin.TaxMappings.SelectionRequired"));
            }

            if (ModelState.IsValid)
            {
                ExactTaxMapping entity = new ExactTaxMapping();
                ApplyModel(entity, model);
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

            await PrepareModelAsync(model);
            return View(GetViewPath("Admin/ExactOnline/TaxMapping/Create"), model);
        }

        [CheckPermission("Configuration.ManageSettings")]
        public async Task<IActionResult> Edit(int id)
        {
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

            await PrepareModelAsync(model);
            return View(GetViewPath("Admin/ExactOnline/TaxMapping/Edit"), model);
        }

        [HttpPost]
        [CheckPermission("Configuration.ManageSettings")]
        public async Task<IActionResult> Delete(int id)
        {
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
