// Stands in for the unserved Vortice.DirectWrite package: the DWRITE enumerations the callers use
// (values from dwrite.h).
namespace Vortice.DirectWrite;

public enum FactoryType { Shared = 0, Isolated = 1 }

public enum FontWeight
{
    Thin = 100, ExtraLight = 200, UltraLight = 200, Light = 300, SemiLight = 350, Normal = 400, Regular = 400,
    Medium = 500, DemiBold = 600, SemiBold = 600, Bold = 700, ExtraBold = 800, UltraBold = 800, Black = 900,
    Heavy = 900, ExtraBlack = 950, UltraBlack = 950
}

public enum FontStyle { Normal = 0, Oblique = 1, Italic = 2 }

public enum FontStretch
{
    Undefined = 0, UltraCondensed = 1, ExtraCondensed = 2, Condensed = 3, SemiCondensed = 4, Normal = 5, Medium = 5,
    SemiExpanded = 6, Expanded = 7, ExtraExpanded = 8, UltraExpanded = 9
}

[Flags]
public enum FontSimulations { None = 0, Bold = 1, Oblique = 2 }

public enum TextAlignment { Leading = 0, Trailing = 1, Center = 2, Justified = 3 }

public enum ParagraphAlignment { Near = 0, Far = 1, Center = 2 }
