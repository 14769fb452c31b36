// Stand-in for ABP's Volo.Abp.AspNetCore.Mvc (not served) and for the sign-in server (not rebuilt): application services as
// HTTP controllers, one unit of work per request, errors as HTTP codes; JWT bearer tokens checked with a configured key,
// permissions granted to roles by configuration.
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Volo.Abp.Application.Services;
using Volo.Abp.Authorization;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Domain.Entities;
using Volo.Abp.ExceptionHandling;
using Volo.Abp.Modularity;
using Volo.Abp.Uow;

namespace Volo.Abp.Authorization
{
    public class AbpAuthorizationException : AbpException
    {
        public AbpAuthorizationException(string? message = null) : base(message) { }
    }
}

namespace Volo.Abp.ExceptionHandling.Localization
{
    public class AbpExceptionLocalizationOptions
    {
        public Dictionary<string, Type> ErrorCodeNamespaceMappings { get; } = new();
        public void MapCodeNamespace(string errorCodeNamespace, Type type) => ErrorCodeNamespaceMappings[errorCodeNamespace] = type;
    }
}

namespace Volo.Abp.AspNetCore.Mvc
{
    using Volo.Abp.ExceptionHandling.Localization;

    /// <summary>A permission name used as a policy: granted when one of the user's roles lists it under <c>PermissionGrants:{role}</c>.</summary>
    public class PermissionRequirement : IAuthorizationRequirement
    {
        public string PermissionName { get; }
        public PermissionRequirement(string permissionName) { PermissionName = permissionName; }
    }

    public class PermissionPolicyProvider : DefaultAuthorizationPolicyProvider
    {
        public PermissionPolicyProvider(IOptions<AuthorizationOptions> options) : base(options) { }

