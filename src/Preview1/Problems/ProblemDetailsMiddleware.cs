/*
 * Turns error statuses and unhandled exceptions from later middleware into
 * application/problem+json responses. After the rest of the pipeline runs, a 4xx or 5xx status on
 * a response that has not started gets a problem body from the factory. A thrown exception is
 * captured, exposed through the exception handler features, given a status and code by
 * ExceptionMapper, and written the same way. An InvalidModelException becomes a
 * ValidationProblemDetails with errors for each field. Responses that have already started are
 * left alone, and their exceptions are rethrown.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Infrastructure;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Cms.Preview1.Problems
{
    internal sealed class ProblemDetailsMiddleware
    {
        /// <summary>
        /// Added to each written result so that the executor formats the body with the problem
        /// media type.
        /// </summary>
        private const string MediaType = "application/problem+json";
        /// <summary>
        /// Shared placeholders, because ActionContext needs route data and an action descriptor
        /// even when no MVC action ran.
        /// </summary>
        private static readonly RouteData EmptyRouteData = new();
        private static readonly ActionDescriptor EmptyActionDescriptor = new();

        private readonly RequestDelegate _next;
        private readonly ProblemDetailsFactory _problemDetailsFactory;
        private readonly ExceptionMapper _exceptionMapper;
        private readonly IActionResultExecutor<ObjectResult> _executor;
        private readonly ILogger<ProblemDetailsMiddleware> _logger;

        public ProblemDetailsMiddleware(RequestDelegate next, ProblemDetailsFactory problemDetailsFactory,
            ExceptionMapper exceptionMapper, IActionResultExecutor<ObjectResult> executor,
            ILogger<ProblemDetailsMiddleware> logger)
        {
            _next = next;
            _problemDetailsFactory = problemDetailsFactory;
            _exceptionMapper = exceptionMapper;
            _executor = executor;
            _logger = logger;
        }

        public async Task Invoke(HttpContext context)
        {
            ExceptionDispatchInfo? exceptionDispatchInfo = null;
            try
            {
                await _next(context);

                var statusCode = context.Response.StatusCode;
                // Only 400–599 counts as a problem. For example, a controller's NotFound() leaves
                // status 404 with no body, and this turns it into a problem document with status
                // 404.
                if (statusCode is >= 400 and < 600)
                    await HandleProblem(context);
            }
            catch (Exception ex)
            {
                // The exception is captured and handled after the catch block, and
                // ExceptionDispatchInfo keeps the original stack trace if HandleException has to
                // rethrow.
                exceptionDispatchInfo = ExceptionDispatchInfo.Capture(ex);
            }

            if (exceptionDispatchInfo is not null)
                await HandleException(context, exceptionDispatchInfo);
        }

        private async Task HandleProblem(HttpContext context)
        {
            // Ignore if response is already sent
            if (context.Response.HasStarted)
                return;

            // Passes the status the endpoint set so that the body matches it. The decorator then
            // adds InvalidModel only when that status is 400.
            var problemDetails = _problemDetailsFactory.CreateProblemDetails(context,
                context.Response.StatusCode, null, null, null, context.Request.GetEncodedPathAndQuery());

            await WriteProblemDetails(context, problemDetails);
        }

        private async Task HandleException(HttpContext context, ExceptionDispatchInfo exceptionDispatchInfo)
        {
            // We can't do anything if the response has already started, just abort.
            if (context.Response.HasStarted)
                exceptionDispatchInfo.Throw();

            var exception = exceptionDispatchInfo.SourceException;

            // Add ExceptionHandlerFeature so error page // diagnostics could capture it.
            var feature = new ExceptionHandlerFeature
            {
                Path = context.Request.GetEncodedPathAndQuery(),
                Error = exception,
            };
            // Both feature interfaces are set to the same object, so anything reading either one
            // finds the same exception and path.
            context.Features.Set<IExceptionHandlerPathFeature>(feature);
            context.Features.Set<IExceptionHandlerFeature>(feature);

            if (exception is InvalidModelException invalidModel)
            {
                var modelStateDictionary = new ModelStateDictionary();

                // A key can carry several messages, and each one is added under that key. For
                // example, Name with messages a and b gives two errors for Name.
                foreach (var keyValuePair in invalidModel.Errors)
                {
                    foreach (var errorMessage in keyValuePair.Value)
                    {
                        modelStateDictionary.AddModelError(keyValuePair.Key, errorMessage);
                    }
                }

                // Status is left null so that the inner factory uses its validation default, which
                // is 400 in the framework's default factory. That default also makes the decorator
                // add InvalidModel. The exception message becomes the detail.
                var validationProblemDetails = _problemDetailsFactory.CreateValidationProblemDetails(context,
                    modelStateDictionary, null, null, null, invalidModel.Message, feature.Path);

                // Mappers still run here, so a mapper registered for this exception type can
                // override the status or the code.
                _exceptionMapper.MapException(context, invalidModel, validationProblemDetails);
                await WriteProblemDetails(context, validationProblemDetails);
            }
            else
            {
                // Starts from 500 with the exception message as detail. A matching mapper then
                // overwrites the status and code, and an exception no mapper matches stays at 500.
                var problemDetails = _problemDetailsFactory.CreateProblemDetails(context, StatusCodes.Status500InternalServerError,
                    null, null, exception.Message, feature.Path);

                _exceptionMapper.MapException(context, exception, problemDetails);
                // Only problems still at 500 after mapping are logged as errors. For example,
                // AccessDeniedException becomes 403 and is not logged.
                if ((problemDetails.Status ?? context.Response.StatusCode) is 500)
                {
                    _logger.InternalServerError(problemDetails.Detail, exception);
                }

                await WriteProblemDetails(context, problemDetails);
            }
        }

        private async Task WriteProblemDetails(HttpContext context, ProblemDetails problemDetails)
        {
            var routeData = context.GetRouteData() ?? EmptyRouteData;
            var actionContext = new ActionContext(context, routeData, EmptyActionDescriptor);
            // The problem's status takes priority over the response's current status, so the
            // status code that is written follows the mapper's choice.
            var result = new ObjectResult(problemDetails) { StatusCode = problemDetails.Status ?? context.Response.StatusCode };
            result.ContentTypes.Add(MediaType);

            await _executor.ExecuteAsync(actionContext, result);
            // Completes the response straight after writing, so the problem document is flushed as
            // the final body.
            await context.Response.CompleteAsync();
        }
    }
}
