using System.Runtime.InteropServices;
using GaldaVio.Imaging;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace GaldaVio.Windows;

/// <summary>
/// Hands finished Skia GPU frames to the export's Direct3D 11 device without going through the
/// frame's own pixel buffer: a frame is copied into one of a few pinned slots as it is handed
/// off, and opened on the export device as a texture when its turn to be encoded comes. A slot
/// stays taken from hand-off until Close, so at most <see cref="SlotCount"/> frames are in flight.
/// </summary>
internal sealed class SkiaGpuHandoff : IDisposable
{
    private const int SlotCount = 4;
    private const int WaitSliceMilliseconds = 50;

    private readonly ID3D11Device _device;
    private readonly ID3D11DeviceContext _context;
    private readonly Slot[] _slots = new Slot[SlotCount];
    private readonly SemaphoreSlim _free = new(SlotCount, SlotCount);
    private readonly object _gate = new();
    private long _generation;
    private bool _disposed;

    private SkiaGpuHandoff(ID3D11Device device, int width, int height)
    {
        _device = device;
        _context = device.ImmediateContext;
        Width = width;
        Height = height;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Identifies one handed-off frame: its slot and the hand-off that filled it.</summary>
    internal readonly record struct Ticket(int Slot, long Generation);

    /// <summary>Null when Skia draws on the CPU (nothing to hand off) or the sizes are unusable.</summary>
    public static SkiaGpuHandoff? TryCreate(ID3D11Device device, int width, int height)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (width <= 0 || height <= 0 || !SkiaGpu.Available) return null;
        var handoff = new SkiaGpuHandoff(device, width, height);
        try
        {
            for (var index = 0; index < SlotCount; index++)
            {
                handoff._slots[index] = new Slot(device, width, height);
            }

            return handoff;
        }
        catch (SharpGen.Runtime.SharpGenException)
        {
            handoff.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Copies the frame's drawing into a free slot; false (the frame untouched) when the frame is
    /// not this size or the copy fails. Waits for a slot while all are in flight.
    /// </summary>
    public bool TryHandOff(SkiaGpuFrame frame, Action throwIfFailed, CancellationToken cancellation, out Ticket ticket)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(throwIfFailed);
        ObjectDisposedException.ThrowIf(_disposed, this);
        ticket = default;
        if (frame.Info.Width != Width || frame.Info.Height != Height) return false;
        while (!_free.Wait(WaitSliceMilliseconds, cancellation))
        {
            throwIfFailed();
        }

        int index;
        lock (_gate)
        {
            index = Array.FindIndex(_slots, slot => !slot.Taken);
            _slots[index].Taken = true;
        }

        var slot = _slots[index];
        if (!SkiaGpu.ReadBack(frame.Surface, frame.Info, slot.Address, slot.Stride))
        {
            Release(index);
            return false;
        }

        frame.HandedOff();
        slot.Generation = Interlocked.Increment(ref _generation);
        slot.Uploaded = false;
        ticket = new Ticket(index, slot.Generation);
        return true;
    }

    /// <summary>The frame as a texture on the export device; valid until Close.</summary>
    public ID3D11Texture2D Open(Ticket ticket)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var slot = Validate(ticket);
        if (!slot.Uploaded)
        {
            _context.UpdateSubresource(slot.Texture, 0, null, slot.Address, (uint)slot.Stride, 0);
            slot.Uploaded = true;
        }

        return slot.Texture;
    }

    /// <summary>Gives the ticket's slot back; a second Close of the same ticket does nothing.</summary>
    public void Close(Ticket ticket)
    {
        if (_disposed) return;
        var slot = _slots[ticket.Slot];
        lock (_gate)
        {
            if (!slot.Taken || slot.Generation != ticket.Generation) return;
        }

        Release(ticket.Slot);
    }

    private Slot Validate(Ticket ticket)
    {
        if ((uint)ticket.Slot >= SlotCount) throw new ArgumentOutOfRangeException(nameof(ticket));
        var slot = _slots[ticket.Slot];
        if (!slot.Taken || slot.Generation != ticket.Generation)
        {
            throw new InvalidOperationException("The handed-off frame was already closed.");
        }

        return slot;
    }

    private void Release(int index)
    {
        lock (_gate)
        {
            _slots[index].Taken = false;
        }

        _free.Release();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var slot in _slots)
        {
            slot?.Dispose();
        }

        _free.Dispose();
    }

    private sealed class Slot : IDisposable
    {
        private readonly byte[] _pixels;
        private GCHandle _pin;

        public Slot(ID3D11Device device, int width, int height)
        {
            Stride = width * 4;
            _pixels = new byte[checked(Stride * height)];
            _pin = GCHandle.Alloc(_pixels, GCHandleType.Pinned);
            Texture = device.CreateTexture2D(new Texture2DDescription(
                Format.B8G8R8A8_UNorm,
                (uint)width,
                (uint)height,
                1,
                1,
                BindFlags.ShaderResource | BindFlags.RenderTarget,
                ResourceUsage.Default,
                CpuAccessFlags.None));
        }

        public ID3D11Texture2D Texture { get; }

        public int Stride { get; }

        public nint Address => _pin.AddrOfPinnedObject();

        public bool Taken { get; set; }

        public bool Uploaded { get; set; }

        public long Generation { get; set; }

        public void Dispose()
        {
            Texture.Dispose();
            if (_pin.IsAllocated) _pin.Free();
        }
    }
}
