// Stands in for the unserved Vortice.DirectWrite package: IDWriteTextLayout called through its COM vtable (dwrite.dll).
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using VorticeStubs;

namespace Vortice.DirectWrite;

[Guid("53737037-6d14-410b-9bfe-0b182bb70961")]
public unsafe class IDWriteTextLayout : IDWriteTextFormat
{
    public IDWriteTextLayout(IntPtr nativePtr) : base(nativePtr) { }

    private const int NotSufficientBuffer = unchecked((int)0x8007007A);

    /// <summary>Fills the given array and returns the line count the layout has, even when it is larger.</summary>
    public Result GetLineMetrics(LineMetrics[] lineMetrics, out uint actualLineCount)
    {
        uint count;
        int hr;
        fixed (LineMetrics* pointer = lineMetrics)
        {
            hr = ((delegate* unmanaged[Stdcall]<IntPtr, LineMetrics*, uint, uint*, int>)this[59])(NativePointer, pointer, (uint)lineMetrics.Length, &count);
        }
        actualLineCount = count;
        return hr;
    }

    public LineMetrics[] LineMetrics
    {
        get
        {
            GetLineMetrics(Array.Empty<LineMetrics>(), out uint count);
            var metrics = new LineMetrics[count];
            if (count > 0) GetLineMetrics(metrics, out _).CheckError();
            return metrics;
        }
    }

    public TextMetrics Metrics
    {
        get
        {
            TextMetrics metrics;
            ((delegate* unmanaged[Stdcall]<IntPtr, TextMetrics*, int>)this[60])(NativePointer, &metrics).Check();
            return metrics;
        }
    }

    public void HitTestPoint(float pointX, float pointY, out bool isTrailingHit, out bool isInside, out HitTestMetrics hitTestMetrics)
    {
        int trailing, inside;
        HitTestMetrics metrics;
        ((delegate* unmanaged[Stdcall]<IntPtr, float, float, int*, int*, HitTestMetrics*, int>)this[64])(NativePointer, pointX, pointY, &trailing, &inside, &metrics).Check();
        isTrailingHit = trailing != 0;
        isInside = inside != 0;
        hitTestMetrics = metrics;
    }

    public void HitTestTextPosition(uint textPosition, bool isTrailingHit, out float pointX, out float pointY, out HitTestMetrics hitTestMetrics)
    {
        float x, y;
        HitTestMetrics metrics;
        ((delegate* unmanaged[Stdcall]<IntPtr, uint, int, float*, float*, HitTestMetrics*, int>)this[65])(NativePointer, textPosition, isTrailingHit ? 1 : 0, &x, &y, &metrics).Check();
        pointX = x;
        pointY = y;
        hitTestMetrics = metrics;
    }

    public HitTestMetrics[] HitTestTextRange(uint textPosition, uint textLength, float originX, float originY)
    {
        var call = (delegate* unmanaged[Stdcall]<IntPtr, uint, uint, float, float, HitTestMetrics*, uint, uint*, int>)this[66];
        uint count;
        int hr = call(NativePointer, textPosition, textLength, originX, originY, null, 0, &count);
        if (hr != NotSufficientBuffer) hr.Check();
        var metrics = new HitTestMetrics[count];
        if (count == 0) return metrics;
        fixed (HitTestMetrics* pointer = metrics)
        {
            call(NativePointer, textPosition, textLength, originX, originY, pointer, count, &count).Check();
        }
        return count == metrics.Length ? metrics : metrics[..(int)count];
    }
}
