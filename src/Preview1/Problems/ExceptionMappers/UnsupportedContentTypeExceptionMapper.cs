/*
 * Maps UnsupportedContentTypeException, including the one the merge patch formatter throws for a
 * wrong Content-Type, to a 400 Bad Request problem with the UnsupportedContentType code.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Dalnonix.Cms.Preview1.Problems.ExceptionMappers;

/// <summary>
/// Maps <see cref="UnsupportedContentTypeException"/> to a response.
/// </summary>
internal sealed class UnsupportedContentTypeExceptionMapper : ExceptionMapper<UnsupportedContentTypeException>
{
    /// <inheritdoc />
    public override void MapException(HttpContext context, UnsupportedContentTypeException exception, ProblemDetails problem)
    {
        problem.ProblemCode("UnsupportedContentType");
        problem.Status = StatusCodes.Status400BadRequest;
    }
}
