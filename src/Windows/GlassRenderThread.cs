/*
 * Runs one background thread, created by the first Register, that waits on an auto-reset event. On
 * each signal it calls RenderIfNeeded on every registered renderer. Wake can be called from any
 * thread, and several wakes before the thread runs collapse into one pass.
 */
using System.Collections.Generic;
using System.Threading;

namespace GaldaVio.Windows;

/// <summary>
/// Wakes registered renderers on a dedicated background thread running at
/// <see cref="System.Threading.ThreadPriority.AboveNormal"/>.
/// </summary>
internal static class GlassRenderThread
{
   private static readonly object RenderersGate = new();
   private static readonly List<GlassWindowRenderer> Renderers = [];
   private static readonly AutoResetEvent Signal = new(initialState: false);
   private static Thread _thread;

   public static void Register(GlassWindowRenderer renderer)
   {
      lock (RenderersGate)
      {
         Renderers.Add(renderer);
         if (_thread is null)
         {
            _thread = new Thread(Loop) { IsBackground = true, Name = "Aero glass", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
         }
      }
      Wake();
   }

   public static void Unregister(GlassWindowRenderer renderer)
   {
      lock (RenderersGate)
         Renderers.Remove(renderer);
   }

   public static void Wake() => Signal.Set();

   private static void Loop()
   {
      while (true)
      {
         Signal.WaitOne();
         GlassWindowRenderer[] snapshot;
         lock (RenderersGate)
            snapshot = Renderers.ToArray();
         foreach (GlassWindowRenderer renderer in snapshot)
            renderer.RenderIfNeeded();
      }
   }
}
