/*
 * Sets the request body limit to the configured MaxPackageSize for the marked action or
 * controller. It runs as an authorization filter, so it acts before model binding reads the body.
 */
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using Dalnonix.Cms.Preview1.IsolatedApi;
using System;

namespace Dalnonix.Cms.Preview1.Content
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
	internal sealed class PackageSizeLimitAttribute : Attribute, IAuthorizationFilter
	{
		public void OnAuthorization(AuthorizationFilterContext context)
		{
			var options = context.HttpContext.RequestServices.GetRequiredService<HostApplicationOptions<CmsServiceOptions>>().Value;

			var maxRequestBodySizeFeature = context.HttpContext.Features.Get<IHttpMaxRequestBodySizeFeature>();
			// If the server offers no such feature, or the feature is read-only, the limit is left
			// unchanged.
			if (maxRequestBodySizeFeature != null && !maxRequestBodySizeFeature.IsReadOnly)
			{
				maxRequestBodySizeFeature.MaxRequestBodySize = options.MaxPackageSize;
			}
		}
	}
}
