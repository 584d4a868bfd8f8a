using System.Drawing;
using System.Runtime.InteropServices;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Color = System.Drawing.Color;
using Size = System.Drawing.Size;

namespace GaldaVio.Windows;

/// <summary>
/// Live glass for one window: the desktop under the window, taken from the monitor's capture feed,
/// is cut out (Extract), blurred down a short pyramid (Down) and back up (Up), then the panes are
/// composed over it with the window's own painted content on top (Compose) and shown through the
/// window's swap chain. Work happens on <see cref="GlassRenderThread"/> and only when the desktop
/// under the window, the content, the panes or the size changed. Shader slots: t0 input, t1 frost,
/// t2 content, t3 panes, u0 output (RGBA, copied to the RGBA swap chain), u1 change flags, b0 <see cref="GlassParams"/>, s0 clamp.
/// </summary>
internal sealed class GlassWindowRenderer : IDisposable
{
    /// <summary>Blur pyramid depth: each level halves the size, so 4 levels frost by 16x.</summary>
    private const int Levels = 4;
    private const int Group = 8;

    private readonly IntPtr _window;
    private readonly GlassContentSurface _content;
    private readonly GlassDevice.Resources _gpu;
    private readonly GlassFeedDirt _dirt = new();
    private readonly object _stateGate = new();
    private GlassDesktopFeed? _feed;
    private IDXGISwapChain1? _swapChain;
    private Target? _extract;
    private readonly Target?[] _down = new Target?[Levels];
    private readonly Target?[] _up = new Target?[Levels];
    private Target? _output;
    private ID3D11Texture2D? _contentTexture;
    private ID3D11ShaderResourceView? _contentView;
    private ID3D11Buffer? _panesBuffer;
    private ID3D11ShaderResourceView? _panesView;
    private GlassPaneData[] _panes = [];
    private GlassLook _look = new(Color.FromArgb(200, 32, 32, 36), true, 1f);
    private Rectangle _screenBounds;
    private float _scale = 1f;
    private Size _size;
    private bool _stateChanged = true;
    private bool _disposed;

    public GlassWindowRenderer(IntPtr window, nint monitor, Rectangle screenBounds, GlassContentSurface content)
    {
        _window = window;
        _content = content ?? throw new ArgumentNullException(nameof(content));
        _gpu = GlassDevice.Current ?? throw new NotSupportedException("Live glass needs the glass GPU device.");
        _screenBounds = screenBounds;
        _feed = GlassDesktopFeed.Acquire(monitor);
        _feed?.Subscribe(_dirt);
        GlassRenderThread.Register(this);
    }

    /// <summary>
    /// Capacity for a surface that must hold <paramref name="size"/>: a quarter more than asked,
    /// in steps of 64 pixels, never below the current capacity, so resizing a window by dragging
    /// reallocates only now and then.
    /// </summary>
    public static Size Grow(Size capacity, Size size)
    {
        static int Next(int current, int wanted) =>
            wanted <= current ? current : Math.Max(current, (wanted + wanted / 4 + 63) / 64 * 64);
        return new Size(Next(capacity.Width, size.Width), Next(capacity.Height, size.Height));
    }

    /// <summary>The window's place on the desktop and its DPI scale.</summary>
    public void SetPlacement(Rectangle screenBounds, float scale)
    {
        lock (_stateGate)
        {
            _screenBounds = screenBounds;
            _scale = Math.Max(0.5f, scale);
            _stateChanged = true;
        }

        GlassRenderThread.Wake();
    }

    public void SetLook(GlassLook look)
    {
        lock (_stateGate)
        {
            _look = look;
            _stateChanged = true;
        }

        GlassRenderThread.Wake();
    }

    public void SetPanes(IReadOnlyList<GlassPaneData> panes)
    {
        ArgumentNullException.ThrowIfNull(panes);
        lock (_stateGate)
        {
            if (panes.SequenceEqual(_panes)) return;
            _panes = panes.ToArray();
            _stateChanged = true;
        }

        GlassRenderThread.Wake();
    }

    /// <summary>Renders one frame when anything it shows changed; called on the glass thread.</summary>
    public void RenderIfNeeded()
    {
        if (_disposed || _feed is null) return;
        Rectangle bounds;
        bool stateChanged;
        lock (_stateGate)
        {
            bounds = _screenBounds;
            stateChanged = _stateChanged;
            _stateChanged = false;
        }

        var relative = new Rectangle(bounds.X - _feed.Bounds.X, bounds.Y - _feed.Bounds.Y, bounds.Width, bounds.Height);
        var desktopChanged = _dirt.Take(relative);
        if (!stateChanged && !desktopChanged && !_content.HasChanges) return;
        try
        {
            lock (GlassDevice.Gate)
            {
                Render(bounds);
            }
        }
        catch (SharpGen.Runtime.SharpGenException exception)
        {
            // A lost device or window ends the glass for this window; the window keeps its
            // painted fallback.
            System.Diagnostics.Trace.WriteLine("Live glass stopped: " + exception.Message);
            Dispose();
        }
    }

