using System.Threading.Tasks;
using Licence;
using Nop.Core;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow
{
    /// <summary>
    /// The plugin's licence check: the licence server's last answer for the saved serial number
    /// </summary>
    public class TestDataPlugin
    {
        private static LicenceAnswer _answer = new LicenceAnswer();

        /// <summary>
        /// Gets a value indicating whether the trial period has expired
        /// </summary>
        public bool IsExpired => _answer.IsExpired;

        /// <summary>
        /// Gets a value indicating whether the plugin is registered
        /// </summary>
        public bool IsRegisted => _answer.IsRegistered;

        /// <summary>
        /// Gets the URL of the store the licence is for
        /// </summary>
        public string StoreUrl => EngineContext.Current.Resolve<IWebHelper>().GetStoreLocation();

        /// <summary>
        /// Asks the licence server about the saved serial number
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            var settings = await EngineContext.Current.Resolve<ISettingService>().LoadSettingAsync<SquarePaymentFlowSettings>();
            _answer = await LicenceServer.CheckAsync(settings.SerialNumber, StoreUrl);
        }
    }
}
