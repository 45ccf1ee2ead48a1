using MelveVo.Plugin.Payments.SquarePaymentFlow.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Payments.SquarePaymentFlow.Infrastructure
{
    /// <summary>
    /// Registers the plugin's services when the application starts
    /// </summary>
    public class PluginNopStartup : INopStartup
    {
        /// <summary>
        /// Adds the plugin's services
        /// </summary>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<SquarePaymentManager>();
        }

        /// <summary>
        /// Configures the request pipeline: nothing to add
        /// </summary>
        public void Configure(IApplicationBuilder application)
        {
        }

        /// <summary>
        /// Gets the order of this startup
        /// </summary>
        public int Order => 3000;
    }
}
