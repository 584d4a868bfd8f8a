namespace GaldaVio.Core;

/// <summary>What the shared drag-to-select area picker is being drawn for.</summary>
internal enum AreaPickerPurpose
{
    /// <summary>A photo or GIF will be taken of the area.</summary>
    Photo,
    /// <summary>A screen recording will be made of the area.</summary>
    Video,
    /// <summary>The area's colours are being read.</summary>
    Pixels
}
