namespace GaldaVio.Windows;

internal sealed partial class NativeAreaPickerWindow
{
    /// <summary>
    /// The layout for the session's current state: the stored one while the state stamp it was
    /// computed for still holds, otherwise a fresh one, which is then stored.
    /// </summary>
    private OverlayLayout EnsureLayout()
    {
        if (!_layout.Valid || _layoutStamp != _session.StateStamp)
        {
            _layout = ComputeLayout();
            _layoutStamp = _session.StateStamp;
        }
        return _layout;
    }

    /// <summary>
    /// Paints one frame, each layer over the previous one: the dimmed frozen desktop, the target
    /// in its original pixels with its border, the resize handles, the snap guides, then the
    /// chrome sprites (chip, key strip, size pill, loupe and readout, dock, menu, toast).
    /// </summary>
    private void PaintContents(nint deviceContext)
    {
        OverlayLayout layout = EnsureLayout();
        NativeMethods.PhysicalRectNative clip = _paintStruct.PaintRectangle;
        if (clip.Right <= clip.Left || clip.Bottom <= clip.Top)
        {
            clip = Rect(0, 0, _frame.Width, _frame.Height);
        }
        BlitFrame(deviceContext, _dimHandle);
        if (layout.TargetKind != AreaLayoutTarget.None)
        {
            PaintTarget(deviceContext, layout, clip);
            if (layout.TargetKind == AreaLayoutTarget.Selection && layout.Handles > 0)
            {
                DrawHandles(deviceContext, layout);
            }
        }
        PaintGuides(deviceContext, layout);
        BlitSprite(deviceContext, _chip, layout.Chip, clip, 1);
        BlitSprite(deviceContext, _keys, layout.Keys, clip, 1);
        // The size pill enters with the selection border's ramp.
        BlitSprite(deviceContext, _pill, layout.Pill, clip, CurrentRamp);
        if (layout.Loupe.Right > layout.Loupe.Left && Intersects(layout.Loupe, clip))
        {
            PaintLoupe(deviceContext, layout);
        }
        BlitSprite(deviceContext, _readout, layout.Readout, clip, 1);
        BlitSprite(deviceContext, _dockSprite, layout.Dock, clip, 1);
        BlitSprite(deviceContext, _menuSprite, layout.Menu, clip, 1);
        BlitSprite(deviceContext, _toast, layout.Toast, clip, _session.ToastOpacity);
    }
}