        /// <summary>
        /// Any policy name that is not registered becomes a permission requirement here, while
        /// ABP's provider builds one only for a name that is a defined permission and otherwise
        /// gives null.
        /// </summary>
        public override async Task<AuthorizationPolicy?> GetPolicyAsync(string policyName) =>
            await base.GetPolicyAsync(policyName)
            ?? new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme).RequireAuthenticatedUser().AddRequirements(new PermissionRequirement(policyName)).Build();
    }

    /// <summary>The permissions granted to each role, loaded from <c>PermissionGrants:{role}</c>.</summary>
    public class PermissionGrantStore : ISingletonDependency
    {
        private readonly Dictionary<string, HashSet<string>> _grants;

        public PermissionGrantStore(IConfiguration configuration)
        {
            _grants = configuration.GetSection("PermissionGrants").GetChildren()
                .ToDictionary(role => role.Key, role => role.Get<string[]>()?.ToHashSet() ?? new HashSet<string>());
        }

        public bool IsGranted(IEnumerable<string> roles, string permissionName)
        {
            lock (_grants) return roles.Any(role => _grants.TryGetValue(role, out var granted) && granted.Contains(permissionName));
        }

        public int RevokeByPrefix(string prefix)
        {
            lock (_grants) return _grants.Values.Sum(granted => granted.RemoveWhere(name => name.StartsWith(prefix, StringComparison.Ordinal)));
        }
    }

    public class PermissionRequirementHandler : AuthorizationHandler<PermissionRequirement>
    {
        private readonly PermissionGrantStore _store;
        public PermissionRequirementHandler(PermissionGrantStore store) { _store = store; }

        protected override Task HandleRequirementAsync(AuthorizationHandlerContext context, PermissionRequirement requirement)
        {
            // Only the role claims count, checked against the configured grants, while ABP's
            // handler asks the permission checker, which also honours permissions granted to the
            // user or the client.
            if (_store.IsGranted(context.User.FindAll("role").Select(c => c.Value), requirement.PermissionName)) context.Succeed(requirement);
            return Task.CompletedTask;
        }
    }

    /// <summary>Classes that implement IApplicationService are controllers.</summary>
    public class ApplicationServiceControllerFeatureProvider : ControllerFeatureProvider
    {
        protected override bool IsController(TypeInfo typeInfo) =>
            typeInfo is { IsClass: true, IsPublic: true, IsAbstract: false, IsGenericType: false } && typeof(IApplicationService).IsAssignableFrom(typeInfo);
    }

    /// <summary>
    /// Routes <c>api/app/{service}/{method}</c> in kebab case (service without AppService/Service, method without Async);
    /// verb by the method's prefix (Get GET, Delete DELETE, Update PUT, else POST); simple arguments from the query, complex
    /// ones from the body (from the query for GET and DELETE), streams from the form. The actions are the methods of the
    /// service's own interfaces, else its public methods.
    /// </summary>
    public class ApplicationServiceConvention : IApplicationModelConvention
    {
        public void Apply(ApplicationModel application)
        {
            foreach (var controller in application.Controllers.Where(c => typeof(IApplicationService).IsAssignableFrom(c.ControllerType)))
            {
                var type = controller.ControllerType.AsType();
                var serviceName = type.Name.RemovePostFix("AppService", "Service").ToKebabCase();
                var interfaceMethods = type.GetInterfaces()
                    .Where(i => typeof(IApplicationService).IsAssignableFrom(i) && i != typeof(IApplicationService))
                    .SelectMany(i => type.GetInterfaceMap(i).TargetMethods).ToHashSet();
                foreach (var action in controller.Actions.ToList())
                {
                    var method = action.ActionMethod;
                    if (interfaceMethods.Count > 0 ? !interfaceMethods.Contains(method) : method.DeclaringType == typeof(ApplicationService) || method.DeclaringType == typeof(object))
                    {
                        controller.Actions.Remove(action);
                        continue;
                    }
                    var name = method.Name.RemovePostFix("Async");
                    // Only the Get, Delete and Update prefixes pick a verb, and the method name
                    // stays in the route, so GetListAsync on BookAppService becomes GET
                    // api/app/book/get-list; ABP also maps prefixes such as GetList, Remove, Put,
                    // Create and Patch, drops the matched prefix from the route (GET api/app/book)
                    // and puts an id argument in the path.
                    var verb = name.StartsWith("Get") ? "GET" : name.StartsWith("Delete") ? "DELETE" : name.StartsWith("Update") ? "PUT" : "POST";
                    // The method's own attributes ([Authorize] among them) stay in the new selector's endpoint metadata.
                    var metadata = action.Selectors.SelectMany(s => s.EndpointMetadata).Distinct().ToList();
                    action.Selectors.Clear();
                    var selector = new SelectorModel
                    {
                        AttributeRouteModel = new AttributeRouteModel(new RouteAttribute($"api/app/{serviceName}/{name.ToKebabCase()}")),
                        ActionConstraints = { new Microsoft.AspNetCore.Mvc.ActionConstraints.HttpMethodActionConstraint([verb]) }
                    };
                    metadata.ForEach(selector.EndpointMetadata.Add);
                    action.Selectors.Add(selector);
                    foreach (var parameter in action.Parameters.Where(p => p.BindingInfo?.BindingSource == null))
                    {
                        var parameterType = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
                        var source = typeof(IFormFile).IsAssignableFrom(parameterType) || RemoteStreamContentModelBinder.IsContent(parameterType)
                            ? BindingSource.Form
                            : IsSimple(parameterType) || verb is "GET" or "DELETE" ? BindingSource.Query : BindingSource.Body;
                        parameter.BindingInfo = new BindingInfo { BindingSource = source };
                    }
                }
            }
        }

        private static bool IsSimple(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(Guid) || type == typeof(decimal)
            || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan)
            || type.IsArray && IsSimple(type.GetElementType()!)
            || type.IsGenericType && typeof(System.Collections.IEnumerable).IsAssignableFrom(type) && type.GetGenericArguments().Length == 1 && IsSimple(type.GetGenericArguments()[0]);
    }

    /// <summary>An IRemoteStreamContent argument is the request's first form file; a list of them, all its form files.</summary>
    public class RemoteStreamContentModelBinder : IModelBinder, IModelBinderProvider
    {
        public static bool IsContent(Type type) =>
            typeof(Volo.Abp.Content.IRemoteStreamContent).IsAssignableFrom(type) || IsContentList(type);

        private static bool IsContentList(Type type) =>
            type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>) && typeof(Volo.Abp.Content.IRemoteStreamContent).IsAssignableFrom(type.GetGenericArguments()[0]);

        public IModelBinder? GetBinder(ModelBinderProviderContext context) => IsContent(context.Metadata.ModelType) ? this : null;

        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            var files = bindingContext.HttpContext.Request.HasFormContentType ? bindingContext.HttpContext.Request.Form.Files.ToList() : [];
            var contents = files.Select(file => new Volo.Abp.Content.RemoteStreamContent(file.OpenReadStream(), file.FileName, file.ContentType)).ToList();
            bindingContext.Result = IsContentList(bindingContext.ModelType)
                ? ModelBindingResult.Success(contents)
                : contents.Count == 0 ? ModelBindingResult.Failed() : ModelBindingResult.Success(contents[0]);
            return Task.CompletedTask;
        }
    }

    /// <summary>An action answering an IRemoteStreamContent answers with its stream as a file.</summary>
    public class RemoteStreamContentResultFilter : IAsyncResultFilter
    {
        public Task OnResultExecutionAsync(ResultExecutingContext context, ResultExecutionDelegate next)
        {
            if (context.Result is ObjectResult { Value: Volo.Abp.Content.IRemoteStreamContent content })
            {
                context.Result = new FileStreamResult(content.GetStream(), content.ContentType ?? "application/octet-stream") { FileDownloadName = content.FileName };
            }
            return next();
        }
    }

    /// <summary>Each request to an application service runs in a unit of work that completes when the action succeeds.</summary>
    public class UnitOfWorkActionFilter : IAsyncActionFilter
    {
        private readonly IUnitOfWorkManager _unitOfWorkManager;
        public UnitOfWorkActionFilter(IUnitOfWorkManager unitOfWorkManager) { _unitOfWorkManager = unitOfWorkManager; }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            using var uow = _unitOfWorkManager.Begin(requiresNew: true);
            var result = await next();
            if (result.Exception == null || result.ExceptionHandled) await uow.CompleteAsync(context.HttpContext.RequestAborted);
        }
    }

    /// <summary>Errors as ABP answers them: <c>{"error": {"code", "message", "details"}}</c> with a 4xx code for known kinds.</summary>
    public class AbpExceptionFilter : IAsyncExceptionFilter
    {
        private readonly IStringLocalizerFactory _localizerFactory;
        private readonly AbpExceptionLocalizationOptions _localizationOptions;
        private readonly ILogger<AbpExceptionFilter> _logger;

        public AbpExceptionFilter(IStringLocalizerFactory localizerFactory, IOptions<AbpExceptionLocalizationOptions> localizationOptions, ILogger<AbpExceptionFilter> logger)
        {
            _localizerFactory = localizerFactory;
            _localizationOptions = localizationOptions.Value;
            _logger = logger;
        }

        public Task OnExceptionAsync(ExceptionContext context)
        {
            var exception = context.Exception;
            // Kinds not listed here answer 500 in this stub, among them ABP's validation exception
            // (400 in ABP) and an exception that carries its own HTTP status code.
            var status = exception switch
            {
                AbpAuthorizationException => context.HttpContext.User.Identity?.IsAuthenticated == true ? 403 : 401,
                EntityNotFoundException => 404,
                IBusinessException => 403,
                _ => 500
            };
            if (status == 500) _logger.LogError(exception, "Request failed");
            var code = (exception as IHasErrorCode)?.Code;
            // The exception's own message goes to the client even for a 500, while ABP sends a
            // generic message there unless it is configured to send exception details.
            var message = exception.Message;
            if (code != null && code.Contains(':') && _localizationOptions.ErrorCodeNamespaceMappings.TryGetValue(code.Split(':')[0], out var resource))
            {
                var text = _localizerFactory.Create(resource)[code];
                if (!text.ResourceNotFound) message = text.Value;
            }
            context.Result = new ObjectResult(new { error = new { code, message, details = (exception as IHasErrorDetails)?.Details } }) { StatusCode = status };
            context.ExceptionHandled = true;
            return Task.CompletedTask;
        }
    }

    [DependsOn(typeof(AbpFrameworkStubsModule))]
    public class AbpAspNetCoreMvcModule : AbpModule
    {
        public override void ConfigureServices(ServiceConfigurationContext context)
        {
            var configuration = context.Services.GetConfiguration();
            var assemblies = context.Services.GetTypeFinder().Types.Select(t => t.Assembly).Distinct().ToList();
            context.Services.AddControllers(options =>
                {
                    options.Conventions.Add(new ApplicationServiceConvention());
                    options.Filters.Add<UnitOfWorkActionFilter>();
                    options.Filters.Add<AbpExceptionFilter>();
                    options.Filters.Add<RemoteStreamContentResultFilter>();
                    options.ModelBinderProviders.Insert(0, new RemoteStreamContentModelBinder());
                })
                .ConfigureApplicationPartManager(manager =>
                {
                    foreach (var assembly in assemblies.Where(a => manager.ApplicationParts.OfType<Microsoft.AspNetCore.Mvc.ApplicationParts.AssemblyPart>().All(p => p.Assembly != a)))
                    {
                        manager.ApplicationParts.Add(new Microsoft.AspNetCore.Mvc.ApplicationParts.AssemblyPart(assembly));
                    }
                    manager.FeatureProviders.Add(new ApplicationServiceControllerFeatureProvider());
                })
                .AddControllersAsServices();

            context.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme).AddJwtBearer(options =>
            {
                options.MapInboundClaims = false;
                options.TokenValidationParameters = new TokenValidationParameters
                {
                    ValidateIssuer = false,
                    ValidateAudience = false,
                    IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(configuration["Jwt:Key"] ?? throw new AbpException("Jwt:Key is not configured"))),
                    NameClaimType = "name",
                    RoleClaimType = "role"
                };
            });
            // Every endpoint without [AllowAnonymous] requires a valid bearer token, while ABP
            // itself leaves application services open unless they are marked with [Authorize].
            context.Services.AddAuthorization(options =>
                options.FallbackPolicy = new AuthorizationPolicyBuilder(JwtBearerDefaults.AuthenticationScheme).RequireAuthenticatedUser().Build());
            context.Services.AddSingleton<IAuthorizationPolicyProvider, PermissionPolicyProvider>();
            context.Services.AddSingleton<IAuthorizationHandler, PermissionRequirementHandler>();
            context.Services.AddTransient<IAuthorizationService, AbpAuthorizationService>();
        }
    }
}

