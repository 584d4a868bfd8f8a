/*
 * Puts text on the Windows clipboard as null-terminated UTF-16 in a movable global memory block,
 * and reports a busy or refused clipboard as a ClipboardPublishResult. Publish opens the clipboard
 * with blocking retries, then allocates, fills and hands over the memory while the clipboard is
 * open. PublishAsync builds the block on the thread pool through PreparedText and does only the
 * open, empty, set and close steps inside the delegate given to StaUiDispatcher.RunAsync, retrying
 * with asynchronous delays. In both paths this code frees the block unless SetClipboardData
 * accepted it, after which it belongs to Windows.
 */
using System.Runtime.InteropServices;
using System.Text;
using GaldaVio.Windows;

namespace GaldaVio.Imaging;

internal static class TextClipboardPublisher
{
    /// <summary>
    /// Eight open attempts with a 50 ms wait after each failure give a busy clipboard about 400 ms
    /// before the busy result is returned.
    /// </summary>
    private const int Attempts = 8;
    private const int RetryMilliseconds = 50;

    public static ClipboardPublishResult Publish(string text)
    {
        // Null, empty or whitespace-only text throws ArgumentException before the clipboard is
        // touched.
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        if (!TryOpenClipboard())
        {
            return new ClipboardPublishResult(
                false,
                "Windows reported a busy clipboard.");
        }

        // PublishOpened closes the clipboard in its finally block, so the open made here is
        // matched by a close on every return path.
        return PublishOpened(text);
    }

    public static async Task<ClipboardPublishResult> PublishAsync(
        string text,
        CancellationToken cancellation = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        // Encoding and allocation run on the thread pool; if PreparedText.Create throws, the
        // exception propagates from here and the clipboard is never opened.
        PreparedText payload = await Task.Run(
            () => PreparedText.Create(text),
            cancellation);
        // Disposing after the dispatcher call frees the block only if it was not transferred,
        // which covers cancellation and a busy clipboard.
        using (payload)
        {
            return await StaUiDispatcher.RunAsync(async () =>
            {
                for (int attempt = 0; attempt < Attempts; attempt++)
                {
                    // Cancellation is checked before each attempt, and Task.Delay also throws when
                    // the token is cancelled during a wait.
                    cancellation.ThrowIfCancellationRequested();
                    if (!NativeMethods.OpenClipboard(IntPtr.Zero))
                    {
                        await Task.Delay(RetryMilliseconds, cancellation);
                        continue;
                    }

                    // PreparedText.PublishOpened does not close the clipboard, so this finally
                    // does it for every outcome.
                    try
                    {
                        return payload.PublishOpened();
                    }
                    finally
                    {
                        NativeMethods.CloseClipboard();
                    }
                }

                return new ClipboardPublishResult(
                    false,
                    "Windows reported a busy clipboard.");
            });
        }
    }

    private static ClipboardPublishResult PublishOpened(string text)
    {
        IntPtr ownedMemory = IntPtr.Zero;
        try
        {
            // Appending '\0' adds the two-byte UTF-16 terminator the Unicode text format needs, so
            // "Hi" becomes 6 bytes.
            byte[] bytes = Encoding.Unicode.GetBytes(text + '\0');
            // SetClipboardData takes a handle to a movable global block, hence GmemMoveable rather
            // than a fixed allocation.
            ownedMemory = NativeMethods.GlobalAlloc(
                NativeMethods.GmemMoveable | NativeMethods.GmemZeroInit,
                (nuint)bytes.Length);
            if (ownedMemory == IntPtr.Zero)
            {
                return new ClipboardPublishResult(
                    false,
                    "Windows could not allocate clipboard memory.");
            }

            IntPtr pointer = NativeMethods.GlobalLock(ownedMemory);
            if (pointer == IntPtr.Zero)
            {
                return new ClipboardPublishResult(
                    false,
                    "Windows could not lock clipboard memory.");
            }
            try
            {
                Marshal.Copy(bytes, 0, pointer, bytes.Length);
            }
            finally
            {
                // The block is unlocked before it is handed to SetClipboardData, so no lock
                // remains on the transferred handle.
                NativeMethods.GlobalUnlock(ownedMemory);
            }

            // EmptyClipboard removes the formats already there, so after success the clipboard
            // holds only this text.
            if (!NativeMethods.EmptyClipboard())
            {
                return new ClipboardPublishResult(
                    false,
                    "Windows rejected the clipboard update.");
            }

            if (NativeMethods.SetClipboardData(NativeMethods.ClipboardUnicodeText, ownedMemory)
                == IntPtr.Zero)
            {
                return new ClipboardPublishResult(
                    false,
                    "Windows rejected the OCR text clipboard representation.");
            }

            // Zeroing the local keeps the finally below from freeing memory that Windows now owns.
            ownedMemory = IntPtr.Zero;
            return new ClipboardPublishResult(
                true,
                "The OCR text was copied to the clipboard.");
        }
        finally
        {
            // After SetClipboardData succeeds, Windows owns ownedMemory.
            if (ownedMemory != IntPtr.Zero)
            {
                NativeMethods.GlobalFree(ownedMemory);
            }

            NativeMethods.CloseClipboard();
        }
    }

