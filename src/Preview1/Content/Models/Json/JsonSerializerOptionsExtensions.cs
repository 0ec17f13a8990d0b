/*
 * Sets up System.Text.Json for the content models. ConfigureForContentModels adds converters that
 * read interface-typed values as their concrete classes and write them by runtime type, adds the
 * page output through ConfigureForPages, and adds a resolver modifier that runs after each
 * ContentItem is deserialized. That hook passes the item to ContentPropertyReader, which looks up
 * the item's content type and replaces raw JsonElement property values with typed ones, going down
 * into component values. The options must be configured before their first use, since
 * System.Text.Json locks options once a serializer call has used them.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using Dalnonix.Cms.Preview1.Content.Models.PropertyDefinitions;

namespace Dalnonix.Cms.Preview1.Content.Models.Json;

public static class JsonSerializerOptionsExtensions
{
    /// <summary>
    /// Configures the JSON of the content models: enums as camelCase strings, pages, interface-typed values written as
    /// their runtime type, and content property values read by the definitions of their content type.
    /// </summary>
    public static JsonSerializerOptions ConfigureForContentModels(this JsonSerializerOptions options, IContentTypeResolver contentTypeResolver)
    {
        options.ConfigureForPages();
        // Lets metadata properties such as $type appear anywhere in an object, not only first.
        options.AllowOutOfOrderMetadataProperties = true;
        // Null members are left out when writing.
        options.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
        options.Converters.Add(new RuntimeTypeConverter<IContentItem, ContentItem>());
        options.Converters.Add(new RuntimeTypeConverter<IContentComponent, ContentComponent>());
        options.Converters.Add(new RuntimeTypeConverter<IContentType, ContentType>());
        // Keeps any resolver already set and falls back to the default one; the modifier only adds
        // a hook for ContentItem.
        options.TypeInfoResolver = (options.TypeInfoResolver ?? new DefaultJsonTypeInfoResolver()).WithAddedModifier(typeInfo =>
        {
            if (typeInfo.Type == typeof(ContentItem))
            {
                // OnDeserialized runs after all members are set, so ContentType is known wherever
                // the JSON places it relative to the properties.
                typeInfo.OnDeserialized = item => new ContentPropertyReader(contentTypeResolver, options).Read((ContentItem)item, ((ContentItem)item).ContentType);
            }
        });
        return options;
    }

    /// <summary>Adds camelCase enums and the JSON of <see cref="IPagedEnumerable{T}"/>, once.</summary>
    public static JsonSerializerOptions ConfigureForPages(this JsonSerializerOptions options)
    {
        // Checking for the factory makes a second call do nothing instead of adding duplicate
        // converters.
        if (!options.Converters.OfType<PageConverterFactory>().Any())
        {
            options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
            options.Converters.Add(new PageConverterFactory());
        }
        return options;
    }

    private sealed class RuntimeTypeConverter<TInterface, TImplementation> : JsonConverter<TInterface>
        where TImplementation : TInterface
    {
        /// <summary>
        /// Reads the JSON as the concrete class and returns it as the interface.
        /// </summary>
        public override TInterface? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => JsonSerializer.Deserialize<TImplementation>(ref reader, options);

        /// <summary>
        /// Serializes by runtime type, so all members of the concrete class are written, not only
        /// the interface's members.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, TInterface value, JsonSerializerOptions options)
            => JsonSerializer.Serialize(writer, value, value!.GetType(), options);
    }

    private sealed class PageConverterFactory : JsonConverterFactory
    {
        /// <summary>
        /// Accepts IPagedEnumerable&lt;T&gt; itself or any type that implements it.
        /// </summary>
        public override bool CanConvert(Type typeToConvert) => PagedItemType(typeToConvert) is not null;

        public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
            => (JsonConverter?)Activator.CreateInstance(typeof(PageConverter<,>).MakeGenericType(typeToConvert, PagedItemType(typeToConvert)!));

        private static Type? PagedItemType(Type type) => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IPagedEnumerable<>)
            ? type.GetGenericArguments()[0]
            : type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IPagedEnumerable<>))?.GetGenericArguments()[0];
    }

    private sealed class PageConverter<TPage, TItem> : JsonConverter<TPage>
        where TPage : IPagedEnumerable<TItem>
    {
        public override TPage Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => throw new NotSupportedException("Reading a page is not supported.");

        public override void Write(Utf8JsonWriter writer, TPage value, JsonSerializerOptions options)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("items");
            // The items are gathered into a list and serialized with the same options, so item
            // converters still apply.
            JsonSerializer.Serialize(writer, value.ToList(), options);
            writer.WriteNumber("pageIndex", value.PageIndex);
            writer.WriteNumber("pageSize", value.PageSize);
            // -1 means the total is unknown, so the field is left out.
            if (value.TotalItemCount != -1)
            {
                writer.WriteNumber("totalItemCount", value.TotalItemCount);
            }
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Turns the JSON values of content properties into the types that their definitions give: string, long, double,
    /// bool, DateTimeOffset, <see cref="ContentComponent"/> and <c>List&lt;IContentComponent&gt;</c>.
    /// A value that does not fit its definition, or has none, stays a <see cref="JsonElement"/> for validation to report.
    /// </summary>
    private sealed class ContentPropertyReader(IContentTypeResolver resolver, JsonSerializerOptions options)
    {
        public void Read(IContentData data, string? contentType)
        {
            // With no known content type, every value stays a JsonElement.
            var type = resolver.Resolve(contentType);
            if (type is null)
            {
                return;
            }

            // Iterates over a snapshot, because the loop writes back into the same dictionary.
            foreach (var (name, value) in data.Properties.ToList())
            {
                // Only JsonElement values that have a definition are converted; other names keep
                // their raw value.
                if (value is JsonElement element && type.Properties.TryGetValue(name, out var definition))
                {
                    data.Properties[name] = ReadValue(element, definition);
                }
            }
        }

        private object ReadValue(JsonElement element, ContentTypeProperty definition)
        {
            switch (definition)
            {
                case StringProperty or UrlProperty when element.ValueKind == JsonValueKind.String:
                    return element.GetString()!;
                case BooleanProperty when element.ValueKind is JsonValueKind.True or JsonValueKind.False:
                    return element.GetBoolean();
                // TryGetInt64 fails for fractions or out-of-range numbers, so 1.5 or 1e30 stays a
                // JsonElement.
                case IntegerProperty when element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var integer):
                    return integer;
                // Any number is accepted, so 3 becomes 3.0.
                case FloatProperty when element.ValueKind == JsonValueKind.Number:
                    return element.GetDouble();
                case DateTimeProperty when element.ValueKind == JsonValueKind.String && element.TryGetDateTimeOffset(out var dateTime):
                    return dateTime;
                case ComponentProperty component when element.ValueKind == JsonValueKind.Object:
                    return ReadComponent(element, component.ContentType);
                // Every element must be an object; a single non-object leaves the whole array as a
                // JsonElement.
                case ComponentListProperty list when element.ValueKind == JsonValueKind.Array
                    && element.EnumerateArray().All(e => e.ValueKind == JsonValueKind.Object):
                    return element.EnumerateArray().Select(e => ReadComponent(e, list.Items.ContentType)).ToList();
                default:
                    return element;
            }
        }

        private IContentComponent ReadComponent(JsonElement element, string? contentType)
        {
            // A contentType in the component's JSON takes precedence; the definition's type fills
            // in only when it is missing, and the component's own properties are then read the
            // same way.
            var component = element.Deserialize<ContentComponent>(options)!;
            component.ContentType ??= contentType;
            Read(component, component.ContentType);
            return component;
        }
    }
}
