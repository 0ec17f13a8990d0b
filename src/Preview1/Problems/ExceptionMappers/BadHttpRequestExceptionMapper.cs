/*
 * Maps BadHttpRequestException to a problem that carries the exception's own status code and
 * message, so the response keeps the status the framework chose.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems.ExceptionMappers
{
    internal sealed class BadHttpRequestExceptionMapper : ExceptionMapper<BadHttpRequestException>
    {
        public override void MapException(HttpContext context, BadHttpRequestException exception, ProblemDetails problem)
        {
            problem.Status = exception.StatusCode;
            problem.Detail = exception.Message;
        }
    }
}
