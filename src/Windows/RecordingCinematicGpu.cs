/*
 * Readonly record structs: a slot-and-generation source handle, and a frame carrying it with BGRA
 * pixels and a weight.
 */
namespace GaldaVio.Windows;

internal readonly record struct RecordingCinematicGpuSourceHandle(int Slot, long Generation);

internal readonly record struct RecordingCinematicGpuWeightedFrame(
    RecordingCinematicGpuSourceHandle Source,
    byte[] BgraPixels,
    float Weight);
