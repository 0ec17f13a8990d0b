using System;
using System.Buffers;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Dalnonix.Cms.Preview1.ModelBinding;

/// <summary>
/// Used in all endpoints that accept merge patches.
/// </summary>
/// <typeparam name="TModel">The model type to handle JSON patch for. Should match the targeted content type, display channel or similar.</typeparam>
internal sealed class JsonPatchModel<TModel> : JsonPatchModel
    where TModel : class
{
    /// <summary>
    /// Applies the patch to the target. When the target is null, nothing happens. When the patch is empty, nothing happens.
    /// When it throws, the target is in an undefined state. Throws <see cref="InvalidModelException"/> when something in the patch is wrong with the target model
    /// or the final validated model isn't valid.
    /// Throws <see cref="InvalidOperationException"/> when serialization of <typeparamref name="TModel"/> fails.
    /// </summary>
    /// <param name="target">The target model that the patch should be applied to.</param>
    public void ApplyTo(ref TModel target)
    {
        // Shorthand for patching a target of exactly TModel.
        ApplyTo<TModel>(ref target);
    }

    /// <summary>
    /// Applies the patch to the target. When the target is null, nothing happens. When the patch is empty, nothing happens.
    /// Is allowed to remove properties expected from the target model.
    /// When it throws, the target is in an undefined state. Throws <see cref="InvalidModelException"/> when something in the patch is wrong with the target model.
    /// Throw <see cref="InvalidOperationException"/> when serialization of <typeparamref name="TModel"/> fails.
    /// </summary>
    /// <typeparam name="TTargetModel">A model type that the patch should be applied to. The type must derive from <typeparamref name="TModel"/></typeparam>
    /// <param name="target">The target model that the patch should be applied to.</param>
    public void ApplyTo<TTargetModel>(ref TTargetModel target)
        where TTargetModel : class
    {
        ArgumentNullException.ThrowIfNull(target);

        // A null or empty patch leaves the target untouched and skips serialization entirely.
        if (string.IsNullOrEmpty(Patch))
        {
            return;
        }

        string current;
        try
        {
            // The target is round-tripped through JSON text with the same options used to read the
            // result back, so names and converters line up.
            current = JsonSerializer.Serialize(target, SerializerOptions);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            // An InvalidOperationException passes through unchanged. Anything else is wrapped, so
            // callers see one exception type for a serialization failure.
            throw new InvalidOperationException($"The target {typeof(TTargetModel)} is not serializable.", ex);
        }

        string newJsonModel;
        try
        {
            // A malformed patch or a root kind mismatch surfaces as JsonException and becomes an
            // InvalidModelException. A scalar target root raises InvalidOperationException.
            newJsonModel = MergeJson(current, Patch);
        }
        catch (JsonException ex)
        {
            throw WrapJsonException(ex);
        }
        catch (Exception ex) when (ex is not InvalidOperationException)
        {
            throw new InvalidOperationException("Applying the patch on the target failed.", ex);
        }

        if (string.IsNullOrEmpty(newJsonModel))
        {
            return;
        }

        try
        {
            // Deserializing creates a new instance and replaces the caller's reference rather than
            // mutating it, which is why target is passed by ref.
            target = JsonSerializer.Deserialize<TTargetModel>(newJsonModel, SerializerOptions);

        }
        catch (JsonException ex)
        {
            throw WrapJsonException(ex);
        }
        catch (Exception ex) when (ex is not InvalidModelException)
        {
            // An InvalidModelException from converters passes through. Other failures, including
            // InvalidOperationException, are wrapped.
            throw new InvalidOperationException("Applying the patch to the target failed.", ex);
        }
    }
    /// <summary>
    /// Objects merge recursively and arrays are replaced whole. Example: target {"a":1,"b":[1,2]}
    /// with patch {"b":[3],"c":2} gives {"a":1,"b":[3],"c":2}.
    /// </summary>
    private static string MergeJson(string target, string patch)
    {
        ArrayBufferWriter<byte> buffer = new ArrayBufferWriter<byte>();

        using JsonDocument targetDocument = JsonDocument.Parse(target);

        using JsonDocument patchDocument = JsonDocument.Parse(patch);

        using (Utf8JsonWriter writer = new Utf8JsonWriter(buffer))
        {
            // Only object or array roots can be patched.
            if (targetDocument.RootElement.ValueKind is not (JsonValueKind.Object or JsonValueKind.Array))
            {
                throw new InvalidOperationException($"The target JSON did not start with an Object or Array. Instead it started with {targetDocument.RootElement.ValueKind}.");
            }

            // Both roots must be the same kind. An object target with an array patch is a
            // JsonException, reported as a model error.
            if (TargetMatchesPatchValueKind(targetDocument.RootElement, patchDocument.RootElement, JsonValueKind.Object))
            {
                PatchObject(writer, targetDocument.RootElement, patchDocument.RootElement);
            }
            else if (TargetMatchesPatchValueKind(targetDocument.RootElement, patchDocument.RootElement, JsonValueKind.Array))
            {
                ReplaceArray(writer, patchDocument.RootElement);
            }
            else
            {
                throw new JsonException($"The patch target JSON did not start with an {targetDocument.RootElement.ValueKind}. Instead it started with {patchDocument.RootElement.ValueKind}.");
            }
        }

        return Encoding.UTF8.GetString(buffer.WrittenSpan);
    }

    private static void PatchObject(Utf8JsonWriter writer, JsonElement target, JsonElement patch)
    {
        writer.WriteStartObject();

        // Copy old values
        foreach (JsonProperty property in target.EnumerateObject())
        {
            if (TryGetProperty(patch, property.Name, out JsonElement newValue))
            {
                JsonElement oldValue = property.Value;
                // The property keeps the target's casing even when the patch spells it
                // differently.
                writer.WritePropertyName(property.Name);

                // A patch value of {} does not merge. It falls through and replaces the old object
                // with an empty one.
                if (TargetMatchesPatchValueKind(oldValue, newValue, JsonValueKind.Object) && newValue.EnumerateObject().Any())
                {
                    PatchObject(writer, oldValue, newValue);
                }
                else if (TargetMatchesPatchValueKind(oldValue, newValue, JsonValueKind.Array))
                {
                    ReplaceArray(writer, newValue);
                }
                else
                {
                    // Covers kind changes and null. A null in the patch for an existing property
                    // is written as null; the property is not removed.
                    newValue.WriteTo(writer);
                }
            }
            else
            {
                // Properties absent from the patch are copied as they are.
                property.WriteTo(writer);
            }
        }

        // Add new values
        foreach (JsonProperty property in patch.EnumerateObject())
        {
            // The match is case-insensitive, so a patch key that differs from a target key only in
            // case is not added a second time.
            if (!TryGetProperty(target, property.Name, out _))
            {
                JsonElement val = property.Value;

                // Skips property if its value is null
                if (val.ValueKind == JsonValueKind.Null)
                {
                    // A null for a property the target lacks adds nothing.
                    continue;
                }

                property.WriteTo(writer);
            }
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Arrays are never merged element by element. The patch array becomes the value.
    /// </summary>
    private static void ReplaceArray(Utf8JsonWriter writer, JsonElement patch)
    {
        writer.WriteStartArray();

        foreach (JsonElement item in patch.EnumerateArray())
        {
            item.WriteTo(writer);
        }

        writer.WriteEndArray();
    }

    /// <summary>
    /// Because casing doesn't matter in a JSON payload, we need to find the last json property in the patch, we use the last as it's what the
    /// Json <see langword="object"/> should use as its value.
    /// </summary>
    /// <param name="element">The JSON root element that holds our property.</param>
    /// <param name="propertyName">The property we try to get a value from.</param>
    /// <param name="value">The value stored deep in the json property.</param>
    private static bool TryGetProperty(JsonElement element, string propertyName, out JsonElement value)
    {
        value = default;
        // The last match wins, so {"Name":1,"name":2} resolves to 2.
        JsonProperty lastProperty =
            element
                .EnumerateObject()
                .LastOrDefault(x => x.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));

        // A default JsonProperty has an Undefined value kind, which is how "no match" is detected.
        if (lastProperty.Value.ValueKind != JsonValueKind.Undefined)
        {
            value = lastProperty.Value;
            return true;
        }

        return false;
    }

    private static bool TargetMatchesPatchValueKind(JsonElement target, JsonElement patch, JsonValueKind kind)
        => target.ValueKind == kind && patch.ValueKind == kind;

    private static InvalidModelException WrapJsonException(JsonException ex)
    {
        // Path may be null when the error has no location; "$" then points at the root.
        string path = ex.Path ?? "$";
        // A JSON null read into a non-nullable value is reported as a not-nullable error at that
        // path instead of the raw reader message.
        if (ex.InnerException is InvalidOperationException inner
            && inner.Message.StartsWith("Cannot get the value of a token type 'Null' as a", StringComparison.OrdinalIgnoreCase))
        {
            InvalidModelException nullable = new InvalidModelException("The patch is not formatted correctly.", ex);
            nullable.Errors.Add(path, $"'{path}' is not nullable.");
            return nullable;
        }

        InvalidModelException model = new InvalidModelException("The patch is not formatted correctly.", ex);
        model.Errors.Add(path, ex.Message);
        return model;
    }
}
