// Stands in for the unserved Vortice.DirectWrite package: the DWRITE structures the callers read
// (layouts from dwrite.h).
using System.Runtime.InteropServices;

namespace Vortice.DirectWrite;

[StructLayout(LayoutKind.Sequential)]
public struct FontMetrics
{
    public ushort DesignUnitsPerEm;
    public ushort Ascent;
    public ushort Descent;
    public short LineGap;
    public ushort CapHeight;
    public ushort XHeight;
    public short UnderlinePosition;
    public ushort UnderlineThickness;
    public short StrikethroughPosition;
    public ushort StrikethroughThickness;
}

[StructLayout(LayoutKind.Sequential)]
public struct LineMetrics
{
    public uint Length;
    public uint TrailingWhitespaceLength;
    public uint NewlineLength;
    public float Height;
    public float Baseline;
    /// <summary>
    /// Private here, so no IsTrimmed member, unlike Vortice's LineMetrics.
    /// </summary>
    private int _isTrimmed;
}

[StructLayout(LayoutKind.Sequential)]
public struct TextMetrics
{
    public float Left;
    public float Top;
    public float Width;
    public float WidthIncludingTrailingWhitespace;
    public float Height;
    public float LayoutWidth;
    public float LayoutHeight;
    public uint MaxBidiReorderingDepth;
    public uint LineCount;
}

[StructLayout(LayoutKind.Sequential)]
public struct HitTestMetrics
{
    public uint TextPosition;
    public uint Length;
    public float Left;
    public float Top;
    public float Width;
    public float Height;
    public uint BidiLevel;
    /// <summary>
    /// Private here, as is the next field, so no IsText or IsTrimmed, unlike Vortice's
    /// HitTestMetrics.
    /// </summary>
    private int _isText;
    private int _isTrimmed;
}

[StructLayout(LayoutKind.Sequential)]
public struct TextRange
{
    public uint StartPosition;
    public uint Length;

    public TextRange(uint startPosition, uint length)
    {
        StartPosition = startPosition;
        Length = length;
    }
}
