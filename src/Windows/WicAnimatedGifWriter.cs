/*
 * Writes an animated GIF to a new file through the Windows Imaging Component encoder, and every
 * frame uses one shared palette of at most 256 colors. The constructor checks the sizes, creates
 * the file and the encoder, and installs the palette after padding it to a power of two. It then
 * tries to write the logical-screen size and looping metadata. Each WriteFrame call encodes one
 * 8bpp indexed sub-rectangle with its own position and delay. Commit then finalizes the encoder
 * and flushes the file. Frames are refused after Commit, and Commit needs at least one written
 * frame.
 */
using GaldaVio.Core;
using SharpGen.Runtime;
using SharpGen.Runtime.Win32;
using System.IO;
using Vortice.WIC;
using WicPath = System.IO.Path;

namespace GaldaVio.Windows;

internal sealed class WicAnimatedGifWriter : IDisposable
{
    private readonly IWICImagingFactory _factory;
    private readonly FileStream _stream;
    private readonly IWICBitmapEncoder _encoder;
    private readonly IWICPalette _palette;
    private bool _committed;
    private bool _disposed;

    public WicAnimatedGifWriter(string path, int width, int height, IReadOnlyList<uint> colors)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Both dimensions are later cast to ushort for the logical-screen metadata and frame
        // bounds, so each must lie in 1..65535.
        if (width <= 0 || width > ushort.MaxValue ||
            height <= 0 || height > ushort.MaxValue)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "GIF dimensions must fit the GIF logical-screen 16-bit fields.");
        }
        ArgumentNullException.ThrowIfNull(colors);
        var colorCount = colors.Count;
        // An empty list is rejected, and so is a list of more than 256 entries, because each pixel
        // is a single byte index into this palette.
        if (colorCount is <= 0 or > 256) throw new ArgumentOutOfRangeException(nameof(colors));
        Width = width;
        Height = height;
        Directory.CreateDirectory(WicPath.GetDirectoryName(path)!);
        // CreateNew makes construction throw if the file already exists instead of overwriting it.
        // The stream stays open for the writer's lifetime and is closed only by Dispose.
        _stream = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.None, 128 * 1024, FileOptions.SequentialScan);
        _factory = new IWICImagingFactory();
        _encoder = _factory.CreateEncoder(ContainerFormat.Gif, _stream,
            BitmapEncoderCacheOption.NoCache);
        _palette = _factory.CreatePalette();
        var paddedPalette = PadPalette(colors);
        _palette.InitializeCustom(paddedPalette,
            checked((uint)paddedPalette.Length));
        // This palette object is also set on every frame in WriteFrame, so all frames share one
        // color table.
        _encoder.SetPalette(_palette);
        TrySetLogicalScreenMetadata();
        TrySetLoopForeverMetadata();
    }

    public int Width { get; }
    public int Height { get; }
    public int FrameCount { get; private set; }

    public void WriteFrame(
        ReadOnlySpan<byte> indexedPixels,
        GifFrameRect rectangle,
        int delayCentiseconds)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_committed) throw new InvalidOperationException("The GIF writer is already committed.");
        // The rectangle must be non-empty and lie entirely inside the Width by Height screen given
        // to the constructor.
        if (rectangle.IsEmpty || rectangle.Left < 0 || rectangle.Top < 0 ||
            rectangle.Right > Width || rectangle.Bottom > Height)
        {
            throw new ArgumentOutOfRangeException(nameof(rectangle));
        }
        // Pixels are one byte each with no row padding, so a 10 by 4 rectangle needs exactly 40
        // bytes. The checked product turns an overflow into an exception.
        if (indexedPixels.Length != checked(rectangle.Width * rectangle.Height))
        {
            throw new InvalidDataException("The indexed GIF frame length does not match its rectangle.");
        }

        var frame = _encoder.CreateNewFrame(out var frameOptions);
        try
        {
            frame.Initialize(frameOptions).CheckError();
            checked(frame.SetSize((uint)rectangle.Width, (uint)rectangle.Height)).CheckError();
            var pixelFormat = PixelFormat.Format8bppIndexed;
            // SetPixelFormat can replace the requested format with one the encoder supports. The
            // value is read back, and anything other than 8bpp indexed is rejected.
            frame.SetPixelFormat(ref pixelFormat);
            if (pixelFormat != PixelFormat.Format8bppIndexed)
            {
                throw new NotSupportedException("The Windows GIF encoder refused 8bpp indexed input.");
            }
            frame.SetPalette(_palette);
            SetFrameMetadata(frame, rectangle,
                Math.Clamp(delayCentiseconds, 1, ushort.MaxValue));
            // The stride passed here equals the width because each row holds exactly one byte per
            // pixel.
            frame.WritePixels(checked((uint)rectangle.Height),
                checked((uint)rectangle.Width), indexedPixels).CheckError();
            frame.Commit();
            // FrameCount rises only after the frame commits, so a frame that throws part-way does
            // not satisfy Commit's at-least-one-frame rule.
            FrameCount++;
        }
        finally
        {
            // The option bag and the frame are released whether encoding succeeded or threw.
            frameOptions.Dispose();
            frame.Dispose();
        }
    }

    public void Commit()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A repeated Commit does nothing, and Commit with no written frames throws.
        if (_committed) return;
        if (FrameCount == 0) throw new InvalidOperationException("An animated GIF cannot be committed without frames.");
        _encoder.Commit();
        // Passing flushToDisk pushes the operating system's buffered file data to the device, not
        // only the FileStream buffer.
        _stream.Flush(flushToDisk: true);
        _committed = true;
    }

    private static void SetFrameMetadata(
        IWICBitmapFrameEncode frame,
        GifFrameRect rectangle,
        int delayCentiseconds)
    {
        using var metadata = frame.MetadataQueryWriter;
        // Every frame gets the same graphic-control values with transparency off, and only the
        // delay varies. The image-descriptor offsets place the frame's rectangle on the logical
        // screen.
        SetMetadata(metadata, "/grctlext/Disposal", VariantElementType.UByte, (byte)1);
        SetMetadata(metadata, "/grctlext/UserInputFlag", VariantElementType.Bool, false);
        SetMetadata(metadata, "/grctlext/TransparencyFlag", VariantElementType.Bool, false);
        SetMetadata(metadata, "/grctlext/Delay", VariantElementType.UShort,
            checked((ushort)delayCentiseconds));
        SetMetadata(metadata, "/imgdesc/Left", VariantElementType.UShort,
            checked((ushort)rectangle.Left));
        SetMetadata(metadata, "/imgdesc/Top", VariantElementType.UShort,
            checked((ushort)rectangle.Top));
    }

    /// <summary>
    /// NotSupportedException and InvalidOperationException are swallowed, so construction still
    /// succeeds without these fields. Other exceptions propagate.
    /// </summary>
    private void TrySetLogicalScreenMetadata()
    {
        try
        {
            using var metadata = _encoder.MetadataQueryWriter;
            SetMetadata(metadata, "/logscrdesc/Width", VariantElementType.UShort,
                checked((ushort)Width));
            SetMetadata(metadata, "/logscrdesc/Height", VariantElementType.UShort,
                checked((ushort)Height));
        }
        catch (Exception exception) when (
            exception is NotSupportedException or InvalidOperationException)
        {
        }
    }

    private void TrySetLoopForeverMetadata()
    {
        // NETSCAPE2.0 with loop count zero is the interoperable infinite-play
        // application extension.
        try
        {
            // If this throws NotSupportedException, InvalidOperationException or
            // ArgumentException, the GIF is left without looping metadata and construction does
            // not fail.
            using var metadata = _encoder.MetadataQueryWriter;
            var application = new Variant
            {
                Type = VariantType.Vector,
                ElementType = VariantElementType.UByte,
                Value = System.Text.Encoding.ASCII.GetBytes("NETSCAPE2.0")
            };
            metadata.SetMetadataByName("/appext/Application", application);
            var data = new Variant
            {
                Type = VariantType.Vector,
                ElementType = VariantElementType.UByte,
                Value = new byte[] { 3, 1, 0, 0, 0 }
            };
            metadata.SetMetadataByName("/appext/Data", data);
        }
        catch (Exception exception) when (
            exception is NotSupportedException or InvalidOperationException or ArgumentException)
        {
        }
    }

    private static void SetMetadata(
        IWICMetadataQueryWriter metadata,
        string name,
        VariantElementType elementType,
        object value)
    {
        // A Default variant type with an explicit element type lets callers pass scalar byte, bool
        // or ushort values tagged with the matching element kind.
        var variant = new Variant { Type = VariantType.Default, ElementType = elementType, Value = value };
        metadata.SetMetadataByName(name, variant);
    }

    private static uint[] PadPalette(IReadOnlyList<uint> colors)
    {
        // The size starts at 2 and doubles until it covers the color count, up to 256. So 1 or 2
        // colors give 2 entries, 5 give 8, and 200 give 256. Each real color gets its top alpha
        // byte forced to 0xFF, and the extra slots repeat the last real color.
        var size = 2;
        while (size < colors.Count && size < 256) size <<= 1;
        var palette = new uint[size];
        for (var index = 0; index < colors.Count; index++) palette[index] = colors[index] | 0xFF000000u;
        var last = palette[Math.Max(0, colors.Count - 1)];
        for (var index = colors.Count; index < palette.Length; index++) palette[index] = last;
        return palette;
    }

    /// <summary>
    /// Dispose does not commit, so callers need Commit first to get a finished file. The WIC
    /// objects are released before the stream they write to is closed, and repeated calls return at
    /// once.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _palette.Dispose();
        _encoder.Dispose();
        _factory.Dispose();
        _stream.Dispose();
    }
}
