/*
 * Container and encoding combinations a recording export can target, including alpha variants.
 */
namespace GaldaVio.Windows;

internal enum RecordingExportContainer
{
    Mp4,
    WebmAlpha,
    StackedAlphaMp4,
    Gif,
    Webm,
    Mp4Av1,
    MovAlpha
}
