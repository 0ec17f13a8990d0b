/*
 * Maps AccessDeniedException to 403 Forbidden and leaves the title, detail and any code already on
 * the problem unchanged.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems.ExceptionMappers
{
    internal sealed class AccessDeniedExceptionMapper : ExceptionMapper<AccessDeniedException>
    {
        public override void MapException(HttpContext context, AccessDeniedException exception, ProblemDetails problem)
        {
            problem.Status = StatusCodes.Status403Forbidden;
        }
    }
}
