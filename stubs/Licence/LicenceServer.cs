// Stand-in for the plugin's licence server (not the real one): it registers no serial number, for no store.
using System.Threading.Tasks;

namespace Licence
{
    /// <summary>
    /// The licence server's answer
    /// </summary>
    public class LicenceAnswer
    {
        public bool IsRegistered { get; set; }
        public bool IsExpired { get; set; }
    }

    /// <summary>
    /// The licence server: it always refuses
    /// </summary>
    public static class LicenceServer
    {
        /// <summary>
        /// Asks whether the serial number is registered for the store
        /// </summary>
        public static Task<LicenceAnswer> CheckAsync(string serialNumber, string storeUrl)
        {
            return Task.FromResult(new LicenceAnswer { IsRegistered = false, IsExpired = false });
        }
    }
}