    private void Render(Rectangle bounds)
    {
        var size = _content.Size;
        if (size.Width <= 0 || size.Height <= 0 || _feed?.View is null) return;
        EnsureTargets(size);
        var context = _gpu.Context;
        _content.Upload(context, _contentTexture!);
        GlassPaneData[] panes;
        GlassLook look;
        float scale;
        lock (_stateGate)
        {
            panes = _panes;
            look = _look;
            scale = _scale;
        }

        UploadPanes(panes);
        var parameters = new GlassParams
        {
            OutputWidth = size.Width,
            OutputHeight = size.Height,
            InputWidth = _feed.FrameSize.Width,
            InputHeight = _feed.FrameSize.Height,
            InputTexelX = 1f / Math.Max(1, _feed.FrameSize.Width),
            InputTexelY = 1f / Math.Max(1, _feed.FrameSize.Height),
            OriginX = bounds.X - _feed.Bounds.X,
            OriginY = bounds.Y - _feed.Bounds.Y,
            BaseR = look.Base.R / 255f,
            BaseG = look.Base.G / 255f,
            BaseB = look.Base.B / 255f,
            BaseA = look.Base.A / 255f * Math.Clamp(look.Strength, 0f, 1f),
            Dark = look.Dark ? 1f : 0f,
            Vibrance = 1.1f,
            SlabLimit = 1f,
            Scale = scale,
            LightX = 0.3f,
            LightY = 0f,
            Margin = 2f * scale,
            TileColumns = (uint)((size.Width + Group - 1) / Group),
            CanvasX = 0,
            CanvasY = 0,
            CanvasWidth = size.Width,
            CanvasHeight = size.Height,
            HoleCount = (uint)panes.Length,
        };

        // Extract: the window's part of the desktop, at window size.
        Dispatch(_gpu.Extract, parameters, size, _feed.View, null, _extract!);
        // Down: halve level by level; Up: double back, blending with the level above.
        var source = _extract!;
        for (var level = 0; level < Levels; level++)
        {
            var target = _down[level]!;
            var levelParameters = parameters with { };
            levelParameters.FrostTexelX = 1f / source.Size.Width;
            levelParameters.FrostTexelY = 1f / source.Size.Height;
            levelParameters.FrostLimitX = source.Size.Width;
            levelParameters.FrostLimitY = source.Size.Height;
            levelParameters.FrostDiv = 1f / 4f;
            Dispatch(_gpu.Down, levelParameters, target.Size, source.View, null, target);
            source = target;
        }

        for (var level = Levels - 1; level >= 0; level--)
        {
            var target = _up[level]!;
            var levelParameters = parameters with { };
            levelParameters.FrostTexelX = 1f / source.Size.Width;
            levelParameters.FrostTexelY = 1f / source.Size.Height;
            levelParameters.SoftTexelX = 1f / target.Size.Width;
            levelParameters.SoftTexelY = 1f / target.Size.Height;
            levelParameters.FrostLimitX = source.Size.Width;
            levelParameters.FrostLimitY = source.Size.Height;
            levelParameters.SoftLimitX = target.Size.Width;
            levelParameters.SoftLimitY = target.Size.Height;
            levelParameters.SoftDiv = 1f / 8f;
            var above = level == 0 ? _extract! : _down[level - 1]!;
            Dispatch(_gpu.Up, levelParameters, target.Size, source.View, above.View, target);
            source = target;
        }

        // Compose: panes over the frost, content over the panes.
        parameters.FrostTexelX = 1f / source.Size.Width;
        parameters.FrostTexelY = 1f / source.Size.Height;
        parameters.FrostLimitX = source.Size.Width;
        parameters.FrostLimitY = source.Size.Height;
        context.CSSetShaderResources(2, 2, [_contentView!, _panesView]);
        Dispatch(_gpu.Compose, parameters, size, _extract!.View, source.View, _output!);
        context.CSSetShaderResources(2, 2, new ID3D11ShaderResourceView[2]);
        using (var back = _swapChain!.GetBuffer<ID3D11Texture2D>(0))
        {
            context.CopyResource(back, _output!.Texture);
        }

        _swapChain.Present(0, PresentFlags.None).CheckError();
    }

    private void Dispatch(
        ID3D11ComputeShader shader,
        GlassParams parameters,
        Size size,
        ID3D11ShaderResourceView input,
        ID3D11ShaderResourceView? frost,
        Target output)
    {
        var context = _gpu.Context;
        context.UpdateSubresource(in parameters, _gpu.Params);
        context.CSSetShader(shader);
        context.CSSetConstantBuffers(0, 1, [_gpu.Params]);
        context.CSSetSamplers(0, 1, [_gpu.Clamp]);
        context.CSSetShaderResources(0, 2, [input, frost!]);
        context.CSSetUnorderedAccessViews(0, 2, [output.Access, _gpu.ChangedView], []);
        context.Dispatch((uint)((size.Width + Group - 1) / Group), (uint)((size.Height + Group - 1) / Group), 1);
        context.CSSetShaderResources(0, 2, new ID3D11ShaderResourceView[2]);
        context.CSSetUnorderedAccessViews(0, 2, new ID3D11UnorderedAccessView[2], []);
    }

