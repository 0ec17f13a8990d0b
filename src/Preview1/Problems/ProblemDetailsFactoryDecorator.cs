/*
 * Wraps the framework's ProblemDetailsFactory and fills in two defaults on the problems it
 * creates. When no instance is given, the instance becomes the request's encoded path and query.
 * When the status is 400 and no code is present, the code becomes InvalidModel. Because it is
 * registered as a decorator, MVC's own problem responses and ProblemDetailsMiddleware both go
 * through it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Dalnonix.Cms.Preview1.Problems
{
    internal sealed class ProblemDetailsFactoryDecorator : ProblemDetailsFactory
    {
        private readonly ProblemDetailsFactory _inner;

        public ProblemDetailsFactoryDecorator(ProblemDetailsFactory inner)
        {
            _inner = inner;
        }

        public override ProblemDetails CreateProblemDetails(HttpContext httpContext, int? statusCode = null, string? title = null, string? type = null, string? detail = null, string? instance = null)
        {
            // A null instance falls back to the encoded path and query. For example, a request to
            // /Jobs/x with no instance gets instance /Jobs/x.
            var problemDetails = _inner.CreateProblemDetails(httpContext, statusCode, title, type, detail, instance ?? httpContext.Request.GetEncodedPathAndQuery());
            SetDefaultDetails(problemDetails);
            return problemDetails;
        }

        public override ValidationProblemDetails CreateValidationProblemDetails(HttpContext httpContext, ModelStateDictionary modelStateDictionary, int? statusCode = null, string? title = null, string? type = null, string? detail = null, string? instance = null)
        {
            var problemDetails = _inner.CreateValidationProblemDetails(httpContext, modelStateDictionary,
                statusCode, title, type, detail, instance ?? httpContext.Request.GetEncodedPathAndQuery());

            SetDefaultDetails(problemDetails);
            return problemDetails;
        }

        private static void SetDefaultDetails(ProblemDetails problemDetails)
        {
            var problemCode = problemDetails.ProblemCode();
            // Only fills in a code when none exists, so a code set earlier is kept. For any status
            // other than 400, passing the empty string makes ProblemCode remove the key, so no
            // code appears.
            if (problemCode is { Length: 0 })
            {
                problemDetails.ProblemCode(problemDetails.Status is 400
                    ? "InvalidModel"
                    : string.Empty);
            }
        }
    }
}
