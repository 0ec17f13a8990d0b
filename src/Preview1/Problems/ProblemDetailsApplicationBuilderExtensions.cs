/*
 * Adds ProblemDetailsMiddleware to the pipeline. It only sees status codes and exceptions from
 * components added after it, so the position of the call matters.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.DependencyInjection;
using Dalnonix.Cms.Preview1.Problems;

namespace Dalnonix.Cms.Preview1.Problems
{
    internal static class ProblemDetailsApplicationBuilderExtensions
    {
        public static IApplicationBuilder UseProblemDetails(this IApplicationBuilder app)
        {
            return app.UseMiddleware<ProblemDetailsMiddleware>();
        }
    }
}
