using System.Text.Json;

namespace Dalnonix.Cms.Preview1.ModelBinding;

/// <summary>
/// Defines the base class for all JSON merge patch models. Can be used to check if a type is a JSON merge patch model, for example on validators.
/// </summary>
internal abstract class JsonPatchModel
{
    /// <summary>
    /// The expected content type of accepted models.
    /// </summary>
    public const string ContentType = "application/merge-patch+json";

    /// <summary>
    /// The JSON format of the update.
    /// </summary>
    public string Patch { get; set; }

    /// <summary>
    /// The serialization options to use when serializing and deserializing.
    /// </summary>
    internal JsonSerializerOptions SerializerOptions { get; set; }
}
