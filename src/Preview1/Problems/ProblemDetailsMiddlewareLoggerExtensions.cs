/*
 * Defines a source-generated error log entry for requests that end in 500, with the problem detail
 * in the message and the exception attached. Because the enabled check is skipped, the generated
 * method does not test whether the level is enabled.
 */
using System;
using Microsoft.Extensions.Logging;

namespace Dalnonix.Cms.Preview1.Problems
{
    internal static partial class ProblemDetailsMiddlewareLoggerExtensions
    {
        [LoggerMessage(-1, LogLevel.Error, "API call returned 500 Internal Server Error: {Detail}", EventName = "InternalServerError", SkipEnabledCheck = true)]
        public static partial void InternalServerError(this ILogger<ProblemDetailsMiddleware> logger, string? detail, Exception exception);
    }
}
