/*
 * Reads JSON merge patch bodies as raw text instead of parsing them. The whole body goes into the
 * model's Patch property, along with the serializer options given at construction, and the model
 * does the merge itself. Only types deriving from JsonPatchModel are read. For those, CanRead
 * throws UnsupportedContentTypeException on a missing or different Content-Type instead of
 * returning false, so the request fails rather than falling through to another formatter.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Net.Http.Headers;

namespace Dalnonix.Cms.Preview1.ModelBinding;

/// <summary>
/// Handles serialization of our JSON merge patch models, doesn't parse the JSON however,
/// just reads it as a string into the default constructed instance of the model.
/// </summary>
internal sealed class JsonPatchModelInputFormatter : TextInputFormatter
{
    private static readonly MediaType ApplicationMergePatchJsonMediaType = new MediaType(JsonPatchModel.ContentType);
    private readonly JsonSerializerOptions _serializerOptions;

    public JsonPatchModelInputFormatter(JsonSerializerOptions serializerOptions)
    {
        _serializerOptions = serializerOptions;

        SupportedEncodings.Add(UTF8EncodingWithoutBOM);
        SupportedEncodings.Add(UTF16EncodingLittleEndian);

        // Clearing first leaves merge-patch JSON as the only media type this formatter advertises.
        SupportedMediaTypes.Clear();
        SupportedMediaTypes.Add(MediaTypeHeaderValue.Parse(JsonPatchModel.ContentType));
    }

    /// <inheritdoc />
    public override bool CanRead(InputFormatterContext context)
    {
        if (!CanReadType(context.ModelType))
        {
            return false;
        }

        Microsoft.Extensions.Primitives.StringValues contentType = context.HttpContext.Request.Headers.ContentType;
        if (Microsoft.Extensions.Primitives.StringValues.IsNullOrEmpty(contentType))
        {
            throw new UnsupportedContentTypeException("Merge patch endpoints only support the application/merge-patch+json content type.");
        }

        MediaType contentMediaType = new(contentType);
        // IsSubsetOf accepts extra parameters, so application/merge-patch+json; charset=utf-8
        // matches the parameterless type.
        if (contentMediaType.IsSubsetOf(ApplicationMergePatchJsonMediaType))
        {
            return true;
        }

        throw new UnsupportedContentTypeException("Merge patch endpoints only support the application/merge-patch+json content type.");
    }

    public override async Task<InputFormatterResult> ReadRequestBodyAsync(InputFormatterContext context, Encoding encoding)
    {
        try
        {
            // This needs a public parameterless constructor on the model type; any failure is
            // caught below and recorded in model state.
            object model = Activator.CreateInstance(context.ModelType);

            if (model is JsonPatchModel patchModel)
            {
                using TextReader reader = context.ReaderFactory(context.HttpContext.Request.Body, encoding);
                string request = await reader.ReadToEndAsync();

                if (string.IsNullOrEmpty(request))
                {
                    // An empty body yields NoValue unless empty input is to be treated as the
                    // default. In that case an empty Patch is stored, which
                    // JsonPatchModel<TModel>.ApplyTo treats as nothing to apply.
                    if (!context.TreatEmptyInputAsDefaultValue)
                    {
                        return InputFormatterResult.NoValue();
                    }
                }

                patchModel.Patch = request;
                patchModel.SerializerOptions = _serializerOptions;

                return InputFormatterResult.Success(model);
            }

            // Improbable to happen due to it would be caught in CanRead.
            return InputFormatterResult.Failure();
        }
        catch (Exception exception)
        {
            // Any exception, including a failed body read, becomes a model error keyed by the
            // model name and a Failure result instead of propagating.
            context.ModelState.TryAddModelError(context.ModelName, exception.Message);
            return InputFormatterResult.Failure();
        }
    }

    /// <inheritdoc />
    protected override bool CanReadType(Type type) => typeof(JsonPatchModel).IsAssignableFrom(type);
}
