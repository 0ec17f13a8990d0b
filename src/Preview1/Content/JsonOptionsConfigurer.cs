/*
 * When the options system builds the MVC JsonOptions, applies the content-model serializer
 * settings to them, using the injected content type resolver.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using Dalnonix.Cms.Preview1.Content.Models.Json;

namespace Dalnonix.Cms.Preview1.Content
{
	internal class JsonOptionsConfigurer : IConfigureOptions<JsonOptions>
	{
		private readonly IContentTypeResolver _contentTypeResolver;

		public JsonOptionsConfigurer(IContentTypeResolver contentTypeResolver)
		{
			_contentTypeResolver = contentTypeResolver;
		}
		public void Configure(JsonOptions options)
		{
			options.JsonSerializerOptions.ConfigureForContentModels(_contentTypeResolver);
		}
	}
}
