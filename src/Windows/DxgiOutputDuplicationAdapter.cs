/*
 * Captures one display frame into a tightly packed BGRA byte array with DXGI Output Duplication on
 * a thread-pool worker. The search goes from the factory to each adapter, then to each adapter's
 * outputs. At each level, null means keep looking and a result stops the search, while an out flag
 * reports when DXGI's not-found code ends enumeration. On the matching output it creates a device,
 * duplicates the output, acquires one frame with a bounded wait, validates it and copies it
 * through a staging texture. Once a frame is acquired, it is released in a finally block. Both
 * returned failure codes and thrown exceptions become CaptureResult failures with a kind, a
 * message and a hex-coded detail.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.ComponentModel;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal sealed partial class DxgiOutputDuplicationAdapter : IDisplayCapture
{
    // Exactly one bounded frame acquisition. No retry loop runs here.
    private const int FrameWaitMilliseconds = 2_000;

    public Task<CaptureResult> CaptureAsync(DisplayDescriptor source, CancellationToken cancellation)
    {
        // A token that is already cancelled before the worker starts yields a cancelled task
        // rather than a Cancelled result.
        return Task.Run(() => CaptureOnWorker(source, cancellation), cancellation);
    }

    private static CaptureResult CaptureOnWorker(DisplayDescriptor source, CancellationToken cancellation)
    {
        // Started before enumeration, so reported durations cover the search, device setup, the
        // wait and the copy.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            cancellation.ThrowIfCancellationRequested();
            using var factory = Vortice.DXGI.DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint adapterIndex = 0; ; adapterIndex++)
            {
                var result = CaptureFromAdapterIndex(factory, adapterIndex, source, stopwatch, cancellation, out var endOfAdapters);
                if (endOfAdapters) break;
                // Any non-null result stops the search, including a failure from one adapter, so
                // later adapters are not tried.
                if (result is not null) return result;
            }

            return CaptureResult.Failure(CaptureResultKind.NoFrameAvailable, "DXGI Output Duplication did not expose the requested display.", "dxgi-output-not-found");
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // The filter lets an OperationCanceledException tied to some other token fall through
            // to the general catch.
            return CaptureResult.Failure(CaptureResultKind.Cancelled, "Capture cancelled.", "cancelled");
        }
        catch (COMException exception)
        {
            // Thrown COM failures get the same code mapping as a failed frame acquisition,
            // including the dxgi-acquire detail prefix.
            return ClassifyComFailure(exception, stopwatch.ElapsedMilliseconds);
        }
        catch (Win32Exception exception)
        {
            return CaptureResult.Failure(
                CaptureResultKind.Unavailable,
                "DXGI Output Duplication could not prepare the graphics device.",
                exception.NativeErrorCode.ToString("X8", CultureInfo.InvariantCulture));
        }
        catch (Exception exception)
        {
            // Caps the message at 160 characters, so a 300-character message keeps only its first
            // 160. The pixel-format and checked-overflow exceptions from the copy end up here.
            var stage = exception.Message.Length > 160 ? exception.Message[..160] : exception.Message;
            return CaptureResult.Failure(
                CaptureResultKind.AdapterFailure,
                "DXGI Output Duplication failed before a validated frame was available.",
                $"dxgi:{exception.GetType().Name}:{exception.HResult.ToString("X8", CultureInfo.InvariantCulture)}:{stage}");
        }
    }

    private static CaptureResult? CaptureFromAdapterIndex(
        IDXGIFactory1 factory,
        uint adapterIndex,
        DisplayDescriptor source,
        System.Diagnostics.Stopwatch stopwatch,
        CancellationToken cancellation,
        out bool endOfAdapters)
    {
        IDXGIAdapter1? adapter = null;
        try
        {
            var result = factory.EnumAdapters1(adapterIndex, out adapter);
            if (result.Failure)
            {
                // The not-found code means the index has passed the last adapter: null with the
                // flag set ends the loop. Any other failure code is reported, which also stops the
                // search.
                endOfAdapters = IsNotFound(result.Code);
                return endOfAdapters ? null :
                    FailureFromResult(CaptureResultKind.Unavailable, "DXGI could not enumerate a graphics adapter.", "dxgi-enum-adapter", result.Code);
            }
            endOfAdapters = false;
            if (adapter is null)
            {
                return CaptureResult.Failure(CaptureResultKind.Unavailable, "DXGI returned an empty graphics adapter.", "dxgi-adapter-null");
            }
            return CaptureFromAdapter(adapter, source, stopwatch, cancellation);
        }
        finally
        {
            // Disposed only after the capture returns, because CaptureFromAdapter uses this
            // adapter synchronously.
            adapter?.Dispose();
        }
    }

    private static CaptureResult? CaptureFromAdapter(
        IDXGIAdapter1 adapter,
        DisplayDescriptor source,
        System.Diagnostics.Stopwatch stopwatch,
        CancellationToken cancellation)
    {
        for (uint outputIndex = 0; ; outputIndex++)
        {
            var result = CaptureOutputIndex(adapter, outputIndex, source, stopwatch, cancellation, out var endOfOutputs);
            if (endOfOutputs) break;
            if (result is not null) return result;
        }

        // No output on this adapter matched, so the caller moves on to the next adapter index.
        return null;
    }

    private static CaptureResult? CaptureOutputIndex(
        IDXGIAdapter1 adapter,
        uint outputIndex,
        DisplayDescriptor source,
        System.Diagnostics.Stopwatch stopwatch,
        CancellationToken cancellation,
        out bool endOfOutputs)
    {
        IDXGIOutput? output = null;
        try
        {
            var result = adapter.EnumOutputs(outputIndex, out output);
            if (result.Failure)
            {
                endOfOutputs = IsNotFound(result.Code);
                return endOfOutputs ? null :
                    FailureFromResult(CaptureResultKind.Unavailable, "DXGI could not enumerate a display output.", "dxgi-enum-output", result.Code);
            }
            endOfOutputs = false;
            if (output is null)
            {
                return CaptureResult.Failure(CaptureResultKind.Unavailable, "DXGI returned an empty display output.", "dxgi-output-null");
            }
            var description = output.Description;
            // Prefer the Windows HMONITOR identity. The DXGI device name is a
            // secondary guard for adapters/drivers that expose a different handle shape.
            if (description.Monitor != source.MonitorHandle &&
                !string.Equals(description.DeviceName, source.DeviceName, StringComparison.OrdinalIgnoreCase))
            {
                // Null without endOfOutputs set makes CaptureFromAdapter try the next output
                // index.
                return null;
            }
            return CaptureOutput(adapter, output, source, stopwatch, cancellation);
        }
        finally
        {
            output?.Dispose();
        }
    }

    private static CaptureResult CaptureOutput(
        IDXGIAdapter1 adapter,
        IDXGIOutput output,
        DisplayDescriptor source,
        System.Diagnostics.Stopwatch stopwatch,
        CancellationToken cancellation)
    {
        // The using declarations dispose the duplication, then output1, then the device resources,
        // all after the finally block below has released the frame.
        using var deviceResources = CreateDevice(adapter);
        using var output1 = output.QueryInterface<IDXGIOutput1>();
        using var duplication = output1.DuplicateOutput(deviceResources.Device);

        var frameInfo = new OutduplFrameInfo();
        IDXGIResource? resource = null;
        // Set only after AcquireNextFrame succeeds, so ReleaseFrame is never called for a frame
        // that was not acquired.
        var acquired = false;
        try
        {
            var result = duplication.AcquireNextFrame(FrameWaitMilliseconds, out frameInfo, out resource);
            if (result.Failure)
            {
                return ClassifyResult(result.Code, stopwatch.ElapsedMilliseconds);
            }

            acquired = true;
            // Checked after acquisition, so a cancelled capture still reaches the finally block
            // and releases the frame.
            cancellation.ThrowIfCancellationRequested();
            if (frameInfo.ProtectedContentMaskedOut)
            {
                return CaptureResult.Failure(
                    CaptureResultKind.ProtectedContent,
                    "Windows masked protected content in the display frame.",
                    "dxgi-protected-content");
            }
            if (resource is null)
            {
                return CaptureResult.Failure(CaptureResultKind.AdapterFailure, "DXGI returned no desktop resource for the display frame.", "dxgi-resource-null");
            }

            using var texture = resource.QueryInterface<ID3D11Texture2D>();
            var textureDescription = texture.Description;
            var width = checked((int)textureDescription.Width);
            var height = checked((int)textureDescription.Height);
            // The texture must match the display's physical size exactly; for example, a 1920x1080
            // texture for 3840x2160 bounds is rejected rather than scaled.
            if (width != source.PhysicalBounds.Width || height != source.PhysicalBounds.Height)
            {
                return CaptureResult.Failure(
                    CaptureResultKind.AdapterFailure,
                    "DXGI returned a frame whose physical dimensions do not match the display.",
                    "dxgi-size-mismatch");
            }

            var bytes = CopyTextureToCpu(
                texture,
                deviceResources.Device,
                deviceResources.Context,
                width,
                height);
            // Stopped before the frame is built, so the recorded duration includes the CPU copy.
            stopwatch.Stop();
            // The format label matches the only pixel format CopyTextureToCpu accepts. The scale
            // keeps at most three decimals, so 1.25 gives "1.25" and 1.3333 gives "1.333".
            var frame = new AcquiredFrame(
                bytes,
                width,
                height,
                source,
                "B8G8R8A8_UNORM",
                "sRGB",
                "opaque",
                false,
                stopwatch.ElapsedMilliseconds,
                source.CaptureScale.ToString("0.###", CultureInfo.InvariantCulture),
                CaptureSourceKind.Display,
                null,
                source.PhysicalBounds,
                null,
                "dxgi-output-duplication");
            return new CaptureResult(
                CaptureResultKind.Success,
                "Frame acquired through DXGI Output Duplication.",
                frame,
                null,
                false,
                null,
                null,
                null);
        }
        finally
        {
            resource?.Dispose();
            if (acquired)
            {
                // A failed release throws from this finally block, replacing the result being
                // returned, and that exception is then handled by CaptureOnWorker's catch blocks.
                var releaseResult = duplication.ReleaseFrame();
                if (releaseResult.Failure)
                {
                    releaseResult.CheckError();
                }
            }
        }
    }

    private static byte[] CopyTextureToCpu(
        ID3D11Texture2D sourceTexture,
        ID3D11Device device,
        ID3D11DeviceContext context,
        int width,
        int height)
    {
        var sourceDescription = sourceTexture.Description;
        if (sourceDescription.Format != Format.B8G8R8A8_UNorm)
        {
            throw new NotSupportedException("DXGI returned an unsupported desktop pixel format.");
        }

        // Reading on the CPU needs a staging texture, so the frame is copied into one with the
        // same format and size, one mip level, one array slice and no multisampling.
        var stagingDescription = new Texture2DDescription(
            sourceDescription.Format,
            checked((uint)width),
            checked((uint)height),
            1,
            1,
            BindFlags.None,
            ResourceUsage.Staging,
            CpuAccessFlags.Read,
            1,
            0,
            ResourceOptionFlags.None);
        using var staging = device.CreateTexture2D(stagingDescription);
        context.CopyResource(staging, sourceTexture);
        var mapped = context.Map(staging, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try
        {
            // Rows are copied one at a time because RowPitch can exceed width * 4. At width 1366,
            // rowBytes is 5464; with a pitch of 5632, each source row starts 5632 bytes after the
            // previous one while the output stays packed at 5464. The checked block makes an
            // overflowing offset throw rather than wrap.
            var rowBytes = checked(width * 4);
            var bytes = new byte[checked(rowBytes * height)];
            for (var row = 0; row < height; row++)
            {
                checked
                {
                    Marshal.Copy(IntPtr.Add(mapped.DataPointer, row * (int)mapped.RowPitch), bytes, row * rowBytes, rowBytes);
                }
            }
            return bytes;
        }
        finally
        {
            // Runs even if the copy throws, and before the staging texture is disposed.
            context.Unmap(staging, 0);
        }
    }

    private static CaptureResult ClassifyResult(int code, long durationMilliseconds)
    {
        const string accessDenied = "Windows denied access to DXGI Output Duplication.";
        const string timedOut = "DXGI did not deliver a display frame before the bounded wait expired.";

        // Treating the code as unsigned lets the switches match the hex literals and prints it
        // without a sign. For example, code 0x887A0027 after 2003 ms yields NoFrameAvailable, the
        // timeout message and the detail dxgi-acquire:887A0027:2003.
        var unsigned = unchecked((uint)code);
        // Unlisted codes fall back to AdapterFailure and the generic message.
        var kind = unsigned switch
        {
            0x80070005 => CaptureResultKind.PermissionDenied,
            // Device removal/hang/reset and lost desktop access leave the capture path unavailable.
            0x887A0005 or 0x887A0006 or 0x887A0007 or 0x887A0008 or 0x887A0026 => CaptureResultKind.Unavailable,
            0x887A0027 => CaptureResultKind.NoFrameAvailable,
            _ => CaptureResultKind.AdapterFailure,
        };
        var message = unsigned switch
        {
            0x80070005 => accessDenied,
            0x887A0027 => timedOut,
            _ => "DXGI Output Duplication could not acquire a display frame.",
        };
        return new CaptureResult(
            kind,
            message,
            null,
            null,
            false,
            $"dxgi-acquire:{unsigned.ToString("X8", CultureInfo.InvariantCulture)}:{durationMilliseconds.ToString(CultureInfo.InvariantCulture)}",
            null,
            null);
    }

    private static CaptureResult ClassifyComFailure(COMException exception, long durationMilliseconds)
    {
        return ClassifyResult(exception.HResult, durationMilliseconds);
    }

    private static CaptureResult FailureFromResult(CaptureResultKind kind, string message, string stage, int code)
    {
        // Produces details such as dxgi-enum-output followed by a colon and the eight-digit hex
        // code.
        return CaptureResult.Failure(kind, message, $"{stage}:{unchecked((uint)code).ToString("X8", CultureInfo.InvariantCulture)}");
    }

    private static bool IsNotFound(int code) => code == unchecked((int)0x887A0002); // DXGI_ERROR_NOT_FOUND

    /// <summary>
    /// Pairs the device with its context so that one using declaration releases both; Dispose
    /// releases the context first and then the device.
    /// </summary>
    private sealed class DeviceResources : IDisposable
    {
        public DeviceResources(ID3D11Device device, ID3D11DeviceContext context)
        {
            Device = device;
            Context = context;
        }

        public ID3D11Device Device { get; }

        public ID3D11DeviceContext Context { get; }

        public void Dispose()
        {
            Context.Dispose();
            Device.Dispose();
        }
    }
}
