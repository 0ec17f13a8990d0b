/*
 * Splits jobs registration into two halves: API-side setup that adjusts MVC's System.Text.Json
 * options for the job models, and host-side setup that registers the jobs services from the shared
 * CMS library.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Dalnonix.Cms.DependencyInjection;
using Dalnonix.Cms.Preview1.Jobs;
using Dalnonix.Cms.Preview1.Jobs.Models;
using Dalnonix.Cms.Preview1.Jobs.Models.Json;

namespace Dalnonix.Cms.Preview1.Jobs
{
    internal static class JobsServiceCollectionExtensions
    {
        public static IServiceCollection AddJobsApiServices(this IServiceCollection services)
        {
            // Configure defers the change until JsonOptions is first resolved, so it also applies
            // when this runs before MVC is added.
            services.Configure<JsonOptions>(jsonOptions => jsonOptions.JsonSerializerOptions.ConfigureForJobsModels());
            return services;
        }

        public static IServiceCollection AddJobsHostServices(this IServiceCollection services)
        {
            services.AddDalnonixCmsJobsOnEPiServerPreview1();
            return services;
        }
    }
}
