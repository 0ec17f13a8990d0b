/*
 * Turns an InvalidContentTypeException into a problem response with code InvalidContentType and
 * status 400 Bad Request, without reading the exception itself.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Cms.Preview1.Problems;

namespace Dalnonix.Cms.Preview1.Content
{
	internal class InvalidContentTypeExceptionMapper : ExceptionMapper<InvalidContentTypeException>
	{
		public override void MapException(HttpContext context, InvalidContentTypeException exception, ProblemDetails problem)
		{
			problem.ProblemCode("InvalidContentType");
			problem.Status = StatusCodes.Status400BadRequest;
		}
	}
}
