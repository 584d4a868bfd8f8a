/*
 * Puts a rendered frame on the Windows clipboard in two formats: a CF_DIBV5 bitmap made of a
 * 124-byte V5 header plus the frame's BGRA pixels, and the registered "PNG" format holding the
 * encoded bytes. Publish opens the clipboard first, retrying with blocking sleeps, and then
 * allocates both global memory blocks. PublishAsync allocates them ahead of time on a pool thread,
 * then opens and fills the clipboard on the STA dispatcher with cancellable delays between
 * attempts. Both paths follow the same order: open, empty, set the bitmap, set the PNG, close. A
 * handle is zeroed once the clipboard takes ownership of it, so the cleanup code frees only
 * handles that were never handed over.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using GaldaVio.Core;
using GaldaVio.Windows;

namespace GaldaVio.Imaging;

internal static class ClipboardPublisher
{
    /// <summary>
    /// Eight attempts 50 ms apart allow about 400 ms of waiting on a busy clipboard.
    /// </summary>
    private const int Attempts = 8;
    private const int RetryMilliseconds = 50;
    /// <summary>
    /// The format is registered once, when the type initialises, and a value of 0 means
    /// registration failed, which both publish paths check before touching the clipboard.
    /// </summary>
    private static readonly uint PngClipboardFormat =
        NativeMethods.RegisterClipboardFormat("PNG");

    public static ClipboardPublishResult Publish(RenderedFrame frame, byte[] png)
    {
        if (PngClipboardFormat == 0)
        {
            return new ClipboardPublishResult(false, "Windows did not register the PNG clipboard format.");
        }

        if (!TryOpenClipboard())
        {
            return new ClipboardPublishResult(false, "Windows reported a busy clipboard.");
        }

        // Both handles start at zero, so the finally block frees nothing if an exception or early
        // return comes before allocation.
        nint dibV5 = nint.Zero;
        nint png32 = nint.Zero;
        try
        {
            if (!NativeMethods.EmptyClipboard())
            {
                return new ClipboardPublishResult(false, "Windows rejected the clipboard update.");
            }

            // If either allocation throws, the clipboard has already been emptied; the finally
            // block still frees any allocated block and closes the clipboard.
            dibV5 = AllocateDibV5(frame);
            png32 = AllocateGlobal(png);
            if (!SetClipboardMemory(NativeMethods.CF_DIBV5, ref dibV5))
            {
                return new ClipboardPublishResult(false, "Windows rejected the bitmap clipboard representation.");
            }

            // The bitmap is set before the PNG, so if the PNG is rejected, the bitmap stays on the
            // clipboard.
            if (!SetClipboardMemory(PngClipboardFormat, ref png32))
            {
                return new ClipboardPublishResult(
                    false,
                    "Windows accepted the bitmap but rejected the PNG clipboard representation.");
            }

            return new ClipboardPublishResult(true, "The PNG was copied to the clipboard.");
        }
        finally
        {
            FreeIfOwned(ref dibV5);
            FreeIfOwned(ref png32);
            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>
    /// Preparing the payload off the dispatcher keeps the pixel copy away from the UI thread. The
    /// using declaration disposes the payload after the dispatcher work completes, freeing any
    /// block the clipboard did not take.
    /// </summary>
    public static async Task<ClipboardPublishResult> PublishAsync(
        RenderedFrame frame,
        byte[] png,
        CancellationToken cancellation = default)
    {
        using PreparedImage payload = await Task.Run(
            () => PreparedImage.Create(frame, png),
            cancellation);
        return await StaUiDispatcher.RunAsync(async () =>
        {
            if (PngClipboardFormat == 0)
            {
                return new ClipboardPublishResult(
                    false,
                    "Windows did not register the PNG clipboard format.");
            }

            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                // Cancellation is checked before each attempt, and the delay itself is
                // cancellable.
                cancellation.ThrowIfCancellationRequested();
                if (NativeMethods.OpenClipboard(nint.Zero))
                {
                    try
                    {
                        return payload.PublishOpened();
                    }
                    finally
                    {
                        NativeMethods.CloseClipboard();
                    }
                }

                // ConfigureAwait(true) resumes on the captured context, so the next OpenClipboard
                // call is made from the dispatcher's context again.
                await Task.Delay(RetryMilliseconds, cancellation).ConfigureAwait(true);
            }

            return new ClipboardPublishResult(false, "Windows reported a busy clipboard.");
        }).ConfigureAwait(false);
    }

    private static bool TryOpenClipboard()
    {
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            if (NativeMethods.OpenClipboard(nint.Zero))
            {
                return true;
            }

            Thread.Sleep(RetryMilliseconds);
        }

        return false;
    }

    /// <summary>
    /// Allocates moveable global memory of 124 header bytes plus width × height × 4 pixel bytes
    /// (100×50 gives 20,124), writes the header and copies the pixels, then returns the handle
    /// unlocked. On any failure after allocation, the block is unlocked and freed before the
    /// exception propagates.
    /// </summary>
    private static nint AllocateDibV5(RenderedFrame frame)
    {
        int imageBytes = checked(frame.Width * frame.Height * 4);
        int dibByteCount = checked(124 + imageBytes);
        nint global = NativeMethods.GlobalAlloc(
            NativeMethods.GmemMoveable,
            checked((nuint)dibByteCount));
        if (global == nint.Zero)
        {
            throw new InvalidOperationException("Windows could not allocate clipboard memory.");
        }

        nint destination = NativeMethods.GlobalLock(global);
        if (destination == nint.Zero)
        {
            NativeMethods.GlobalFree(global);
            throw new InvalidOperationException("Windows could not lock clipboard memory.");
        }

        try
        {
            unsafe
            {
                Span<byte> dib = new((void*)destination, dibByteCount);
                WriteDibV5Header(dib[..124], frame, imageBytes);
                // Pixels are copied in one block with no row padding, since 32-bit rows are
                // already multiples of 4 bytes; the frame buffer must hold at least imageBytes or
                // the slice throws.
                frame.BgraPixels.Span[..imageBytes].CopyTo(dib[124..]);
            }
        }
        catch
        {
            NativeMethods.GlobalUnlock(global);
            NativeMethods.GlobalFree(global);
            throw;
        }

        NativeMethods.GlobalUnlock(global);
        return global;
    }

    /// <summary>
    /// The header is cleared first so unset fields read as zero. The height is written negative so
    /// rows are read top-down, matching the pixel copy. Bit-field compression with explicit masks
    /// tells readers where each channel sits; with little-endian BGRA, the blue mask 0xFF selects
    /// byte 0.
    /// </summary>
    private static void WriteDibV5Header(
        Span<byte> dib,
        RenderedFrame frame,
        int imageBytes)
    {
        dib.Clear();
        const uint BiBitFields = 3;
        const uint RedMask = 0x00FF0000;
        const uint GreenMask = 0x0000FF00;
        const uint BlueMask = 0x000000FF;
        const uint AlphaMask = 0xFF000000;
        const uint WindowsColorSpace = 0x57696E20;

        BinaryPrimitives.WriteUInt32LittleEndian(dib[..4], 124);
        BinaryPrimitives.WriteInt32LittleEndian(dib.Slice(4, 4), frame.Width);
        BinaryPrimitives.WriteInt32LittleEndian(dib.Slice(8, 4), -frame.Height);
        BinaryPrimitives.WriteUInt16LittleEndian(dib.Slice(12, 2), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(dib.Slice(14, 2), 32);
        BinaryPrimitives.WriteUInt32LittleEndian(dib.Slice(16, 4), BiBitFields);
        BinaryPrimitives.WriteUInt32LittleEndian(dib.Slice(20, 4), checked((uint)imageBytes));
        // The resolution is the source DPI times the recipe's scale factor, so a 96 DPI capture at
        // scale 2 is recorded as 192 DPI.
        int xPixelsPerMeter = DpiToPixelsPerMeter(
            frame.Source.Source.DpiX * frame.Recipe.ScaleFactor);
        int yPixelsPerMeter = DpiToPixelsPerMeter(
            frame.Source.Source.DpiY * frame.Recipe.ScaleFactor);
        BinaryPrimitives.WriteInt32LittleEndian(dib.Slice(24, 4), xPixelsPerMeter);
        BinaryPrimitives.WriteInt32LittleEndian(dib.Slice(28, 4), yPixelsPerMeter);
        BinaryPrimitives.WriteUInt32LittleEndian(dib.Slice(40, 4), RedMask);
        BinaryPrimitives.WriteUInt32LittleEndian(dib.Slice(44, 4), GreenMask);
        BinaryPrimitives.WriteUInt32LittleEndian(dib.Slice(48, 4), BlueMask);
        BinaryPrimitives.WriteUInt32LittleEndian(dib.Slice(52, 4), AlphaMask);
        BinaryPrimitives.WriteUInt32LittleEndian(dib.Slice(56, 4), WindowsColorSpace);
        BinaryPrimitives.WriteUInt32LittleEndian(dib.Slice(108, 4), 4);
    }

    /// <summary>
    /// Converts by dividing by 0.0254 metres per inch, so 96 DPI becomes 3779.5…, rounded to 3780;
    /// DPI values below 1 are treated as 1, which gives 39.
    /// </summary>
    private static int DpiToPixelsPerMeter(double dpi)
    {
        return checked((int)Math.Clamp(
            Math.Round(Math.Max(1.0, dpi) / 0.0254, MidpointRounding.AwayFromZero),
            1,
            int.MaxValue));
    }

    private static nint AllocateGlobal(byte[] bytes)
    {
        nint global = NativeMethods.GlobalAlloc(
            NativeMethods.GmemMoveable,
            checked((nuint)bytes.Length));
        if (global == nint.Zero)
        {
            throw new InvalidOperationException("Windows could not allocate clipboard memory.");
        }

        nint destination = NativeMethods.GlobalLock(global);
        if (destination == nint.Zero)
        {
            NativeMethods.GlobalFree(global);
            throw new InvalidOperationException("Windows could not lock clipboard memory.");
        }

        try
        {
            Marshal.Copy(bytes, 0, destination, bytes.Length);
        }
        finally
        {
            NativeMethods.GlobalUnlock(global);
        }

        return global;
    }

    /// <summary>
    /// SetClipboardData returns non-zero when the clipboard takes the handle, and the caller's
    /// variable is then cleared so later cleanup will not free memory the clipboard now owns.
    /// </summary>
    private static bool SetClipboardMemory(uint format, ref nint memory)
    {
        bool ownershipTransferred = NativeMethods.SetClipboardData(format, memory) != nint.Zero;
        if (ownershipTransferred)
        {
            memory = nint.Zero;
        }

        return ownershipTransferred;
    }

    private static void FreeIfOwned(ref nint memory)
    {
        if (memory == nint.Zero)
        {
            return;
        }

        NativeMethods.GlobalFree(memory);
        memory = nint.Zero;
    }

    /// <summary>
    /// Holds the two prepared global handles between allocation and publishing. PublishOpened
    /// expects the caller to have opened the clipboard already. Dispose frees only the handles
    /// still held, so after a full publish it frees nothing.
    /// </summary>
    private sealed class PreparedImage : IDisposable
    {
        private nint _dibV5;
        private nint _png32;

        public static PreparedImage Create(RenderedFrame frame, byte[] png)
        {
            // If the PNG allocation fails, disposing here frees the bitmap block that was already
            // allocated.
            PreparedImage payload = new();
            try
            {
                payload._dibV5 = AllocateDibV5(frame);
                payload._png32 = AllocateGlobal(png);
                return payload;
            }
            catch
            {
                payload.Dispose();
                throw;
            }
        }

        public ClipboardPublishResult PublishOpened()
        {
            if (!NativeMethods.EmptyClipboard())
            {
                return new ClipboardPublishResult(
                    false,
                    "Windows rejected the clipboard update.");
            }

            if (!SetClipboardMemory(NativeMethods.CF_DIBV5, ref _dibV5))
            {
                return new ClipboardPublishResult(
                    false,
                    "Windows rejected the bitmap clipboard representation.");
            }

            if (!SetClipboardMemory(PngClipboardFormat, ref _png32))
            {
                return new ClipboardPublishResult(
                    false,
                    "Windows accepted the bitmap but rejected the PNG clipboard representation.");
            }

            return new ClipboardPublishResult(true, "The PNG was copied to the clipboard.");
        }

        public void Dispose()
        {
            FreeIfOwned(ref _dibV5);
            FreeIfOwned(ref _png32);
        }
    }
}

/// <summary>
/// Published reports whether both formats were accepted, and Message is a user-facing explanation
/// of the outcome.
/// </summary>
internal sealed record ClipboardPublishResult(
    bool Published,
    string Message);
