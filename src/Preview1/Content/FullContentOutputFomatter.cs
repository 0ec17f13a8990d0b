/*
 * Serializes content items, and pages of them, together with the content type definitions they
 * use, when the response media type begins with the include-schema vendor type. WriteAsync checks
 * the object: a single IContentItem or an IPagedEnumerable of them is wrapped by a
 * GenerateResultAsync overload, and the wrapper goes to the wrapped default formatter. Anything
 * else goes to that formatter unchanged. Each overload gathers used type keys in a
 * case-insensitive set through the usage collector, lists content types from the repository, and
 * keeps only those whose Key is in the set.
 */
using Microsoft.AspNetCore.Mvc.Formatters;
using Dalnonix.Cms.Preview1.Content.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Dalnonix.Cms.Preview1.Content
{
    internal class FullContentOutputFomatter : IOutputFormatter
	{
		private readonly ContentTypeUsageCollector _contentTypesUsageCollector;
		private readonly IContentTypeRepository _contentTypeRepository;
		private readonly IOutputFormatter _defaultFormatter;

		public FullContentOutputFomatter(ContentTypeUsageCollector contentTypeUsageCollector, IContentTypeRepository contentTypeRepository, IOutputFormatter defaultFormatter)
		{
			_contentTypesUsageCollector = contentTypeUsageCollector;
			_contentTypeRepository = contentTypeRepository;
			_defaultFormatter = defaultFormatter;
		}

		public bool CanWriteResult(OutputFormatterCanWriteContext context)
		{
			// StartsWith with ordinal ignore-case lets a media type that carries parameters, such
			// as a charset suffix, still match.
			return context.ContentType.StartsWith("application/vnd.dalnonix.cms.preview1.includeSchema+json", StringComparison.OrdinalIgnoreCase);
		}

		public async Task WriteAsync(OutputFormatterWriteContext context)
		{
			if (context.Object is IContentItem item)
			{
				var enrichedItem = await GenerateResultAsync(item);
				// A new write context is needed because both the object and its runtime type
				// changed; the old context still describes the unwrapped item.
				await _defaultFormatter.WriteAsync(new OutputFormatterWriteContext(context.HttpContext, context.WriterFactory, enrichedItem.GetType(), enrichedItem));
			}
			else if (context.Object is IPagedEnumerable<IContentItem> items)
			{
				var enrichedItem = await GenerateResultAsync(items);
				await _defaultFormatter.WriteAsync(new OutputFormatterWriteContext(context.HttpContext, context.WriterFactory, enrichedItem.GetType(), enrichedItem));
			}
			else
			{
				await _defaultFormatter.WriteAsync(context);
			}
		}

		private async Task<InternalContentItemWithContentTypes> GenerateResultAsync(IContentItem version)
		{
			var usedContentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			await _contentTypesUsageCollector.AddUsedContentTypesAsync(version, usedContentTypes);

			var contentTypes = await _contentTypeRepository.ListAsync(new ListContentTypeOptions { Sources = new[] { "*" }, PageSize = 10_000 });

			return new InternalContentItemWithContentTypes(contentTypes.Where(c => usedContentTypes.Contains(c.Key)).ToArray(), version);
		}

		private async Task<InternalContentItemListWithContentTypes> GenerateResultAsync(IPagedEnumerable<IContentItem> versions)
		{
			var usedContentTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var version in versions)
			{
				await _contentTypesUsageCollector.AddUsedContentTypesAsync(version, usedContentTypes);
			}

			var contentTypes = await _contentTypeRepository.ListAsync(new ListContentTypeOptions { Sources = new[] { "*" }, PageSize = 10_000 });
			// The same paged sequence walked above is handed to the wrapper, so the serializer
			// enumerates it again.
			return new InternalContentItemListWithContentTypes(contentTypes.Where(c => usedContentTypes.Contains(c.Key)).ToArray(), versions);
		}
	}
}
