/*
 * Renders each frame as an unchanged copy, through the Direct3D 11 session, or with the CPU
 * reference processor, and records which path ran in Backend. The GPU session is created lazily at
 * most once; any listed failure records a reason and disposes it, so every later frame falls back
 * to the CPU.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D11;
using GaldaVio.Core;
using GaldaVio.Imaging;

namespace GaldaVio.Windows;

internal sealed class RecordingPostProcessingSession : IDisposable
{
    /// <summary>
    /// Updated after each Render to "Identity", "D3D11" or "CPU".
    /// </summary>
    public string Backend { get; private set; } = "Identity";
    public string? FallbackReason { get; private set; }

    private readonly RecordingPostProcessor _reference = new();
    private RecordingPostProcessingGpuSession? _gpu;
    /// <summary>
    /// Set once creation has been tried or disabled, so a failed creation is never retried.
    /// </summary>
    private bool _creationAttempted;
    private bool _disposed;

    public RecordingPostProcessingSession()
    {
        // Lets the host turn the GPU path off, sending every frame straight to the CPU with reason
        // "gpu-disabled".
        if (AppContext.TryGetSwitch("GaldaVio.RecordingFilters.DisableGpu", out var disabled) && disabled)
        {
            _creationAttempted = true;
            FallbackReason = "gpu-disabled";
        }
    }

    public void Render(byte[] source, byte[] destination, int width, int height, int stride,
        long timestamp, RecordingPostProcessingSettings settings, CancellationToken cancellation)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        cancellation.ThrowIfCancellationRequested();
        // The copy serves identity frames directly and fills row padding, which the GPU readback
        // never writes.
        source.AsSpan(0, checked(stride * height)).CopyTo(destination);
        if (settings.IsIdentity) { Backend = "Identity"; return; }
        if (TryRenderGpu(source, destination, width, height, stride, timestamp, settings, cancellation)) { Backend = "D3D11"; return; }
        _reference.Render(source, destination, width, height, stride, timestamp, settings, cancellation);
        Backend = "CPU";
    }

    private bool TryRenderGpu(byte[] source, byte[] destination, int width, int height, int stride,
        long timestamp, RecordingPostProcessingSettings settings, CancellationToken cancellation)
    {
        try
        {
            if (!_creationAttempted)
            {
                _creationAttempted = true;
                _gpu = RecordingPostProcessingGpuSession.Create();
            }
            // Null after the GPU was disabled, after a failed creation or after an earlier
            // failure.
            if (_gpu is null) return false;
            _gpu.Render(source, destination, width, height, stride, timestamp, settings, cancellation);
            return true;
        }
        catch (Exception exception) when (exception is COMException or SharpGen.Runtime.SharpGenException or System.ComponentModel.Win32Exception
            or NotSupportedException or InvalidOperationException or OutOfMemoryException or TimeoutException)
        {
            // Records the type name and the HResult as eight hex digits; exceptions outside this
            // list, such as cancellation, propagate without disabling the GPU.
            FallbackReason = $"{exception.GetType().Name}:{unchecked((uint)exception.HResult):X8}";
            _gpu?.Dispose();
            _gpu = null;
            return false;
        }
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed) return;
        _disposed = true;
        _gpu?.Dispose();
        _gpu = null;
    }
}
