/*
 * Turns an InvalidPropertyFormatException into a problem response with code InvalidPropertyFormat
 * and status 400 Bad Request, without reading the exception itself.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Cms.Preview1.Problems;

namespace Dalnonix.Cms.Preview1.Content
{
	internal class InvalidPropertyFormatExceptionMapper : ExceptionMapper<InvalidPropertyFormatException>
	{
		public override void MapException(HttpContext context, InvalidPropertyFormatException exception, ProblemDetails problem)
		{
			problem.ProblemCode("InvalidPropertyFormat");
			problem.Status = StatusCodes.Status400BadRequest;
		}
	}
}
