/*
 * Maps InvalidResourceOperationException to 400 Bad Request with problem code InvalidOperation,
 * which keeps it apart from the InvalidModel code used for validation failures.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems.ExceptionMappers
{
    internal sealed class InvalidResourceOperationExceptionMapper : ExceptionMapper<InvalidResourceOperationException>
    {
        public override void MapException(HttpContext context, InvalidResourceOperationException exception, ProblemDetails problem)
        {
            problem.ProblemCode("InvalidOperation");
            problem.Status = StatusCodes.Status400BadRequest;
        }
    }
}
