/*
 * Stand-in for the Optimizely CMS 12 hosting services (EPiServer.ServiceLocation, EPiServer.Async,
 * EPiServer.Security and the CMS's service registration), which no registry serves. A host calls
 * services.AddCmsStandIn(configuration) once. As the CMS does at start, it builds the content types
 * from the loaded model classes, registers [Options] classes bound to their configuration section,
 * [ServiceConfiguration] services with their lifecycle and [MenuProvider] menu providers, sets
 * ServiceLocator.Current, serves the protected modules' files and a media item's bytes at its URL.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Principal;
using EPiServer;
using EPiServer.Async;
using EPiServer.Cms.Shell.UI.Internal;
using EPiServer.Cms.WelcomeIntegration.Core;
using EPiServer.Core;
using EPiServer.Core.Internal;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Shell.Navigation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace EPiServer.ServiceLocation
{
    /// <summary>
    /// This stub's locator has only the generic GetInstance, which resolves through
    /// GetRequiredService, so a service that is not registered throws. The CMS's IServiceLocator
    /// also has GetInstance(Type), GetAllInstances and TryGetExistingInstance.
    /// </summary>
    public interface IServiceLocator
    {
        T GetInstance<T>();
    }

    public static class ServiceLocator
    {
        private class ProviderLocator : IServiceLocator
        {
            private readonly IServiceProvider _provider;

            public ProviderLocator(IServiceProvider provider) => _provider = provider;

            public T GetInstance<T>() => _provider.GetRequiredService<T>();
        }

        public static IServiceLocator Current { get; private set; }

        public static void SetServiceProvider(IServiceProvider provider) => Current = new ProviderLocator(provider);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class OptionsAttribute : Attribute
    {
        public string ConfigurationSection { get; set; }
    }

    public enum ServiceInstanceScope
    {
        Transient,
        Scoped,
        Singleton
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute(Type serviceType = null) => ServiceType = serviceType;

        public Type ServiceType { get; }
        public ServiceInstanceScope Lifecycle { get; set; } = ServiceInstanceScope.Transient;
    }
}

namespace EPiServer.Security
{
    public interface IPrincipalAccessor
    {
        IPrincipal Principal { get; set; }
    }

    /// <summary>
    /// A principal set in code holds for the current flow of execution (a request or a background
    /// job); otherwise the request's user.
    /// </summary>
    public class PrincipalAccessor : IPrincipalAccessor
    {
        private static readonly AsyncLocal<IPrincipal> Assigned = new();
        private readonly IHttpContextAccessor _httpContextAccessor;

        public PrincipalAccessor(IHttpContextAccessor httpContextAccessor) => _httpContextAccessor = httpContextAccessor;

        public IPrincipal Principal
        {
            get => Assigned.Value ?? _httpContextAccessor.HttpContext?.User;
            set => Assigned.Value = value;
        }
    }
}

namespace EPiServer.Async
{
    public class TrackingToken
    {
        public TrackingToken(Guid id) => Id = id;

        public Guid Id { get; }

        public override string ToString() => Id.ToString();
    }

    /// <summary>
    /// Runs jobs on background tasks, each tracked by its token until it ends.
    /// </summary>
    public class TaskExecutor
    {
        private readonly ConcurrentDictionary<Guid, CancellationTokenSource> _running = new();
        private readonly ILogger<TaskExecutor> _logger;

        public TaskExecutor(ILogger<TaskExecutor> logger) => _logger = logger;

        public Task Start(Action<CancellationToken> action, TrackingToken trackingToken)
        {
            var cancellation = _running[trackingToken.Id] = new CancellationTokenSource();
            return Task.Run(() =>
            {
                try
                {
                    action(cancellation.Token);
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Background job {TrackingToken} failed", trackingToken);
                }
                finally
                {
                    _running.TryRemove(trackingToken.Id, out _);
                }
            });
        }

        public void Cancel(Guid trackingTokenId)
        {
            if (_running.TryGetValue(trackingTokenId, out var cancellation))
                cancellation.Cancel();
        }
    }

    public interface IBackgroundContext : IDisposable
    {
        IServiceProvider Services { get; }
    }

    public interface IBackgroundContextFactory
    {
        IBackgroundContext Create();
    }

    /// <summary>
    /// Each background context is a DI scope of its own.
    /// </summary>
    public class BackgroundContextFactory : IBackgroundContextFactory
    {
        private class BackgroundContext : IBackgroundContext
        {
            private readonly IServiceScope _scope;

            public BackgroundContext(IServiceScope scope) => _scope = scope;

            public IServiceProvider Services => _scope.ServiceProvider;

            public void Dispose() => _scope.Dispose();
        }

        private readonly IServiceScopeFactory _scopeFactory;

        public BackgroundContextFactory(IServiceScopeFactory scopeFactory) => _scopeFactory = scopeFactory;

        public IBackgroundContext Create() => new BackgroundContext(_scopeFactory.CreateScope());
    }
}

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CmsServiceCollectionExtensions
    {
        /// <summary>
        /// Every resolved T passes through the interceptor, which may replace it; with no T
        /// registered, the interceptor gets null.
        /// </summary>
        public static IServiceCollection Intercept<T>(this IServiceCollection services, Func<IServiceProvider, T, T> interceptor) where T : class
        {
            var existing = services.Where(x => x.ServiceType == typeof(T)).ToList();
            if (existing.Count == 0)
                services.AddTransient(provider => interceptor(provider, null));
            foreach (var descriptor in existing)
            {
                services.Remove(descriptor);
                services.Add(new ServiceDescriptor(typeof(T), provider => interceptor(provider, (T)(descriptor.ImplementationInstance
                    ?? descriptor.ImplementationFactory?.Invoke(provider)
                    ?? ActivatorUtilities.CreateInstance(provider, descriptor.ImplementationType))), descriptor.Lifetime));
            }
            return services;
        }

        /// <summary>
        /// Settings: Cms:ContentFile (seed JSON, relative to the content root), Cms:MasterLanguage,
        /// Cms:SiteUrl, Cms:StartPage, Cms:HeadlessContentFolder.
        /// </summary>
        public static IServiceCollection AddCmsStandIn(this IServiceCollection services, IConfiguration configuration)
        {
            SiteDefinition.Current = new SiteDefinition
            {
                SiteUrl = Uri.TryCreate(configuration["Cms:SiteUrl"], UriKind.Absolute, out var siteUrl) ? siteUrl : null,
                StartPage = ContentReference.TryParse(configuration["Cms:StartPage"], out var startPage) ? startPage : ContentReference.EmptyReference
            };

            var types = AppDomain.CurrentDomain.GetAssemblies()
                .Where(x => !x.IsDynamic && !x.FullName!.StartsWith("System") && !x.FullName.StartsWith("Microsoft"))
                .SelectMany(ContentTypeRegistry.LoadableTypes)
                .ToList();
            ContentTypeRegistry.Register(types.Select(x => x.Assembly).Distinct());
            foreach (var type in types.Where(x => x.IsClass && !x.IsAbstract))
            {
                if (type.GetCustomAttribute<OptionsAttribute>() is { } options)
                    typeof(CmsServiceCollectionExtensions).GetMethod(nameof(BindOptions), BindingFlags.NonPublic | BindingFlags.Static)!
                        .MakeGenericMethod(type).Invoke(null, new object[] { services, options.ConfigurationSection });
                foreach (var service in type.GetCustomAttributes<ServiceConfigurationAttribute>())
                    services.Add(new ServiceDescriptor(service.ServiceType ?? type, type, service.Lifecycle switch
                    {
                        ServiceInstanceScope.Singleton => ServiceLifetime.Singleton,
                        ServiceInstanceScope.Scoped => ServiceLifetime.Scoped,
                        _ => ServiceLifetime.Transient
                    }));
                if (type.IsDefined(typeof(MenuProviderAttribute)) && typeof(IMenuProvider).IsAssignableFrom(type))
                    services.AddTransient(typeof(IMenuProvider), type);
            }

            services.AddHttpContextAccessor();
            services.AddOptions<ProtectedModuleOptions>();
            services.TryAddSingleton<IUrlSegmentCreator, UrlSegmentCreator>();
            services.TryAddSingleton(provider => new ContentStore(provider.GetRequiredService<IUrlSegmentCreator>(), configuration["Cms:MasterLanguage"],
                string.IsNullOrEmpty(configuration["Cms:ContentFile"]) ? null : Path.Combine(provider.GetRequiredService<IHostEnvironment>().ContentRootPath, configuration["Cms:ContentFile"])));
            services.TryAddSingleton<IContentRepository>(provider => provider.GetRequiredService<ContentStore>());
            services.TryAddSingleton<IContentLoader>(provider => provider.GetRequiredService<ContentStore>());
            services.TryAddSingleton<IContentModelUsage>(provider => provider.GetRequiredService<ContentStore>());
            services.TryAddSingleton<IDAMAssetIdentityResolver>(provider => provider.GetRequiredService<ContentStore>());
            services.TryAddSingleton<ContentTypeRepository>();
            services.TryAddSingleton<IContentTypeRepository>(provider => provider.GetRequiredService<ContentTypeRepository>());
            services.TryAddSingleton<IPropertyDefinitionRepository>(provider => provider.GetRequiredService<ContentTypeRepository>());
            services.TryAddSingleton<ContentMediaResolver>();
            services.TryAddSingleton<IBlobFactory, BlobFactory>();
            services.TryAddSingleton<ISiteDefinitionResolver, SiteDefinitionResolver>();
            services.TryAddSingleton<IUrlResolver, UrlResolver>();
            services.TryAddSingleton<IPrincipalAccessor, PrincipalAccessor>();
            services.TryAddSingleton<ContentSoftLinkIndexer>();
            services.TryAddSingleton<HeadlessRootResolver>();
            services.TryAddSingleton<IScheduledJobRepository, ScheduledJobRepository>();
            services.TryAddSingleton<IBackgroundContextFactory, BackgroundContextFactory>();
            services.TryAddSingleton<TaskExecutor>();
            services.AddTransient<IStartupFilter, CmsStartupFilter>();
            return services;
        }

        private static void BindOptions<T>(IServiceCollection services, string section) where T : class => services.AddOptions<T>().BindConfiguration(section);

        private class CmsStartupFilter : IStartupFilter
        {
            public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
            {
                ServiceLocator.SetServiceProvider(app.ApplicationServices);
                foreach (var module in app.ApplicationServices.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value.Items)
                {
                    var folder = ProtectedModuleOptions.ModuleFolder(module.Name);
                    if (Directory.Exists(folder))
                        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(folder), RequestPath = "/EPiServer/" + module.Name });
                }
                app.Use(ServeMedia);
                next(app);
            };

            /// <summary>
            /// A GET for a media item's URL answers with its bytes.
            /// </summary>
            private static async Task ServeMedia(HttpContext context, Func<Task> next)
            {
                var media = HttpMethods.IsGet(context.Request.Method)
                    ? context.RequestServices.GetRequiredService<IUrlResolver>().Route(context.Request.Path) as MediaData
                    : null;
                if (media?.BinaryData == null)
                {
                    await next();
                    return;
                }
                context.Response.ContentType = new FileExtensionContentTypeProvider().TryGetContentType(media.Name, out var contentType) ? contentType : "application/octet-stream";
                await using var stream = media.BinaryData.OpenRead();
                await stream.CopyToAsync(context.Response.Body);
            }
        }
    }
}
