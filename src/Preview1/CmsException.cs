namespace Dalnonix.Cms.Preview1;

/// <summary>
/// The base of the exceptions that the CMS repositories throw; the problem details middleware maps each to a response.
/// </summary>
public class CmsException : Exception
{
    public CmsException(string message) : base(message) { }

    public CmsException(string message, Exception? innerException) : base(message, innerException) { }
}

/// <summary>
/// Each subclass names one kind of failure and carries only its message, so the mapping to a
/// response depends on the type alone.
/// </summary>
public class AccessDeniedException(string message) : CmsException(message);

public class BreakingChangesException(string message) : CmsException(message);

public class ConflictingDependencyException(string message) : CmsException(message);

public class ConflictingResourceException(string message) : CmsException(message);

public class InvalidResourceOperationException(string message) : CmsException(message);

public class OutdatedResourceException(string message) : CmsException(message);

public class ResourceNotFoundException(string message) : CmsException(message);

public class RestrictedResourceException(string message) : CmsException(message);

public class InvalidContentBaseTypeException(string message) : CmsException(message);

public class InvalidContentTypeException(string message) : CmsException(message);

public class InvalidPropertyFormatException(string message) : CmsException(message);

public class InvalidPropertyGroupException(string message) : CmsException(message);

/// <summary>
/// Thrown when a model is not valid; <see cref="Errors"/> holds the messages by the key of what is wrong.
/// </summary>
public class InvalidModelException : CmsException
{
    public InvalidModelException(string message, Exception? innerException = null) : base(message, innerException) { }

    /// <summary>
    /// Starts empty for every exception; the thrower fills it after construction.
    /// </summary>
    public ModelErrors Errors { get; } = new();

    /// <summary>
    /// Each key collects several messages.
    /// </summary>
    public sealed class ModelErrors : Dictionary<string, List<string>>
    {
        /// <summary>
        /// Appends to an existing key where Dictionary.Add would throw on the duplicate. The base
        /// Add taking a whole list still throws on a duplicate key.
        /// </summary>
        public void Add(string key, string message)
        {
            if (!TryGetValue(key, out var messages))
            {
                this[key] = messages = new List<string>();
            }
            messages.Add(message);
        }
    }
}
