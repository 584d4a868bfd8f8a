/*
 * Shares one Windows.Graphics.Capture session per monitor handle, reference-counted through
 * Acquire and Release under a static lock. The newest desktop frame is kept in a GPU texture with
 * a shader resource view. Frames arrive on a free-threaded pool, and each is copied into the
 * retained texture under GlassDevice.Gate, either whole or only the reported dirty regions. After
 * each copy, subscribed GlassFeedDirt listeners learn which areas changed, Version is incremented
 * and the render thread is woken. A change in frame size recreates the pool and invalidates the
 * texture, so the next frame is copied whole.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;
using Size = System.Drawing.Size;
using WinRT;
using Windows.Foundation.Metadata;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;

namespace GaldaVio.Windows;

/// <summary>
/// One shared desktop capture per monitor. Every Aero popup on a monitor
/// subscribes to this instead of capturing the desktop on its own.
/// </summary>
internal sealed class GlassDesktopFeed : IDisposable
{
   private static readonly object FeedsGate = new();
   private static readonly Dictionary<nint, GlassDesktopFeed> Feeds = [];
   /// <summary>
   /// Checks whether this capture API exposes dirty-region reporting; without it, every frame is
   /// copied and announced in full.
   /// </summary>
   private static readonly bool DirtyRegionsSupported = ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "DirtyRegionMode");

   // Set it only where the property exists, and treat it as a hint rather
   // than as the frame-rate mechanism.
   private static readonly bool MinUpdateIntervalSupported = ApiInformation.IsPropertyPresent("Windows.Graphics.Capture.GraphicsCaptureSession", "MinUpdateInterval");
   /// <summary>
   /// Frames reporting more dirty regions than this are copied with a single CopyResource.
   /// </summary>
   private const int MaximumCopiedRegions = 24;
   private readonly nint _monitor;
   private readonly GlassDevice.Resources _gpu;
   private readonly object _listenersGate = new();
   private readonly List<GlassFeedDirt> _listeners = new();
   private GraphicsCaptureItem _item;
   private Direct3D11CaptureFramePool _pool;
   private GraphicsCaptureSession _session;
   private int _width;
   private int _height;
   /// <summary>
   /// Count of Acquire calls not yet released, changed only under FeedsGate.
   /// </summary>
   private int _users;
   /// <summary>
   /// False means the retained texture cannot be patched by dirty regions, so the next frame is
   /// copied whole and every listener is fully marked.
   /// </summary>
   private bool _textureValid;
   /// <summary>
   /// Volatile because the capture thread reads it while Dispose sets it from another thread.
   /// </summary>
   private volatile bool _disposed;
   private long _version;

   private GlassDesktopFeed(nint monitor, GlassDevice.Resources gpu)
   {
      _monitor = monitor;
      _gpu = gpu;
   }

   public ID3D11Texture2D Texture { get; private set; }

   public ID3D11ShaderResourceView View { get; private set; }

   public Rectangle Bounds { get; private set; }

   /// <summary>Advances once per delivered desktop frame, never per window paint.</summary>
   public long Version => Volatile.Read(ref _version);

   public Size FrameSize => new(_width, _height);

   public static GlassDesktopFeed Acquire(nint monitor)
   {
      // Callers get null when there is no monitor handle, no current device, or capture fails to
      // start.
      if (monitor == 0 || GlassDevice.Current is not { } gpu)
         return null;
      lock (FeedsGate)
      {
         if (Feeds.TryGetValue(monitor, out GlassDesktopFeed existing))
         {
            existing._users++;
            return existing;
         }
         GlassDesktopFeed feed = new(monitor, gpu);
         if (!feed.Start())
         {
            // A feed that fails to start is disposed and never added to Feeds.
            feed.Dispose();
            return null;
         }
         feed._users = 1;
         Feeds.Add(monitor, feed);
         return feed;
      }
   }

   public void Release()
   {
      lock (FeedsGate)
      {
         // The last release removes the feed from the map, and disposal runs after FeedsGate is
         // released.
         if (--_users > 0)
            return;
         Feeds.Remove(_monitor);
      }
      Dispose();
   }

   public void Subscribe(GlassFeedDirt dirt)
   {
      lock (_listenersGate)
         _listeners.Add(dirt);
      // A new listener has seen no earlier frames, so it is marked fully, outside the lock.
      dirt.MarkAll();
   }

   public void Unsubscribe(GlassFeedDirt dirt)
   {
      lock (_listenersGate)
         _listeners.Remove(dirt);
   }

   private bool Start()
   {
      try
      {
         // The structure's size field is set before the call, and Bounds stays in virtual-screen
         // coordinates.
         NativeMethods.MonitorInfoEx info = new() { Size = Marshal.SizeOf<NativeMethods.MonitorInfoEx>() };
         if (!NativeMethods.GetMonitorInfo(_monitor, ref info))
            return false;
         Bounds = Rectangle.FromLTRB(info.Monitor.Left, info.Monitor.Top, info.Monitor.Right, info.Monitor.Bottom);
         _item = GraphicsCaptureAdapter.CreateCaptureItem(_monitor, window: false);
         if (_item is null)
            return false;
         global::Windows.Graphics.SizeInt32 size = _item.Size;
         _width = size.Width;
         _height = size.Height;
         // Two buffers, free-threaded, so FrameArrived runs on a capture worker thread rather than
         // a UI dispatcher.
         _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_gpu.WinRtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
         _pool.FrameArrived += OnFrameArrived;
         _session = _pool.CreateCaptureSession(_item);
         CaptureSessionCompat.Configure(_session, captureCursor: false);
         if (DirtyRegionsSupported)
            _session.DirtyRegionMode = GraphicsCaptureDirtyRegionMode.ReportOnly;
         if (MinUpdateIntervalSupported)
            _session.MinUpdateInterval = TimeSpan.FromMilliseconds(16);
         _session.StartCapture();
         return true;
      }
      catch (Exception ex) when (ex is not OutOfMemoryException)
      {
         UiWorkJournal.Report("glass-desktop-feed", ex);
         return false;
      }
   }

   private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
   {
      // A cheap early exit; CopyFrame checks again under the device lock because Dispose can run
      // concurrently.
      if (_disposed)
         return;
      try
      {
         using Direct3D11CaptureFrame frame = sender.TryGetNextFrame();
         if (frame is null)
            return;
         global::Windows.Graphics.SizeInt32 size = frame.ContentSize;
         // A size change drops this frame. The following frame at the new size then gets a fresh
         // texture and a full copy.
         if (size.Width != _width || size.Height != _height)
         {
            // The pool keeps its old size until it is recreated at the new one.
            _width = size.Width;
            _height = size.Height;
            _textureValid = false;
            sender.Recreate(_gpu.WinRtDevice, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size);
            return;
         }
         // A null region list means a full copy and a full notification. This happens whenever
         // dirty regions are unsupported or the texture is out of date, as on the first frame.
         IReadOnlyList<global::Windows.Graphics.RectInt32> regions = DirtyRegionsSupported && _textureValid ? frame.DirtyRegions : null;
         if (regions is { Count: 0 })
            return; // nothing changed: the retained texture is still exact.
         using ID3D11Texture2D frameTexture = GraphicsCaptureAdapter.GetTexture(frame.Surface);
         if (!CopyFrame(frameTexture, size, regions))
            return;
         Notify(regions);
         // Runs only after a successful copy, so frames with no dirty regions or a disposed feed
         // do not advance Version.
         Interlocked.Increment(ref _version);
         GlassRenderThread.Wake();
      }
      catch (Exception ex) when (ex is COMException or ObjectDisposedException or InvalidOperationException or SharpGen.Runtime.SharpGenException)
      {
         // A failure leaves the retained texture uncertain, so the next frame is copied and
         // announced in full.
         _textureValid = false;
      }
   }

   private bool CopyFrame(ID3D11Texture2D texture, global::Windows.Graphics.SizeInt32 size, IReadOnlyList<global::Windows.Graphics.RectInt32> regions)
   {
      lock (GlassDevice.Gate)
      {
         if (_disposed)
            return false;
         // A new texture has no content, so clearing the regions forces a whole copy.
         if (Texture is null || Texture.Description.Width != size.Width || Texture.Description.Height != size.Height)
         {
            View?.Dispose();
            Texture?.Dispose();
            Texture2DDescription textureDescription = new()
            {
               Width = (uint)size.Width,
               Height = (uint)size.Height,
               MipLevels = 1,
               ArraySize = 1,
               Format = Format.B8G8R8A8_UNorm,
               SampleDescription = new SampleDescription(1, 0),
               Usage = ResourceUsage.Default,
               BindFlags = BindFlags.ShaderResource,
            };
            Texture = _gpu.Device.CreateTexture2D(textureDescription);
            View = _gpu.Device.CreateShaderResourceView(Texture);
            regions = null;
         }
         if (regions is null || regions.Count > MaximumCopiedRegions)
            _gpu.Context.CopyResource(Texture, texture);
         else
         {
            foreach (global::Windows.Graphics.RectInt32 rectangle in regions)
            {
               // Regions are clamped to the frame. With width 1920, X = -5 and Width = 20 become
               // columns 0..15, and empty results are skipped.
               int left = Math.Clamp(rectangle.X, 0, size.Width);
               int top = Math.Clamp(rectangle.Y, 0, size.Height);
               int right = Math.Clamp(rectangle.X + rectangle.Width, 0, size.Width);
               int bottom = Math.Clamp(rectangle.Y + rectangle.Height, 0, size.Height);
               if (right > left && bottom > top)
                  _gpu.Context.CopySubresourceRegion(Texture, 0, (uint)left, (uint)top, 0, texture, 0, new Box(left, top, 0, right, bottom, 1));
            }
         }
         _textureValid = true;
         return true;
      }
   }

   /// <summary>
   /// Listeners are called while _listenersGate is held. Regions are passed in frame pixel
   /// coordinates, and a null list marks everything.
   /// </summary>
   private void Notify(IReadOnlyList<global::Windows.Graphics.RectInt32> regions)
   {
      lock (_listenersGate)
      {
         foreach (GlassFeedDirt listener in _listeners)
         {
            if (regions is null)
               listener.MarkAll();
            else
            {
               foreach (global::Windows.Graphics.RectInt32 region in regions)
                  listener.Mark(new Rectangle(region.X, region.Y, region.Width, region.Height));
            }
         }
      }
   }

   public void Dispose()
   {
      if (_disposed)
         return;
      _disposed = true;
      try
      {
         // Unhooking the event first keeps later callbacks from reaching a torn-down feed, and
         // teardown exceptions of these kinds are ignored.
         if (_pool is not null)
            _pool.FrameArrived -= OnFrameArrived;
         _session?.Dispose();
         _pool?.Dispose();
      }
      catch (Exception ex) when (ex is COMException or ObjectDisposedException or InvalidOperationException)
      {
      }
      _session = null;
      _pool = null;
      _item = null;
      // Taken under the same lock as CopyFrame, so a copy in progress finishes before the texture
      // and view are released.
      lock (GlassDevice.Gate)
      {
         View?.Dispose();
         Texture?.Dispose();
         View = null;
         Texture = null;
      }
   }
}
