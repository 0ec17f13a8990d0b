/*
 * Turns an InvalidContentBaseTypeException into a problem response with code InvalidBaseType and
 * status 400 Bad Request, without reading the exception itself.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Dalnonix.Cms.Preview1.Problems;

namespace Dalnonix.Cms.Preview1.Content
{
	internal class InvalidContentBaseTypeExceptionMapper : ExceptionMapper<InvalidContentBaseTypeException>
	{
		public override void MapException(HttpContext context, InvalidContentBaseTypeException exception, ProblemDetails problem)
		{
			problem.ProblemCode("InvalidBaseType");
			problem.Status = StatusCodes.Status400BadRequest;
		}
	}
}
