// Stands in for the unserved Vortice.MediaFoundation package: typed attribute keys (a GUID and the
// type of the value stored under it).
namespace Vortice.MediaFoundation;

public class MediaAttributeKey
{
    public MediaAttributeKey(Guid guid, Type type, string? name = null)
    {
        Guid = guid;
        Type = type;
        Name = name ?? guid.ToString();
    }

    public Guid Guid { get; }

    public Type Type { get; }

    public string Name { get; }

    public override string ToString() => Name;

    public static implicit operator Guid(MediaAttributeKey key) => key.Guid;
}

public class MediaAttributeKey<T> : MediaAttributeKey
{
    public MediaAttributeKey(Guid guid, string? name = null) : base(guid, typeof(T), name) { }

    public MediaAttributeKey(string guid, string? name = null) : this(new Guid(guid), name) { }

    public MediaAttributeKey(MediaAttributeKey key) : this(key.Guid, key.Name) { }
}
