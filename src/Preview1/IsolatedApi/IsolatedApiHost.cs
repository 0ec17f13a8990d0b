/*
 * Plugs a separate API web host into the outer application as a startup filter. When the outer
 * pipeline is built, it creates an inner host that shares the outer server, configuration and
 * logging but has its own service collection. It then builds that host's middleware pipeline and
 * mounts it under the base path ahead of the outer app's own middleware. Services resolve from the
 * API container first and otherwise from the host's, both per request and for the application.
 */
using System;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Diagnostics.HealthChecks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Abstractions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalnonix.Cms.Preview1.DependencyInjection;
using Dalnonix.Cms.Preview1.HealthChecks;
using Dalnonix.Cms.Preview1.ModelBinding;
using Dalnonix.Cms.Preview1.Problems;
using Dalnonix.Cms.Preview1.Security;

namespace Dalnonix.Cms.Preview1.IsolatedApi
{
    internal sealed class IsolatedApiHost<TApiAssembly> : IStartupFilter
    {
        private readonly string _basePath;
        private readonly Action<IsolatedHostBuilderContext, IServiceCollection> _configureServices;
        private readonly Action<IApplicationBuilder> _configure;
        /// <summary>
        /// Optional; when null, health checks are still registered but none are added.
        /// </summary>
        private readonly Action<IHealthChecksBuilder>? _configureHealthCheck;

        public IsolatedApiHost(string basePath,
            Action<IsolatedHostBuilderContext, IServiceCollection> configureServices,
            Action<IApplicationBuilder> configure,
            Action<IHealthChecksBuilder>? configureHealthCheck = null)
        {
            _basePath = basePath;
            _configureServices = configureServices;
            _configure = configure;
            _configureHealthCheck = configureHealthCheck;
        }

        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next)
        {
            return appBuilder =>
            {
                // The inner host is only built here, not started. Its Services and ServerFeatures
                // feed CreateApiPipeline, and the shared IServer and IConfiguration keep both
                // hosts on the same listener and settings.
                IWebHost apiHost = new WebHostBuilder()
                    .UseServer(appBuilder.ApplicationServices.GetRequiredService<IServer>())
                    .UseConfiguration(appBuilder.ApplicationServices.GetRequiredService<IConfiguration>())
                    .ConfigureLogging(builder => ConfigureLogging(builder, appBuilder.ApplicationServices))
                    .ConfigureServices((c, s) => ConfigureApiServices(c, s, appBuilder.ApplicationServices))
                    .Configure(_ => { })
                    .Build();

                RequestDelegate apiPipeline = CreateApiPipeline(apiHost, appBuilder);
                appBuilder.Map(_basePath, apiBuilder =>
                {
                    // Map moves the prefix into PathBase, so with base path "/api" a request to
                    // "/api/content/1" reaches the API with Path "/content/1". The branch ignores
                    // its next delegate, so these requests never fall through to the outer
                    // pipeline.
                    apiBuilder.Use((HttpContext context, RequestDelegate _) => apiPipeline(context));
                });

                // The branch is registered before the rest of the outer pipeline, so it sees
                // matching requests first.
                next(appBuilder);
            };
        }

        /// <summary>
        /// Inner-host logs are routed to the outer host's ILoggerFactory, so they share its
        /// providers and filters.
        /// </summary>
        private static void ConfigureLogging(ILoggingBuilder builder, IServiceProvider appServices)
        {
            ILoggerFactory loggerFactory = appServices.GetRequiredService<ILoggerFactory>();
            builder.AddProvider(new DelegatingLoggerProvider(loggerFactory));
        }

        private void ConfigureApiServices(WebHostBuilderContext context,
            IServiceCollection services,
            IServiceProvider hostServices)
        {
            // The environment comes from the inner builder context, which runs on the outer
            // configuration.
            bool isDevelopmentEnv = context.HostingEnvironment.IsDevelopment();

            services.AddInternalApiControllers<TApiAssembly>();
            services.ConfigureJsonOptions(isDevelopmentEnv);
            services.ConfigureRouteOptions();
            services.ConfigureAuthentication(hostServices, isDevelopmentEnv);

            services.ConfigureOptions<JsonPatchModelConfigurer>();
            services.AddProblemDetailsExceptionMappers();

            IHealthChecksBuilder healthChecks = services.AddHealthChecks();
            _configureHealthCheck?.Invoke(healthChecks);

            // Caller registrations come after the built-in ones, so a single-service resolve
            // returns the caller's version.
            _configureServices(new IsolatedHostBuilderContext(context, hostServices), services);
        }

        /// <summary>
        /// Builds the inner middleware chain once and returns it as one delegate. The order is:
        /// per-request scope, version header, problem details, HEAD handling, caller middleware,
        /// routing, authentication, authorization, endpoints.
        /// </summary>
        private RequestDelegate CreateApiPipeline(IWebHost apiHost, IApplicationBuilder hostAppBuilder)
        {
            IApplicationBuilder appBuilder = apiHost.Services
                .GetRequiredService<IApplicationBuilderFactory>()
                .CreateBuilder(apiHost.ServerFeatures);

            IServiceScopeFactory serviceScopeFactory = apiHost.Services.GetRequiredService<IServiceScopeFactory>();
            // Must come first so every later middleware resolves from the API scope. The scope is
            // disposed once the rest of the pipeline has completed.
            appBuilder.Use(async (context, next) =>
            {
                using IServiceScope scope = serviceScopeFactory.CreateScope();
                context.RequestServices = new IsolatedApiServiceProvider(scope.ServiceProvider, context.RequestServices);
                await next();
            });

            // A single scope created at build time and kept for the pipeline's lifetime backs
            // ApplicationServices.
            IServiceScope serviceScope = serviceScopeFactory.CreateScope();

            // Set before the Use calls below, because UseMiddleware resolves middleware
            // constructor dependencies from ApplicationServices when the pipeline is built.
            appBuilder.ApplicationServices = new IsolatedApiServiceProvider(serviceScope.ServiceProvider, hostAppBuilder.ApplicationServices);

            appBuilder.UseServiceVersionHeader();
            appBuilder.UseProblemDetails();

            appBuilder.UseMiddleware<HeadMethodMiddleware>();

            // Caller middleware runs before routing, so it sees requests before an endpoint is
            // selected.
            _configure(appBuilder);

            appBuilder.UseRouting();

            // Placed after UseRouting so authentication and authorization can read the selected
            // endpoint's metadata.
            appBuilder.UseAuthentication();
            appBuilder.UseAuthorization();

            appBuilder.UseEndpoints(endpoints =>
            {
                endpoints.MapControllers();
                // The health check route sits inside the API pipeline, so its URL is relative to
                // the base path.
                endpoints.MapApiHealthChecks();
            });

            // When no endpoint matches, the built pipeline's terminal step answers 404 rather than
            // passing to the outer app.
            return appBuilder.Build();
        }
    }
}
