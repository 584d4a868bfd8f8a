// Stands in for the unserved Vortice.Direct2D1 package: the D2D1 enumerations the callers use
// (values from d2d1.h, d2d1_1.h and d2d1effects.h).
namespace Vortice.Direct2D1;

public enum FactoryType { SingleThreaded = 0, MultiThreaded = 1 }

public enum InterpolationMode { NearestNeighbor = 0, Linear = 1, Cubic = 2, MultiSampleLinear = 3, Anisotropic = 4, HighQualityCubic = 5 }

public enum BitmapInterpolationMode { NearestNeighbor = 0, Linear = 1 }

public enum CompositeMode
{
    SourceOver = 0, DestinationOver = 1, SourceIn = 2, DestinationIn = 3, SourceOut = 4, DestinationOut = 5,
    SourceAtop = 6, DestinationAtop = 7, Xor = 8, Plus = 9, SourceCopy = 10, BoundedSourceCopy = 11, MaskInvert = 12
}

public enum AntialiasMode { PerPrimitive = 0, Aliased = 1 }

public enum TextAntialiasMode { Default = 0, Cleartype = 1, Grayscale = 2, Aliased = 3 }

[Flags]
public enum BitmapOptions { None = 0, Target = 1, CannotDraw = 2, CpuRead = 4, GdiCompatible = 8 }

[Flags]
public enum LayerOptions { None = 0, InitializeForCleartype = 1 }

public enum CapStyle { Flat = 0, Square = 1, Round = 2, Triangle = 3 }

public enum LineJoin { Miter = 0, Bevel = 1, Round = 2, MiterOrBevel = 3 }

public enum DashStyle { Solid = 0, Dash = 1, Dot = 2, DashDot = 3, DashDotDot = 4, Custom = 5 }

public enum FigureBegin { Filled = 0, Hollow = 1 }

public enum FigureEnd { Open = 0, Closed = 1 }

public enum FillMode { Alternate = 0, Winding = 1 }

public enum SweepDirection { CounterClockwise = 0, Clockwise = 1 }

public enum ArcSize { Small = 0, Large = 1 }

public enum DeviceContextOptions { None = 0, EnableMultithreadedOptimizations = 1 }

[Flags]
public enum DrawTextOptions { None = 0, NoSnap = 1, Clip = 2, EnableColorFont = 4, DisableColorBitmapSnapping = 8 }

public enum RenderTargetType { Default = 0, Software = 1, Hardware = 2 }

[Flags]
public enum RenderTargetUsage { None = 0, ForceBitmapRemoting = 1, GdiCompatible = 2 }
