/*
 * Immutable row data for a recording start menu with optional detail and icon.
 */
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed record RecordingStartMenuRow(
    object? Key,
    string Label,
    string? Detail = null,
    System.Drawing.Image? Icon = null,
    bool Caption = false);
