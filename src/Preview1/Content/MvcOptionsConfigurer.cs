/*
 * Appends a FullContentOutputFomatter to the MVC output formatters, giving it the usage collector,
 * the repository and the first registered SystemTextJsonOutputFormatter as its fallback writer.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.Extensions.Options;
using System.Linq;

namespace Dalnonix.Cms.Preview1.Content
{
	internal class MvcOptionsConfigurer : IConfigureOptions<MvcOptions>
	{
		private readonly ContentTypeUsageCollector _contentTypeUsageCollector;
		private readonly IContentTypeRepository _contentTypeRepository;

		public MvcOptionsConfigurer(ContentTypeUsageCollector contentTypeUsageCollector, IContentTypeRepository contentTypeRepository)
		{
			_contentTypeUsageCollector = contentTypeUsageCollector;
			_contentTypeRepository = contentTypeRepository;
		}

		public void Configure(MvcOptions options)
		{
			// First throws if no System.Text.Json formatter is registered yet, so this must run
			// after MVC adds its JSON formatter.
			var defaultFormatter = options.OutputFormatters.OfType<SystemTextJsonOutputFormatter>().First();
			options.OutputFormatters.Add(new FullContentOutputFomatter(_contentTypeUsageCollector, _contentTypeRepository, defaultFormatter));
		}
	}
}
