// Stands in for the unserved Vortice.MediaFoundation package: typed attribute keys (a GUID and the
// type of the value stored under it).
namespace Vortice.MediaFoundation;

public class MediaAttributeKey
{
    public MediaAttributeKey(Guid guid)
    {
        Guid = guid;
    }

    public Guid Guid { get; }

    public static implicit operator Guid(MediaAttributeKey key) => key.Guid;
}

public class MediaAttributeKey<T> : MediaAttributeKey
{
    public MediaAttributeKey(Guid guid) : base(guid) { }

    public MediaAttributeKey(string guid) : this(new Guid(guid)) { }

    public MediaAttributeKey(MediaAttributeKey key) : this(key.Guid) { }
}
