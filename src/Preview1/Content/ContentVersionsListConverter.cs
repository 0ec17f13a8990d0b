/*
 * Writes an InternalContentItemListWithContentTypes as one JSON object: the content types, then
 * the page items under "items", then pageIndex, pageSize and, when it is known, totalItemCount.
 * Reading is not supported. Property names go through the serializer's naming policy and fall back
 * to camelCase literals when no policy is set.
 */
using Dalnonix.Cms.Preview1.Content.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Dalnonix.Cms.Preview1.Content;

internal class ContentItemIncludingContentTypesConverter : JsonConverter<InternalContentItemListWithContentTypes>
{
    public override InternalContentItemListWithContentTypes Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        throw new NotSupportedException();
    }

    public override void Write(Utf8JsonWriter writer, InternalContentItemListWithContentTypes value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();

        writer.WritePropertyName(options.PropertyNamingPolicy?.ConvertName(nameof(value.ContentTypes)) ?? "contentTypes");
        JsonSerializer.Serialize(writer, value.ContentTypes, options);

        writer.WritePropertyName(options.PropertyNamingPolicy?.ConvertName("Items") ?? "items");
        writer.WriteStartArray();
        foreach (var version in value.Versions)
        {
            // Each item is serialized with the same options, so any converters registered there
            // apply to content items.
            JsonSerializer.Serialize(writer, version, options);
        }
        writer.WriteEndArray();

        writer.WriteNumber(options.PropertyNamingPolicy?.ConvertName(nameof(value.Versions.PageIndex)) ?? "pageIndex", value.Versions.PageIndex);
        writer.WriteNumber(options.PropertyNamingPolicy?.ConvertName(nameof(value.Versions.PageSize)) ?? "pageSize", value.Versions.PageSize);
        // A TotalItemCount of -1 leaves the field out instead of writing -1.
        if (value.Versions.TotalItemCount != -1)
        {
            writer.WriteNumber(options.PropertyNamingPolicy?.ConvertName(nameof(value.Versions.TotalItemCount)) ?? "totalItemCount", value.Versions.TotalItemCount);
        }
        writer.WriteEndObject();
    }
}
