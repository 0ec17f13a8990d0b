/*
 * Registers the exception-to-problem mapping: the dispatching ExceptionMapper, one singleton for
 * each mapper below, and the decorator around ProblemDetailsFactory. Because the dispatcher
 * reverses the order in which mappers are enumerated, any mapper added later through
 * AddExceptionMapper is consulted before these.
 */
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Dalnonix.Cms.DependencyInjection;
using Dalnonix.Cms.Preview1.Problems.ExceptionMappers;

namespace Dalnonix.Cms.Preview1.Problems
{
    internal static class ProblemDetailsServiceCollectionExtensions
    {
        internal static IServiceCollection AddProblemDetailsExceptionMappers(this IServiceCollection services)
        {
            // TryAdd keeps any ExceptionMapper that was registered before this call.
            services.TryAddSingleton<ExceptionMapper>();

            // Registration order only matters when two mappers accept the same exception, because
            // the dispatcher tries them from last to first.
            services.AddExceptionMapper<AccessDeniedExceptionMapper>();
            services.AddExceptionMapper<ConflictingResourceExceptionMapper>();
            services.AddExceptionMapper<ConflictingDependencyExceptionMapper>();
            services.AddExceptionMapper<ResourceNotFoundExceptionMapper>();
            services.AddExceptionMapper<OutdatedResourceExceptionMapper>();
            services.AddExceptionMapper<RestrictedResourceExceptionMapper>();
            services.AddExceptionMapper<InvalidResourceOperationExceptionMapper>();
            services.AddExceptionMapper<UnsupportedContentTypeExceptionMapper>();
            services.AddExceptionMapper<NotSupportedExceptionMapper>();
            services.AddExceptionMapper<BreakingChangesExceptionMapper>();
            services.AddExceptionMapper<BadHttpRequestExceptionMapper>();

            return services.Decorate<ProblemDetailsFactory, ProblemDetailsFactoryDecorator>();
        }

        /// <summary>
        /// Registers a singleton service of type <see cref="IExceptionMapper" /> with the specified <paramref name="services" />.
        /// </summary>
        /// <typeparam name="THandler">The exception handler type to register.</typeparam>
        public static IServiceCollection AddExceptionMapper<THandler>(this IServiceCollection services)
            where THandler : class, IExceptionMapper
        {
            // TryAddEnumerable skips a descriptor with the same implementation type, so calling
            // this twice for one mapper registers it only once.
            services.TryAddEnumerable(ServiceDescriptor.Singleton<IExceptionMapper, THandler>());
            return services;
        }
    }
}