namespace Volo.Abp.Authorization
{
    public interface IAbpAuthorizationService : IAuthorizationService
    {
        System.Security.Claims.ClaimsPrincipal CurrentPrincipal { get; }
    }

    /// <summary>Authorizes the current principal (the request's user, or the one set for the current flow).</summary>
    public class AbpAuthorizationService(
        IAuthorizationPolicyProvider policyProvider,
        IAuthorizationHandlerProvider handlers,
        ILogger<DefaultAuthorizationService> logger,
        IAuthorizationHandlerContextFactory contextFactory,
        IAuthorizationEvaluator evaluator,
        IOptions<AuthorizationOptions> options,
        Volo.Abp.Security.Claims.ICurrentPrincipalAccessor principalAccessor)
        : DefaultAuthorizationService(policyProvider, handlers, logger, contextFactory, evaluator, options), IAbpAuthorizationService
    {
        public System.Security.Claims.ClaimsPrincipal CurrentPrincipal => principalAccessor.Principal ?? new System.Security.Claims.ClaimsPrincipal();
    }
}

namespace Microsoft.AspNetCore.Authorization
{
    public static class AbpAuthorizationServiceExtensions
    {
        private static System.Security.Claims.ClaimsPrincipal Principal(IAuthorizationService service) =>
            ((Volo.Abp.Authorization.IAbpAuthorizationService)service).CurrentPrincipal;

