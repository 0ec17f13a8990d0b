namespace Dalnonix.Cms.Preview1;

public interface IChangeTrackable
{
    DateTimeOffset LastModified { get; }
}

public interface IWritableChangeTrackable : IChangeTrackable
{
    /// <summary>
    /// "new" hides the read-only property with a settable one. A class implementing both interfaces
    /// can back them with a single property.
    /// </summary>
    new DateTimeOffset LastModified { get; set; }
}
