/*
 * Base for typed mappers. It does the runtime type test so that subclasses only handle their own
 * exception type.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems
{
    internal abstract class ExceptionMapper<TException> : IExceptionMapper
            where TException : Exception
    {
        public abstract void MapException(HttpContext context, TException exception, ProblemDetails problem);

        public bool TryMapException(HttpContext context, Exception exception, ProblemDetails problem)
        {
            // The is test also matches derived exception types, so a mapper for a base type
            // catches its subclasses too.
            if (exception is TException match)
            {
                MapException(context, match, problem);
                return true;
            }

            return false;
        }
    }
}
