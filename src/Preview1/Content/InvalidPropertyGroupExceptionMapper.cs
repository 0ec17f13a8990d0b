/*
 * Turns an InvalidPropertyGroupException into a problem response with code InvalidPropertyGroup
 * and status 400 Bad Request, without reading the exception itself.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Cms.Preview1.Problems;

namespace Dalnonix.Cms.Preview1.Content
{
	internal class InvalidPropertyGroupExceptionMapper : ExceptionMapper<InvalidPropertyGroupException>
	{
		public override void MapException(HttpContext context, InvalidPropertyGroupException exception, ProblemDetails problem)
		{
			problem.ProblemCode("InvalidPropertyGroup");
			problem.Status = StatusCodes.Status400BadRequest;
		}
	}
}
