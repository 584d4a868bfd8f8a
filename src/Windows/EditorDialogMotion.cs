using System.Runtime.CompilerServices;

namespace GaldaVio.Windows;

/// <summary>
/// Fades an editor dialog in when it is shown, from transparent to the opacity it was given.
/// With motion off, or with a keyboard-opened dialog, it simply appears.
/// </summary>
internal sealed class EditorDialogMotion
{
    private const int FadeMilliseconds = 140;
    private static readonly ConditionalWeakTable<Form, EditorDialogMotion> Dialogs = new();
    private readonly Form _form;
    private UiAnimation? _fade;

    private EditorDialogMotion(Form form)
    {
        _form = form;
        form.Shown += Shown;
        form.FormClosing += (_, _) => Finish();
    }

    /// <summary>Attaching twice keeps the first attachment.</summary>
    public static EditorDialogMotion Attach(Form form)
    {
        ArgumentNullException.ThrowIfNull(form);
        return Dialogs.GetValue(form, value => new EditorDialogMotion(value));
    }

    private void Shown(object? sender, EventArgs eventArgs)
    {
        if (!UiMotion.Enabled || EditorPopupMotion.KeyboardOpening || _form.IsDisposed)
        {
            return;
        }

        double rest = _form.Opacity;
        _form.Opacity = 0;
        _fade = UiAnimation.Run(_form, UiMotion.Duration(FadeMilliseconds), MotionEasing.Standard,
            amount => _form.Opacity = rest * amount,
            () =>
            {
                _fade = null;
                if (!_form.IsDisposed)
                {
                    _form.Opacity = rest;
                }
            });
    }

    private void Finish() => _fade?.Complete();
}
