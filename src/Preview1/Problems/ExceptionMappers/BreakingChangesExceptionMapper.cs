/*
 * Maps BreakingChangesException to 409 Conflict and sets the problem code BreakingChanges in the
 * ProblemDetails extensions, so clients can tell it from other conflicts.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems.ExceptionMappers
{
    internal sealed class BreakingChangesExceptionMapper : ExceptionMapper<BreakingChangesException>
    {
        public override void MapException(HttpContext context, BreakingChangesException exception, ProblemDetails problem)
        {
            problem.ProblemCode("BreakingChanges");
            problem.Status = StatusCodes.Status409Conflict;
        }
    }
}
