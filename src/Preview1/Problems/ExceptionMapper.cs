/*
 * Hands an exception to the first registered IExceptionMapper that accepts it, and that mapper
 * fills in the given ProblemDetails in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Dalnonix.Cms.Preview1.Problems
{
    internal sealed class ExceptionMapper
    {
        private readonly List<IExceptionMapper> _handlers;

        public ExceptionMapper(IEnumerable<IExceptionMapper> handlers)
        {
            // The list is reversed so the mapper registered last is tried first, which lets later
            // registrations override earlier ones for the same exception.
            _handlers = handlers.Reverse().ToList();
        }

        public void MapException(HttpContext context, Exception exception, ProblemDetails problem)
        {
            foreach (var handler in _handlers)
            {
                if (handler.TryMapException(context, exception, problem))
                {
                    // Stops at the first match. If no mapper matches, the problem stays exactly as
                    // the caller created it.
                    break;
                }
            }
        }
    }
}
