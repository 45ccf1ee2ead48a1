// Stand-in for nopCommerce (Nop.Web.Framework, Nop.Web admin models): the host's MVC base classes, attributes and models
// that the plugin uses. Not nopCommerce itself: plain, with only the members that are called.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace Nop.Web.Framework
{
    public static class AreaNames
    {
        public const string Admin = "Admin";
    }
}

namespace Nop.Web.Framework.Controllers
{
    /// <summary>
    /// The base controller
    /// </summary>
    public abstract class BaseController : Controller
    {
        /// <summary>
        /// The answer given to a customer without the permission
        /// </summary>
        protected virtual IActionResult AccessDeniedView()
        {
            return StatusCode(403, "Access denied");
        }
    }

    public abstract class BasePluginController : BaseController
    {
    }

    public abstract class BasePaymentController : BasePluginController
    {
    }
}

namespace Nop.Web.Framework.Mvc.Filters
{
    /// <summary>
    /// Marks an admin controller; the stand-in host leaves the permission checks to the actions
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class AuthorizeAdminAttribute : Attribute
    {
    }
}

namespace Nop.Web.Framework.Mvc.ModelBinding
{
    /// <summary>
    /// A display name read from the locale resources
    /// </summary>
    public class NopResourceDisplayNameAttribute : DisplayNameAttribute
    {
        public NopResourceDisplayNameAttribute(string resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public string ResourceKey { get; }

        public override string DisplayName =>
            EngineContext.Current.Resolve<ILocalizationService>().GetResourceAsync(ResourceKey).GetAwaiter().GetResult();
    }
}

namespace Nop.Web.Framework.Mvc.Routing
{
    /// <summary>
    /// Registers a plugin's routes
    /// </summary>
    public interface IRouteProvider
    {
        void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder);
        int Priority { get; }
    }
}

namespace Nop.Web.Framework.Models
{
    public record BaseNopModel
    {
    }

    public interface ISettingsModel
    {
        int ActiveStoreScopeConfiguration { get; set; }
    }
}

namespace Nop.Web.Framework.Components
{
    public abstract class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Areas.Admin.Models.Common
{
    public enum SystemWarningLevel
    {
        Pass,
        Recommendation,
        Warning,
        Fail
    }

    public class SystemWarningModel
    {
        public SystemWarningLevel Level { get; set; }
        public string Text { get; set; }
        public bool DontEncode { get; set; }
    }

    /// <summary>
    /// Published when the admin system warnings page is made
    /// </summary>
    public class SystemWarningCreatedEvent
    {
        public IList<SystemWarningModel> SystemWarnings { get; } = new List<SystemWarningModel>();
    }
}
