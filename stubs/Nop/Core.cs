// Stand-in for nopCommerce (Nop.Core): the host program's core types that the plugin and the example use.
// Not nopCommerce itself: plain, in-memory, with only the members that are called.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Stores;

namespace Nop.Core
{
    /// <summary>
    /// The base class of the stored entities
    /// </summary>
    public abstract class BaseEntity
    {
        /// <summary>
        /// Gets or sets the entity identifier
        /// </summary>
        public int Id { get; set; }
    }

    /// <summary>
    /// The host's exception
    /// </summary>
    public class NopException : Exception
    {
        public NopException(string message) : base(message) { }
    }

    /// <summary>
    /// Helpers of the host
    /// </summary>
    public static class CommonHelper
    {
        /// <summary>
        /// Whether the text is a valid email address
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            return !string.IsNullOrWhiteSpace(email) && MailAddress.TryCreate(email.Trim(), out var address) && address.Address == email.Trim();
        }
    }

    /// <summary>
    /// Facts of the current request
    /// </summary>
    public interface IWebHelper
    {
        string GetStoreLocation(bool? useSsl = null);
        string GetCurrentRequestProtocol();
    }

    /// <summary>
    /// The current store
    /// </summary>
    public interface IStoreContext
    {
        Task<Store> GetCurrentStoreAsync();
        Task<int> GetActiveStoreScopeConfigurationAsync();
    }

    /// <summary>
    /// The current customer and currency
    /// </summary>
    public interface IWorkContext
    {
        Task<Customer> GetCurrentCustomerAsync();
        Task<Currency> GetWorkingCurrencyAsync();
    }
}

namespace Nop.Core.Configuration
{
    /// <summary>
    /// Marks a class of settings loaded through the setting service
    /// </summary>
    public interface ISettings
    {
    }
}

namespace Nop.Core.Infrastructure
{
    /// <summary>
    /// The engine that resolves services: from the current request's services, else from the host's own
    /// </summary>
    public class NopEngine
    {
        public NopEngine(IServiceProvider serviceProvider)
        {
            ServiceProvider = serviceProvider;
        }

        /// <summary>
        /// Gets the host's root service provider
        /// </summary>
        public IServiceProvider ServiceProvider { get; }

        /// <summary>
        /// Resolves a service
        /// </summary>
        public T Resolve<T>() where T : class
        {
            var services = new HttpContextAccessor().HttpContext?.RequestServices ?? ServiceProvider;
            return services.GetRequiredService<T>();
        }
    }

    /// <summary>
    /// Gives access to the engine
    /// </summary>
    public static class EngineContext
    {
        /// <summary>
        /// Gets or sets the current engine
        /// </summary>
        public static NopEngine Current { get; set; }
    }

    /// <summary>
    /// Called by the host on each plugin's startup class to register its services
    /// </summary>
    public interface INopStartup
    {
        void ConfigureServices(IServiceCollection services, IConfiguration configuration);
        void Configure(IApplicationBuilder application);
        int Order { get; }
    }

    /// <summary>
    /// The host's file provider; "~/" is the content root
    /// </summary>
    public interface INopFileProvider
    {
        string MapPath(string path);
        string Combine(params string[] paths);
        bool FileExists(string filePath);
        string[] GetDirectories(string path, string searchPattern = "", bool topDirectoryOnly = true);
    }

    /// <summary>
    /// File provider over the content root
    /// </summary>
    public class NopFileProvider : INopFileProvider
    {
        private readonly string _root;

        public NopFileProvider(IWebHostEnvironment webHostEnvironment)
        {
            _root = webHostEnvironment.ContentRootPath;
        }

        public string MapPath(string path) => Path.Combine(_root, path.Replace("~/", "").TrimStart('/').Replace('/', Path.DirectorySeparatorChar));

        public string Combine(params string[] paths) => Path.Combine(paths);

        public bool FileExists(string filePath) => File.Exists(filePath);

        public string[] GetDirectories(string path, string searchPattern = "", bool topDirectoryOnly = true)
        {
            if (!Directory.Exists(path))
                return Array.Empty<string>();

            return Directory.GetDirectories(path, string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern,
                topDirectoryOnly ? SearchOption.TopDirectoryOnly : SearchOption.AllDirectories);
        }
    }
}
