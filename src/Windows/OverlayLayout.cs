namespace GaldaVio.Windows;

/// <summary>
/// Where everything on one area-picker overlay sits for one frame, in the overlay window's pixels:
/// the target (selection, hovered window or display) with its corner radius and handle count, the
/// snap guides (int.MinValue for none), the pointer, and the slot of each chrome sprite (loupe,
/// readout, chip, key strip, size pill, toast, dock, menu) with the version of the sprite's content.
/// Two layouts are compared to find what must be repainted.
/// </summary>
internal struct OverlayLayout
{
    public bool Valid;
    public bool HasPointer;
    public int PointerX;
    public int PointerY;
    public AreaLayoutTarget TargetKind;
    public NativeMethods.PhysicalRectNative Target;
    public int TargetRadius;
    public int Handles;
    public int GuideX;
    public int GuideY;
    public NativeMethods.PhysicalRectNative Loupe;
    public NativeMethods.PhysicalRectNative Readout;
    public int ReadoutVersion;
    public NativeMethods.PhysicalRectNative Chip;
    public int ChipVersion;
    public NativeMethods.PhysicalRectNative Keys;
    public int KeysVersion;
    public NativeMethods.PhysicalRectNative Pill;
    public int PillVersion;
    public NativeMethods.PhysicalRectNative Toast;
    public int ToastVersion;
    public int ToastFrame;
    public NativeMethods.PhysicalRectNative Dock;
    public int DockVersion;
    public NativeMethods.PhysicalRectNative Menu;
    public int MenuVersion;

    /// <summary>Every field is equal, so the overlay looks the same for both.</summary>
    public readonly bool SameAs(in OverlayLayout other) =>
        Valid == other.Valid && HasPointer == other.HasPointer && PointerX == other.PointerX && PointerY == other.PointerY
        && TargetKind == other.TargetKind && Same(Target, other.Target) && TargetRadius == other.TargetRadius
        && Handles == other.Handles && GuideX == other.GuideX && GuideY == other.GuideY
        && Same(Loupe, other.Loupe) && Same(Readout, other.Readout) && ReadoutVersion == other.ReadoutVersion
        && Same(Chip, other.Chip) && ChipVersion == other.ChipVersion && Same(Keys, other.Keys) && KeysVersion == other.KeysVersion
        && Same(Pill, other.Pill) && PillVersion == other.PillVersion && Same(Toast, other.Toast)
        && ToastVersion == other.ToastVersion && ToastFrame == other.ToastFrame
        && Same(Dock, other.Dock) && DockVersion == other.DockVersion && Same(Menu, other.Menu) && MenuVersion == other.MenuVersion;

    private static bool Same(in NativeMethods.PhysicalRectNative a, in NativeMethods.PhysicalRectNative b) =>
        a.Left == b.Left && a.Top == b.Top && a.Right == b.Right && a.Bottom == b.Bottom;
}
