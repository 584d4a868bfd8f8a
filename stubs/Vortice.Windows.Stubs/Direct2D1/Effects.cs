// Stands in for the unserved Vortice.Direct2D1 package: built-in effect CLSIDs (d2d1effects.h)
// and the property indices and values of the effects the callers set up.
namespace Vortice.Direct2D1;

public static class EffectGuids
{
    public static readonly Guid Transform3D = new("e8467b04-ec61-4b8a-b5de-d4d73debea5a");
    public static readonly Guid Border = new("2a2d49c0-4acf-43c7-8c6a-7c4a27874d27");
    public static readonly Guid Composite = new("48fc9f51-f6ac-48f1-8b58-3b28ac46f76d");
    public static readonly Guid Crop = new("e23f7110-0e9a-4324-af47-6a2c0c46f35b");
    public static readonly Guid Scale = new("9daf9369-3846-4d0e-a44e-0c607934a5d7");
    public static readonly Guid Shadow = new("c67ea361-1863-4e69-89db-695d3e9a5b6b");
}

public enum Transform3dProp { InterpolationMode = 0, BorderMode = 1, Transform = 2 }

public enum Transform3DInterpolationMode { NearestNeighbor = 0, Linear = 1, Cubic = 2, MultiSampleLinear = 3, Anisotropic = 4 }

public enum ScaleProp { ScaleSize = 0, CenterPoint = 1, InterpolationMode = 2, BorderMode = 3, Sharpness = 4 }

public enum ScaleInterpolationMode { NearestNeighbor = 0, Linear = 1, Cubic = 2, MultiSampleLinear = 3, Anisotropic = 4, HighQualityCubic = 5 }

public enum ShadowProp { BlurStandardDeviation = 0, Color = 1, Optimization = 2 }

public enum ShadowOptimization { Speed = 0, Balanced = 1, Quality = 2 }

public enum CompositeProp { Mode = 0 }

public enum BorderProp { EdgeModeX = 0, EdgeModeY = 1 }

public enum BorderEdgeMode { Clamp = 0, Wrap = 1, Mirror = 2 }

public enum BorderMode { Soft = 0, Hard = 1 }

public enum CropProp { Rect = 0, BorderMode = 1 }
