/*
 * Reads the color description of one display through DXGI, returning null when it cannot be found
 * or described. It walks adapters and their outputs in index order until enumeration fails. It
 * takes the first output whose monitor handle or device name matches, and derives the HDR and
 * wide-gamut flags from that output's color space and bit depth.
 */
using System.Globalization;
using Vortice.DXGI;
using GaldaVio.Core;

namespace GaldaVio.Windows;

internal static class DxgiDisplayColorProbe
{
    public static DisplayColorInfo? TryDescribe(nint monitorHandle, string deviceName)
    {
        try
        {
            using var factory = Vortice.DXGI.DXGI.CreateDXGIFactory1<IDXGIFactory1>();
            for (uint adapterIndex = 0; ; adapterIndex++)
            {
                IDXGIAdapter1? adapter = null;
                try
                {
                    var hr = factory.EnumAdapters1(adapterIndex, out adapter);
                    if (hr.Failure || adapter is null) break;
                    for (uint outputIndex = 0; ; outputIndex++)
                    {
                        IDXGIOutput? output = null;
                        try
                        {
                            hr = adapter.EnumOutputs(outputIndex, out output);
                            if (hr.Failure || output is null) break;
                            var desc = output.Description;
                            // Either a matching handle or a case-insensitive device-name match
                            // selects the output; the finally block still disposes skipped
                            // outputs.
                            if (desc.Monitor != monitorHandle &&
                                !string.Equals(desc.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }
                            // If this query throws, the catch below ends the whole probe with null
                            // rather than trying further outputs.
                            using var output6 = output.QueryInterface<IDXGIOutput6>();
                            var desc1 = output6.Description1;
                            var colorSpace = Convert.ToInt32(desc1.ColorSpace, CultureInfo.InvariantCulture);
                            // Only these four BT.2020 spaces with a G2084 or HLG transfer count as
                            // HDR, whatever the bit depth.
                            bool isHdr = colorSpace is
                                (int)ColorSpaceType.RgbFullG2084NoneP2020 or
                                (int)ColorSpaceType.RgbStudioG2084NoneP2020 or
                                (int)ColorSpaceType.YcbcrStudioGhlgTopLeftP2020 or
                                (int)ColorSpaceType.YcbcrFullGhlgTopLeftP2020;
                            // Any space other than full-range G22 BT.709, or more than 8 bits per
                            // color, is enough, so a 10-bit output in that space is wide gamut but
                            // not HDR.
                            var isWideGamut = colorSpace != (int)ColorSpaceType.RgbFullG22NoneP709 || desc1.BitsPerColor > 8;
                            return new DisplayColorInfo(
                                desc1.ColorSpace.ToString(),
                                checked((int)desc1.BitsPerColor),
                                desc1.MinLuminance,
                                desc1.MaxLuminance,
                                desc1.MaxFullFrameLuminance,
                                isWideGamut,
                                isHdr);
                        }
                        catch (Exception)
                        {
                            return null;
                        }
                        finally
                        {
                            output?.Dispose();
                        }
                    }
                }
                finally
                {
                    adapter?.Dispose();
                }
            }
        }
        catch (Exception)
        {
        }
        // Reached when enumeration runs out without a match, or when creating the factory or
        // enumerating adapters throws.
        return null;
    }
}
