/*
 * Admin pages that show and save this payment plugin's settings for the active store scope, and
 * that download or clear a plugin log file. The GET Configure action loads the stored settings
 * into a ConfigurationModel. When an access token is set, it asks the payment manager for the
 * active locations. At a specific store scope it marks which values that store overrides. It then
 * raises alerts for registration status and for plugin DLL copies elsewhere whose version is older
 * or unreadable. The POST Configure action copies the form back into the settings, saves three
 * values globally and the rest per store, clears the settings cache, refreshes registration and
 * re-renders through the GET action.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Models;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Services;
using MelveVo.Plugin.Payments.SquarePaymentFlow.Domain;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using System;
using System.Diagnostics;
using MelveVo.Plugin.Payments.SquarePaymentFlow;
using Nop.Services;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Controllers
{
    /// <summary>
    /// Routing is limited to the admin area, and every action still checks the ManagePaymentMethods
    /// permission itself before doing anything.
    /// </summary>
    [AuthorizeAdmin]
    [Area(AreaNames.Admin)]
    public class SquarePaymentFlowSettingsController : BasePluginController
    {
        #region Fields

        private readonly ISettingService _settingService;
        private readonly IPermissionService _permissionService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly IWebHelper _webHelper;
        /// <summary>
        /// Used only inside the GET Configure action, to build a client and fetch active locations,
        /// and only when an access token is configured.
        /// </summary>
        private readonly SquarePaymentManager _squarePaymentManager;
        /// <summary>
        /// Built with new rather than injected, so each controller instance has its own copy; its
        /// IsExpired, IsRegisted and StoreUrl values drive the alerts and the model, and the POST
        /// action calls RefreshRegisterAsync on it after saving.
        /// </summary>
        private readonly TestDataPlugin _testDataPlugin;

        /// <summary>
        /// Fixed at false and readonly, so FNSlog writes nothing and the mismatch trace is never
        /// logged; the same value is also passed into the logger's constructor.
        /// </summary>
        private readonly bool _showDebugLog = false;
        /// <summary>
        /// Shared by the debug trace and by the two log-file actions at the end of the class.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;
        #endregion

        #region Ctor

        /// <summary>
        /// Only the services listed here come from dependency injection; the registration helper
        /// and the logger are created here from the debug flag.
        /// </summary>
        public SquarePaymentFlowSettingsController(ISettingService settingService,
            IPermissionService permissionService, ILocalizationService localizationService,
            INotificationService notificationService, IStoreContext storeContext,IStoreService storeService,
            IWebHelper webHelper,SquarePaymentManager squarePaymentManager)
        {
            _settingService = settingService;
            _permissionService = permissionService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeContext = storeContext;
            _storeService = storeService;
            _webHelper = webHelper;
            _squarePaymentManager = squarePaymentManager;
            _testDataPlugin = new TestDataPlugin();
            _zendatraLogger = new ZENDATRALogger(_showDebugLog);
        }
        #endregion

        #region Utilities

        private async Task FNSlog(string message)
        {
            // Both the flag and a non-null logger are required; otherwise the method completes
            // without doing anything.
            if (_showDebugLog && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }
        /// <summary>
        /// encode is passed straight through, so callers can opt out of encoding for a single
        /// message.
        /// </summary>
        private void ManualErrorNotification(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }
        private void ManualSuccessNotification(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }

        private string GetViewPath(string pageName)
        {
            // Plain concatenation with no separator added, so PluginFolder itself has to end with
            // one for the view path to resolve.
            return SquarePaymentDefaults.PluginFolder + pageName;
        }

        private async Task CheckRegisterStatus()
        {
            // Raises at most one alert: an expired plugin takes precedence, and the unregistered
            // alert appears only when it has not expired.
            if (_testDataPlugin.IsExpired)
            {
                string errorMessage = await _localizationService.GetResourceAsync(ZENDATRADefault.PluginUnavailableKey);
                ManualErrorNotification(errorMessage);
            }
            else if (!_testDataPlugin.IsRegisted)
            {
                string errorMessage = await _localizationService.GetResourceAsync(ZENDATRADefault.PluginUnRegistedKey);
                ManualErrorNotification(errorMessage);
            }
        }

        /// <summary>
        /// Get mismatch bin files
        /// </summary>
        /// <returns>mismatch files</returns>
        private async Task<IList<string>> GetMismatchFilesAsync()
        {
            // Returns the full paths of the flagged DLLs and builds a text trace alongside them;
            // the list is empty when nothing is flagged.
            var files = new List<string>();
            var sb = new StringBuilder();

            // The file provider is resolved from the engine container here instead of being
            // injected.
            var folder = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();

            var appFolder = folder.MapPath(SquarePaymentDefaults.PluginFolder);
            // The DLL in this plugin's own folder is treated as the loaded version that every
            // other copy is compared against.
            var appDllPath = folder.Combine(appFolder, SquarePaymentDefaults.DLLFileName);

            // Get the loaded plugin bin version for comparison
            var loadedPluginVer = new Version();
            // If the DLL is missing or its FileVersion cannot be parsed, the baseline stays new
            // Version(), which is 0.0; every parseable version compares higher, so in that case
            // only unreadable copies get flagged.
            if (folder.FileExists(appDllPath))
            {
                try
                {
                    loadedPluginVer = new Version(FileVersionInfo.GetVersionInfo(appDllPath).FileVersion);
                }
                catch { }
            }

            // The shadow-copy folder is excluded from the scan, as is this plugin's own folder.
            var shadowPath = folder.MapPath(Nop.Services.Plugins.NopPluginDefaults.ShadowCopyPath);

            // Go through the plugin bin files 
            sb.AppendLine($"{ZENDATRADefault.LoadedFileKey}{appDllPath} v{loadedPluginVer}");

            // Only the immediate subfolders of the plugins root are searched for a file with the
            // same DLL name.
            foreach (var parentDir in folder.GetDirectories(folder.MapPath(Nop.Services.Plugins.NopPluginDefaults.Path)))
            {
                // The exclusions compare whole path strings without regard to case, so they only
                // match when the paths come out of MapPath in the same form.
                if (!parentDir.Equals(shadowPath, StringComparison.InvariantCultureIgnoreCase) && !parentDir.Equals(appFolder, StringComparison.InvariantCultureIgnoreCase))
                {
                    var dllPath = folder.Combine(parentDir, SquarePaymentDefaults.DLLFileName);
                    if (folder.FileExists(dllPath))
                    {
                        // The version is read as text first so that it appears in the trace even
                        // when it fails to parse below.
                        var ver = FileVersionInfo.GetVersionInfo(dllPath).FileVersion;
                        sb.AppendLine($"{ZENDATRADefault.BinFileKey}{dllPath} v{ver}");
                        try
                        {
                            if (new Version(ver).CompareTo(loadedPluginVer) < 0)
                            {
                                sb.AppendLine($"{ZENDATRADefault.MismatchFileKey}{dllPath}({ver})");
                                files.Add(dllPath);
                            }
                        }
                        catch
                        {
                            // A null or non-numeric version makes the Version constructor throw,
                            // and such copies are counted as mismatches too.
                            sb.AppendLine($"{ZENDATRADefault.MismatchFileKey}{dllPath}({ver})");
                            files.Add(dllPath);
                        }
                    }
                }
            }


            // The trace is always assembled, but it only reaches the log when debug output is on.
            if (_showDebugLog)
                await FNSlog(sb.ToString());

            return files;
        }
        #endregion

        public async Task<IActionResult> Configure()
        {
            //check permission
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // Awaited on every display of the page, including each one after a POST, because the
            // POST returns through this action.
            await InstallLocaleResources.UpdateAsync();
            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // With storeScope 0 the shared values load; with a store id, that store's overrides
            // are layered on top of them.
            var squarePaymentSettings = await _settingService.LoadSettingAsync<SquarePaymentFlowSettings>(storeScope);
            _webHelper.GetStoreLocation();
            //load store settings for chosen store scope
            string storeURL=null;
            // A scope of 0 means all stores, so the store record and its trimmed URL are looked up
            // only for a positive id.
            if (storeScope > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeScope);
                storeURL = store.Url.Trim();
            }
            // Most values come straight from the settings, but IsRegisted and StoreUrl come from
            // the registration helper. WebhookUrl is built from the named route using the current
            // request's protocol.
            var model = new ConfigurationModel
            {
                ActiveStoreScopeConfiguration = storeScope,

                PersonalAccessToken = squarePaymentSettings.PersonalAccessToken,
                ApplicationID = squarePaymentSettings.ApplicationID,
                LocationId = squarePaymentSettings.LocationId,
                UseSandbox = squarePaymentSettings.UseSandbox,
                SupportMultiCurrency = squarePaymentSettings.SupportMultiCurrency,

                TransactModeId = (int)squarePaymentSettings.TransactMode,
                TransactModeValues = await squarePaymentSettings.TransactMode.ToSelectListAsync(),

                IgnoreOrderItems = squarePaymentSettings.IgnoreOrderItems,
                SkipPaymentInfo = squarePaymentSettings.SkipPaymentInfo,
                ValidateAddress = squarePaymentSettings.ValidateAddress,

                CreateOrderModeId = (int)squarePaymentSettings.CreateOrderMode,
                CreateOrderModeValues = await squarePaymentSettings.CreateOrderMode.ToSelectListAsync(),

                AdditionalFee = squarePaymentSettings.AdditionalFee,
                AdditionalFeePercentage = squarePaymentSettings.AdditionalFeePercentage,
                showDebugInfo = squarePaymentSettings.showDebugInfo,
                SerialNumber = squarePaymentSettings.SerialNumber,
                IsRegisted = _testDataPlugin.IsRegisted,
                StoreUrl = _testDataPlugin.StoreUrl,
                WebhookUrl = Url.RouteUrl(SquarePaymentDefaults.WebhookRoute, null, _webHelper.GetCurrentRequestProtocol()),
                WebhookSignatureKey = squarePaymentSettings.WebhookSignatureKey
            };

            // With no access token, no provider call is made and Locations keeps whatever default
            // the model has.
            if (!string.IsNullOrEmpty(model.PersonalAccessToken))
            {
                var client = _squarePaymentManager.CreateSquareClient(squarePaymentSettings);
                model.SquareVersion = client.SquareVersion;

                var (locations, error) = await _squarePaymentManager.GetActiveLocationsAsync(squarePaymentSettings);
                // An empty or whitespace error string means the location lookup succeeded.
                if (string.IsNullOrWhiteSpace(error))
                {
                    model.Locations = locations.Select(location =>
                    {
                        // The display name shows the business name and adds the location name in
                        // brackets only when the two differ, for example "Shop (Main)"; when both
                        // are "Shop" it shows just "Shop".
                        var displayName = location.BusinessName;
                        if (!location.Name.Equals(location.BusinessName))
                            displayName += $" ({location.Name})";

                        return new SelectListItem
                        {
                            Text = displayName,
                            Value = location.Id
                        };
                    })
                        .ToList();

                    // When the saved LocationId is not among the active locations, the first one
                    // is chosen and saved; an empty list leaves the setting unchanged.
                    if (locations.Any() && !locations.Any(l => l.Id == squarePaymentSettings.LocationId))
                    {
                        var location = locations.First();
                        squarePaymentSettings.LocationId = location.Id;
                        model.LocationId = location.Id;
                        // Whether the store already overrides LocationId is passed as the override
                        // flag, so the existing override state is kept; false defers cache
                        // clearing.
                        await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.LocationId, await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.LocationId, storeScope), storeScope, false);
                    }
                }
                else
                {
                    // The provider's error text is shown after the fetch-location key prefix, and
                    // the page still renders.
                    ManualErrorNotification($"{ZENDATRADefault.FetchLocationIDErrorKey}{error}", true);
                }
            }

            // Override checkboxes only matter for a specific store, so they are filled only at a
            // positive scope and stay at their defaults for all stores.
            if (storeScope > 0)
            {
                model.PersonalAccessToken_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.PersonalAccessToken, storeScope);
                model.ApplicationID_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.ApplicationID, storeScope);
                model.LocationId_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.LocationId, storeScope);
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.UseSandbox, storeScope);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.SupportMultiCurrency, storeScope);

                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.TransactMode, storeScope);

                model.IgnoreOrderItems_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.IgnoreOrderItems, storeScope);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.SkipPaymentInfo, storeScope);
                model.ValidateAddress_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.ValidateAddress, storeScope);

                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.CreateOrderMode, storeScope);

                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(squarePaymentSettings, x => x.AdditionalFeePercentage, storeScope);
            }

            //Plugin problem alert
            await CheckRegisterStatus();

            // Any mismatch produces one general alert followed by one alert per flagged file path.
            IList<string> mismatchFiles = await GetMismatchFilesAsync();
            if (mismatchFiles.Any())
            {
                string messageFiles = await _localizationService.GetResourceAsync(ZENDATRADefault.MismatchMessageKey);
                ManualErrorNotification(messageFiles);
                foreach (var file in mismatchFiles)
                {
                    ManualErrorNotification($"{ZENDATRADefault.MismatchFileKey}{file}");
                }
            }

            return View(GetViewPath("SquarePaymentFlowSettings.cshtml"), model);
        }

        [HttpPost]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            //check permission
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // On an invalid model the GET action runs again and rebuilds the form from stored
            // settings, so the values that were posted are not shown back.
            if (!ModelState.IsValid)
                return await Configure();
            //load settings for a chosen store scope
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var squarePaymentSettings = await _settingService.LoadSettingAsync<SquarePaymentFlowSettings>(storeScope);
            _webHelper.GetStoreLocation();
            //load store settings for chosen store scope
            string storeURL = null;
            if (storeScope > 0)
            {
                var store = await _storeService.GetStoreByIdAsync(storeScope);
                storeURL = store.Url.Trim();
            }

            squarePaymentSettings.PersonalAccessToken = model.PersonalAccessToken;
            squarePaymentSettings.ApplicationID = model.ApplicationID;
            squarePaymentSettings.LocationId = model.LocationId;
            squarePaymentSettings.UseSandbox = model.UseSandbox;
            squarePaymentSettings.SupportMultiCurrency = model.SupportMultiCurrency;

            // The posted integer ids are cast directly to the two enums.
            squarePaymentSettings.TransactMode = (TransactMode)model.TransactModeId;

            squarePaymentSettings.IgnoreOrderItems = model.IgnoreOrderItems;
            squarePaymentSettings.SkipPaymentInfo = model.SkipPaymentInfo;
            squarePaymentSettings.ValidateAddress = model.ValidateAddress;

            squarePaymentSettings.CreateOrderMode = (CreateOrderMode)model.CreateOrderModeId;

            squarePaymentSettings.AdditionalFee = model.AdditionalFee;
            squarePaymentSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            squarePaymentSettings.showDebugInfo = model.showDebugInfo;
            // The serial number is trimmed, and a null or empty value is stored as an empty
            // string.
            squarePaymentSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber)? "": model.SerialNumber.Trim();
            squarePaymentSettings.WebhookSignatureKey = model.WebhookSignatureKey;

            // These three values are saved with store id 0, so they are shared by every store
            // whatever the active scope; false defers cache clearing until the single
            // ClearCacheAsync below.
            await _settingService.SaveSettingAsync(squarePaymentSettings,x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(squarePaymentSettings, x => x.SerialNumber, 0, false);
            await _settingService.SaveSettingAsync(squarePaymentSettings, x => x.WebhookSignatureKey, 0, false);

            // At the all-stores scope each value is saved as the shared value. At a store scope it
            // is saved for that store when its override box is checked; otherwise the store's own
            // value is removed so it inherits the shared one.
            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.PersonalAccessToken, model.PersonalAccessToken_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.ApplicationID, model.ApplicationID_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.LocationId, model.LocationId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.IgnoreOrderItems, model.IgnoreOrderItems_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.ValidateAddress, model.ValidateAddress_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(squarePaymentSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);

            // now clear settings cache
            await _settingService.ClearCacheAsync();

            //refresh register status
            await _testDataPlugin.RefreshRegisterAsync();

            // Shown only after every save, the cache clear and the registration refresh have
            // completed.
            var successMessage = await _localizationService.GetResourceAsync(ZENDATRADefault.SavedSuccessfullyKey);
            ManualSuccessNotification(successMessage);

            // Re-rendering through the GET action reloads the saved values and runs the location
            // check and alerts again.
            return await Configure();
        }

        #region Log
        /// <summary>
        /// Clears the log through the logger, then returns to the settings page.
        /// </summary>
        public async Task<IActionResult> ClearLogFile()
        {
            //check permission
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            _zendatraLogger.ClearLogFile();

            // The area route value is needed because the controller is only routed in the admin
            // area.
            return RedirectToAction("Configure", "SquarePaymentFlowSettings", new { area = AreaNames.Admin });
        }
        public async Task<IActionResult> GetLogFile()
        {
            //check permission
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // The log's bytes are read in full and sent as a download named after the log file.
            var bytes = await _zendatraLogger.ReadAllBytesAsync();
            // When no bytes come back, the admin is sent back to the settings page instead of
            // receiving an empty file.
            if (bytes != null)
            {
                return File(bytes, ZENDATRADefault.LogTextFormat, Path.GetFileName(_zendatraLogger.GetLogFilePath()));
            }

            return RedirectToAction("Configure", "SquarePaymentFlowSettings", new { area = AreaNames.Admin });
        }
        #endregion
    }
}
