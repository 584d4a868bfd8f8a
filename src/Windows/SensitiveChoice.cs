/*
 * Three SensitiveChoice options; CopyAnyway, numbered zero, is the default value.
 */
namespace GaldaVio.Windows;

internal enum SensitiveChoice
{
    CopyAnyway,
    Redact,
    Cancel
}
