using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems
{
    internal interface IExceptionMapper
    {
        bool TryMapException(HttpContext context, Exception exception, ProblemDetails problem);
    }
}
