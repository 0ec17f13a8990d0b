/*
 * Turns a NotSupportedException into a 400 Bad Request problem with the InvalidModel code,
 * whatever the exception's message says.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems.ExceptionMappers;

/// <summary>
/// Maps <see cref="NotSupportedException"/> to a response.
/// </summary>
internal sealed class NotSupportedExceptionMapper : ExceptionMapper<NotSupportedException>
{
    /// <inheritdoc />
    public override void MapException(HttpContext context, NotSupportedException exception, ProblemDetails problem)
    {
        problem.ProblemCode("InvalidModel");
        problem.Status = StatusCodes.Status400BadRequest;
    }
}
