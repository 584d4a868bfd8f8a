/*
 * Names the two image encodings an exported capture can use.
 */
namespace GaldaVio.Core;

internal enum ExportImageFormat
{
    Png,
    Jpeg
}
