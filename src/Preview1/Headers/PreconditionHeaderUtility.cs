/*
 * Translates the request's If-Match or If-Unmodified-Since header into the LastModified value of a
 * writable change-trackable object, for the write to check against. Requests with an unusable
 * precondition get an OutdatedResourceException. It also decides whether a request's headers
 * permit creating a resource.
 */
using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Headers;
using Microsoft.Extensions.Primitives;
using Microsoft.Net.Http.Headers;

namespace Dalnonix.Cms.Preview1.Headers
{
    internal static class PreconditionHeaderUtility
    {
        internal const string OutdatedResourceMessage = "The provided precondition did not match any resource";
        private const string IfMatchKey = "If-Match";

        public static void ProcessPreconditionHeaders(HttpContext context, IWritableChangeTrackable changeTrackable, DateTimeOffset? defaultTimestamp = null)
        {
            RequestHeaders requestHeaders = context.Request.GetTypedHeaders();
            // The raw header is checked because the typed IfMatch list is empty both when the
            // header is missing and when it does not parse. A present but unparsable header is
            // rejected.
            if (context.Request.Headers.ContainsKey(IfMatchKey))
            {
                if (requestHeaders.IfMatch.Count == 0)
                {
                    throw new OutdatedResourceException(OutdatedResourceMessage);
                }

                // Only the first listed tag is used; any further tags are ignored.
                var entityTag = requestHeaders.IfMatch[0];
                if (entityTag.Equals(EntityTagHeaderValue.Any))
                {
                    ClearTimestamp(changeTrackable, defaultTimestamp);
                }
                else if (entityTag.IsWeak is false && entityTag.Tag is var etag && Dalnonix.Cms.Headers.EntityTagUtility.TryParse(etag.Value, out var timestamp))
                {
                    changeTrackable.LastModified = timestamp;
                }
                else
                {
                    throw new OutdatedResourceException(OutdatedResourceMessage);
                }
            }
            else if (requestHeaders.IfUnmodifiedSince is {} unmodifiedSince)
            {
                changeTrackable.LastModified = unmodifiedSince;
            }
            else
            {
                ClearTimestamp(changeTrackable, defaultTimestamp);
            }
        }

        public static bool PreconditionsAllowsCreate(this HttpContext context)
        {
            var requestHeaders = context.Request.GetTypedHeaders();
            // Returns false only when If-Match holds exactly one value and that value is the "*"
            // tag. Any other combination, including no If-Match at all, allows creation.
            return requestHeaders.IfMatch.Count != 1 || requestHeaders.IfMatch[0] != EntityTagHeaderValue.Any;
        }

        /// <summary>
        /// MinValue is the "no timestamp" value here, used when the caller supplies no default.
        /// </summary>
        private static void ClearTimestamp(IWritableChangeTrackable changeTrackable, DateTimeOffset? defaultTimestamp) =>
            changeTrackable.LastModified = defaultTimestamp ?? DateTimeOffset.MinValue;
    }
}