    /// <summary>
    /// Thread.Sleep blocks the calling thread between attempts; on success the clipboard is left
    /// open for the caller to close.
    /// </summary>
    private static bool TryOpenClipboard()
    {
        for (int attempt = 0; attempt < Attempts; attempt++)
        {
            if (NativeMethods.OpenClipboard(IntPtr.Zero)) return true;
            Thread.Sleep(RetryMilliseconds);
        }
        return false;
    }

    /// <summary>
    /// Carries a filled clipboard block from the thread pool to the dispatcher; _memory is non-zero
    /// exactly while this object still owns that block.
    /// </summary>
    private sealed class PreparedText : IDisposable
    {
        private IntPtr _memory;

        public static PreparedText Create(string text)
        {
            var prepared = new PreparedText();
            try
            {
                // Encodes and allocates as the synchronous path does, but failures throw
                // InvalidOperationException instead of returning a result.
                byte[] bytes = Encoding.Unicode.GetBytes(text + '\0');
                prepared._memory = NativeMethods.GlobalAlloc(
                    NativeMethods.GmemMoveable | NativeMethods.GmemZeroInit,
                    (nuint)bytes.Length);
                if (prepared._memory == IntPtr.Zero)
                {
                    throw new InvalidOperationException(
                        "Windows could not allocate clipboard memory.");
                }

                IntPtr pointer = NativeMethods.GlobalLock(prepared._memory);
                if (pointer == IntPtr.Zero)
                {
                    throw new InvalidOperationException(
                        "Windows could not lock clipboard memory.");
                }
                try
                {
                    Marshal.Copy(bytes, 0, pointer, bytes.Length);
                }
                finally
                {
                    NativeMethods.GlobalUnlock(prepared._memory);
                }

                return prepared;
            }
            catch
            {
                // The native allocation is still app-owned on every failure path.
                prepared.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Expects the caller to have opened the clipboard and leaves it open.
        /// </summary>
        public ClipboardPublishResult PublishOpened()
        {
            if (!NativeMethods.EmptyClipboard())
            {
                return new ClipboardPublishResult(
                    false,
                    "Windows rejected the clipboard update.");
            }

            if (NativeMethods.SetClipboardData(
                NativeMethods.ClipboardUnicodeText,
                _memory) == IntPtr.Zero)
            {
                return new ClipboardPublishResult(
                    false,
                    "Windows rejected the OCR text clipboard representation.");
            }

            // Clearing the handle turns the later Dispose into a no-op, since Windows now owns the
            // block.
            _memory = IntPtr.Zero;
            return new ClipboardPublishResult(
                true,
                "The OCR text was copied to the clipboard.");
        }

        public void Dispose()
        {
            // Release the allocation only before a successful clipboard transfer.
            if (_memory != IntPtr.Zero)
            {
                NativeMethods.GlobalFree(_memory);
            }
            // Zeroing after the free makes repeated Dispose calls free nothing twice.
            _memory = IntPtr.Zero;
        }
    }
}