    private void UploadPanes(GlassPaneData[] panes)
    {
        var count = Math.Max(1, panes.Length);
        var stride = Marshal.SizeOf<GlassPaneData>();
        if (_panesBuffer is null || _panesBuffer.Description.ByteWidth < count * stride)
        {
            _panesView?.Dispose();
            _panesBuffer?.Dispose();
            var capacity = Math.Max(8, count * 2);
            _panesBuffer = _gpu.Device.CreateBuffer(new BufferDescription(
                (uint)(capacity * stride), BindFlags.ShaderResource, ResourceUsage.Default,
                CpuAccessFlags.None, ResourceOptionFlags.BufferStructured, (uint)stride));
            _panesView = _gpu.Device.CreateShaderResourceView(_panesBuffer, new ShaderResourceViewDescription
            {
                Format = Format.Unknown,
                ViewDimension = Vortice.Direct3D.ShaderResourceViewDimension.Buffer,
                Buffer = new BufferShaderResourceView { FirstElement = 0, NumElements = (uint)capacity },
            });
        }

        if (panes.Length == 0) return;
        unsafe
        {
            fixed (GlassPaneData* data = panes)
            {
                _gpu.Context.UpdateSubresource(_panesBuffer, 0,
                    new Box(0, 0, 0, panes.Length * stride, 1, 1), (nint)data, (uint)(panes.Length * stride), 0);
            }
        }
    }

    private void EnsureTargets(Size size)
    {
        if (size == _size && _swapChain is not null) return;
        ReleaseTargets();
        _size = size;
        var device = _gpu.Device;
        _extract = new Target(device, size);
        var level = size;
        for (var index = 0; index < Levels; index++)
        {
            level = new Size(Math.Max(1, (level.Width + 1) / 2), Math.Max(1, (level.Height + 1) / 2));
            _down[index] = new Target(device, level);
        }

        for (var index = 0; index < Levels; index++)
        {
            _up[index] = new Target(device, index == 0 ? size : _down[index - 1]!.Size);
        }

        _output = new Target(device, size, Format.R8G8B8A8_UNorm);
        _contentTexture = device.CreateTexture2D(new Texture2DDescription(
            Format.B8G8R8A8_UNorm, (uint)size.Width, (uint)size.Height, 1, 1,
            BindFlags.ShaderResource, ResourceUsage.Default, CpuAccessFlags.None));
        _contentView = device.CreateShaderResourceView(_contentTexture);
        _content.MarkAll();
        using var dxgiDevice = device.QueryInterface<IDXGIDevice>();
        using var adapter = dxgiDevice.GetAdapter();
        using var factory = adapter.GetParent<IDXGIFactory2>();
        _swapChain = factory.CreateSwapChainForHwnd(device, _window, new SwapChainDescription1
        {
            Width = (uint)size.Width,
            Height = (uint)size.Height,
            Format = Format.R8G8B8A8_UNorm,
            BufferCount = 2,
            BufferUsage = Usage.RenderTargetOutput,
            SampleDescription = new SampleDescription(1, 0),
            SwapEffect = SwapEffect.FlipDiscard,
            Scaling = Scaling.Stretch,
            AlphaMode = Vortice.DXGI.AlphaMode.Ignore,
        });
    }

    private void ReleaseTargets()
    {
        _extract?.Dispose();
        _extract = null;
        for (var index = 0; index < Levels; index++)
        {
            _down[index]?.Dispose();
            _down[index] = null;
            _up[index]?.Dispose();
            _up[index] = null;
        }

        _output?.Dispose();
        _output = null;
        _contentView?.Dispose();
        _contentView = null;
        _contentTexture?.Dispose();
        _contentTexture = null;
        _swapChain?.Dispose();
        _swapChain = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        GlassRenderThread.Unregister(this);
        _feed?.Unsubscribe(_dirt);
        _feed?.Release();
        _feed = null;
        lock (GlassDevice.Gate)
        {
            ReleaseTargets();
            _panesView?.Dispose();
            _panesBuffer?.Dispose();
        }
    }

    /// <summary>A read-write texture of one pass.</summary>
    private sealed class Target : IDisposable
    {
        public Target(ID3D11Device device, Size size, Format format = Format.R16G16B16A16_Float)
        {
            Size = size;
            Texture = device.CreateTexture2D(new Texture2DDescription(
                format, (uint)size.Width, (uint)size.Height, 1, 1,
                BindFlags.ShaderResource | BindFlags.UnorderedAccess, ResourceUsage.Default, CpuAccessFlags.None));
            View = device.CreateShaderResourceView(Texture);
            Access = device.CreateUnorderedAccessView(Texture);
        }

        public Size Size { get; }

        public ID3D11Texture2D Texture { get; }

        public ID3D11ShaderResourceView View { get; }

        public ID3D11UnorderedAccessView Access { get; }

        public void Dispose()
        {
            Access.Dispose();
            View.Dispose();
            Texture.Dispose();
        }
    }
}
