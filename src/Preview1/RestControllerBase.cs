/*
 * Base class for API controllers that require an authorized caller. Its helpers build problem
 * details through the MVC factory and add the given value as a "code" extension member alongside
 * the standard fields.
 */
namespace Dalnonix.Cms.Preview1;

using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

[Authorize]
[ApiController]
internal abstract class RestControllerBase : ControllerBase
{
    protected RestControllerBase()
    {
    }

    /// <summary>
    /// NonAction stops these public helpers from being routed as endpoints.
    /// </summary>
    [NonAction]
    public virtual ObjectResult ProblemCode(string problemCode, string? title = default, string? detail = default, int statusCode = StatusCodes.Status400BadRequest)
    {
        var details = ProblemDetailsFactory.CreateProblemDetails(HttpContext, statusCode: statusCode, title: title, detail: detail);
        details.Extensions["code"] = problemCode;
        // The response status comes from the built details, which the factory fills from
        // statusCode (400 by default).
        return new ObjectResult(details) { StatusCode = details.Status };
    }

    [NonAction]
    public virtual ActionResult ValidationProblemCode(string problemCode, string? title = default, string? detail = default, int statusCode = StatusCodes.Status400BadRequest, ModelStateDictionary? modelStateDictionary = default)
    {
        // When no dictionary is passed, the controller's own model state supplies the field
        // errors.
        ModelStateDictionary stateDictionary = modelStateDictionary ?? ModelState;
        var details = ProblemDetailsFactory.CreateValidationProblemDetails(HttpContext, stateDictionary, statusCode: statusCode, title: title, detail: detail);
        details.Extensions["code"] = problemCode;
        return new ObjectResult(details) { StatusCode = details.Status };
    }
}
