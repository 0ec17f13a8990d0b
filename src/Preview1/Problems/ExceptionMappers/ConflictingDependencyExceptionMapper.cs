/*
 * Maps ConflictingDependencyException to 400 Bad Request with problem code DependencyConflict.
 * Resource conflicts use 409 instead, so the two stay apart by status as well as by code.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems.ExceptionMappers
{
    internal sealed class ConflictingDependencyExceptionMapper : ExceptionMapper<ConflictingDependencyException>
    {
        public override void MapException(HttpContext context, ConflictingDependencyException exception, ProblemDetails problem)
        {
            problem.ProblemCode("DependencyConflict");
            problem.Status = StatusCodes.Status400BadRequest;
        }
    }
}
