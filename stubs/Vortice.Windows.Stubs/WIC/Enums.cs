// Stands in for the unserved Vortice.WIC package: the WIC enumerations, pixel formats and
// container formats the callers use (values from wincodec.h).
namespace Vortice.WIC;

public enum BitmapCreateCacheOption { NoCache = 0, CacheOnDemand = 1, CacheOnLoad = 2 }

public enum BitmapEncoderCacheOption { InMemory = 0, TempFile = 1, NoCache = 2 }

[Flags]
public enum BitmapLockFlags { Read = 1, Write = 2 }

public static class PixelFormat
{
    public static readonly Guid Format8bppIndexed = new("6fddc324-4e03-4bfe-b185-3d77768dc904");
    public static readonly Guid Format32bppBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc90f");
    public static readonly Guid Format32bppPBGRA = new("6fddc324-4e03-4bfe-b185-3d77768dc910");
    public static readonly Guid Format64bppRGBAHalf = new("6fddc324-4e03-4bfe-b185-3d77768dc93a");
}

public static class ContainerFormat
{
    public static readonly Guid Gif = new("1f8a5601-7d4d-4cbd-9c82-1bc8d4eeb9a5");
    public static readonly Guid Wmp = new("57a37caa-367a-4540-916b-f183c5093a4b");
}