        public static Task<AuthorizationResult> AuthorizeAsync(this IAuthorizationService service, string policyName) =>
            service.AuthorizeAsync(Principal(service), null, policyName);

        public static async Task<bool> IsGrantedAsync(this IAuthorizationService service, string policyName) =>
            (await service.AuthorizeAsync(policyName)).Succeeded;

        public static async Task<bool> IsGrantedAnyAsync(this IAuthorizationService service, params string[] policyNames)
        {
            foreach (var policyName in policyNames)
            {
                if (await service.IsGrantedAsync(policyName)) return true;
            }
            return false;
        }

        public static async Task CheckAsync(this IAuthorizationService service, string policyName)
        {
            // This is thrown without the error code and the policy-name data that ABP's CheckAsync
            // attaches.
            if (!await service.IsGrantedAsync(policyName)) throw new Volo.Abp.Authorization.AbpAuthorizationException($"Authorization failed: {policyName} is not granted.");
        }
    }
}

namespace Volo.Abp.Authorization.Permissions
{
    /// <summary>Permissions are checked through the authorization policies here; nothing calls this checker.</summary>
    public interface IPermissionChecker { }
    /// <summary>
    /// This checker and its interface declare nothing, unlike ABP's permission checker, which
    /// answers IsGrantedAsync for a principal and one or more permission names.
    /// </summary>
    public class PermissionChecker : IPermissionChecker, ITransientDependency { }
}
