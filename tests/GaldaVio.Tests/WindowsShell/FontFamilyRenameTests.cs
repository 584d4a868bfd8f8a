using System.Buffers.Binary;
using GaldaVio.Windows;
using SkiaSharp;
using Xunit;

namespace GaldaVio.Tests.WindowsShell;

public sealed class FontFamilyRenameTests
{
    [Fact]
    public void ABundledFontIsRenamedUnderThePrefixAndStaysAValidFont()
    {
        byte[] font = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts", "Inter-Regular.ttf"));
        string family = SKTypeface.FromData(SKData.CreateCopy(font)).FamilyName;

        byte[] renamed = FontFamilyRename.Rename(font, "GaldaVio")!;

        using var typeface = SKTypeface.FromData(SKData.CreateCopy(renamed));
        Assert.Equal(FontFamilyRename.RenamedFamily(family, "GaldaVio"), typeface.FamilyName);
        Assert.Equal("GaldaVio " + family, typeface.FamilyName);
        // The whole file sums to the magic number once the head adjustment is corrected.
        uint sum = 0;
        for (int index = 0; index < renamed.Length; index += 4) sum += BinaryPrimitives.ReadUInt32BigEndian(renamed.AsSpan(index));
        Assert.Equal(0xB1B0AFBAu, sum);

        // Too short, or a table directory pointing past the end: no renamed copy.
        Assert.Null(FontFamilyRename.Rename(font[..8], "GaldaVio"));
        Assert.Null(FontFamilyRename.Rename(font[..200], "GaldaVio"));
    }
}
