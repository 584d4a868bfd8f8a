/*
 * Lists DirectShow video input devices by walking the system device enumerator's monikers for the
 * video input category and reading each moniker's FriendlyName and DevicePath from its property
 * bag. Each device id is IdPrefix plus the moniker's display name. Extra drops devices already
 * listed, matched by path stem or display name. Bind walks the same monikers again and binds the
 * first one whose display name matches. ForEachMoniker creates and releases the COM objects used
 * for one walk, and releases each moniker once its callback returns.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text.Json.Serialization;
using GaldaVio.Core;

namespace GaldaVio.Windows;

/// <summary>
/// Enumerates capture cameras that Media Foundation's source reader cannot see (notably virtual webcam
/// drivers such as Elgato CamLink Desktop, which register only a DirectShow filter).
/// </summary>
internal static class RecordingDirectShowCameras
{
    /// <summary>
    /// Ids are this prefix plus the moniker display name; Bind strips exactly this many characters,
    /// and IsDirectShowId matches the prefix case-insensitively.
    /// </summary>
    public const string IdPrefix = "dshow:";

    /// <summary>
    /// Passed to CreateClassEnumerator as the device class to list.
    /// </summary>
    private static readonly Guid VideoInputDeviceCategory = new("860BB310-5D01-11d0-BD3B-00A0C911CE86");
    /// <summary>
    /// CLSID activated in ForEachMoniker to get an ICreateDevEnum.
    /// </summary>
    private static readonly Guid SystemDeviceEnum = new("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");

    /// <summary>
    /// Supplies the bind context that GetDisplayName needs.
    /// </summary>
    [DllImport("ole32.dll", EntryPoint = "CreateBindCtx")]
    private static extern int CreateBindCtx(int reserved, out IBindCtx context);

    /// <summary>
    /// A null id makes the conditional call yield null, and null == true is false.
    /// </summary>
    public static bool IsDirectShowId(string id) => id?.StartsWith(IdPrefix, StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Video inputs that are not already represented by a Media Foundation camera of the same path.
    /// </summary>
    public static IReadOnlyList<RecordingCameraDeviceDescriptor> Extra(IReadOnlyList<RecordingCameraDeviceDescriptor> listed)
    {
        // Empty stems are dropped, so an id without a parseable symbolic link never matches a
        // device by path.
        var listedPaths = listed.Select(c => PathStem(c.Id)).Where(s => s.Length > 0)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A device is dropped if either its path stem or its friendly name is already listed; a
        // device with a null DevicePath is checked by name only.
        var listedNames = listed.Select(c => c.DisplayName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Enumerate()
            .Where(device => (device.DevicePath is null || !listedPaths.Contains(PathStem(device.DevicePath)))
                && !listedNames.Contains(device.Name))
            .Select(device => new RecordingCameraDeviceDescriptor(device.Id, device.Name))
            .ToArray();
    }

    /// <summary>All DirectShow video input devices, filters not bound.</summary>
    public static IReadOnlyList<Device> Enumerate()
    {
        var devices = new List<Device>();
        try
        {
            // The visitor always returns false, so every moniker is visited.
            ForEachMoniker((moniker, displayName) =>
            {
                var bag = BindPropertyBag(moniker);
                try
                {
                    // A missing, unreadable or empty FriendlyName becomes "Camera".
                    var name = ReadString(bag, "FriendlyName") ?? "Camera";
                    devices.Add(new Device(IdPrefix + displayName, name, ReadString(bag, "DevicePath")));
                }
                finally
                {
                    if (bag is not null)
                    {
                        Marshal.ReleaseComObject(bag);
                    }
                }
                return false;
            });
        }
        catch (Exception error) when (error is COMException or InvalidCastException or UnauthorizedAccessException)
        {
            // Devices added before the failure are still returned; other exception types
            // propagate.
            LastEnumerationFailure = error;
        }
        return devices;
    }

    /// <summary>
    /// Why the last DirectShow enumeration returned nothing. A COM security refusal is a real,
    /// deterministic condition (a virtual-camera driver can refuse the calling process); recording it
    /// turns "the camera never shows up" from a mystery into a diagnosable stop.
    /// </summary>
    internal static Exception? LastEnumerationFailure { get; private set; }

    /// <summary>Binds the named moniker to a filter. Throws when it is no longer connected.</summary>
    internal static IBaseFilter Bind(string id)
    {
        if (!IsDirectShowId(id))
        {
            throw new ArgumentException("Not a DirectShow camera id.", nameof(id));
        }
        var wanted = id[IdPrefix.Length..];
        IBaseFilter? filter = null;
        ForEachMoniker((moniker, displayName) =>
        {
            if (!string.Equals(displayName, wanted, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // BindToObject takes the IID by ref, so a local copy is needed.
            var id2 = typeof(IBaseFilter).GUID;
            moniker.BindToObject(null, null, ref id2, out var obj);
            filter = (IBaseFilter)obj;
            // Returning true stops the walk at the first match.
            return true;
        });
        // No matching moniker, for example an unplugged device, throws here.
        return filter ?? throw new InvalidOperationException("The DirectShow camera is not connected.");
    }

    private static void ForEachMoniker(Func<IMoniker, string, bool> visit)
    {
        // GetTypeFromCLSID is told to throw if the CLSID cannot be resolved.
        var createDevEnum = (ICreateDevEnum)Activator.CreateInstance(Type.GetTypeFromCLSID(SystemDeviceEnum, true)!)!;
        IEnumMoniker? enumerator = null;
        try
        {
            var deviceClass = VideoInputDeviceCategory;
            // Any nonzero HRESULT or null enumerator ends the walk without visiting anything.
            if (createDevEnum.CreateClassEnumerator(ref deviceClass, out enumerator, 0) != 0 || enumerator is null)
            {
                return;
            }
            // Reused buffer for fetching one moniker per Next call.
            var single = new IMoniker[1];
            // A failing HRESULT is turned into an exception before any moniker is fetched.
            Marshal.ThrowExceptionForHR(CreateBindCtx(0, out var bind));
            try
            {
                // Loops while Next returns 0; any other result ends it.
                while (enumerator.Next(1, single, System.IntPtr.Zero) == 0)
                {
                    var moniker = single[0];
                    try
                    {
                        moniker.GetDisplayName(bind, null, out var displayName);
                        if (visit(moniker, displayName))
                        {
                            return;
                        }
                    }
                    finally
                    {
                        // Runs even when the visitor throws or returns true.
                        Marshal.ReleaseComObject(moniker);
                    }
                }
            }
            finally
            {
                Marshal.ReleaseComObject(bind);
            }
        }
        finally
        {
            if (enumerator is not null)
            {
                Marshal.ReleaseComObject(enumerator);
            }
            Marshal.ReleaseComObject(createDevEnum);
        }
    }

    private static IPropertyBag? BindPropertyBag(IMoniker moniker)
    {
        var iid = typeof(IPropertyBag).GUID;
        try
        {
            // A COMException here yields null, so ReadString returns null and the device gets the
            // default name and a null path.
            moniker.BindToStorage(null, null, ref iid, out var bag);
            return bag as IPropertyBag;
        }
        catch (COMException)
        {
            return null;
        }
    }

    private static string? ReadString(IPropertyBag? bag, string name)
    {
        if (bag is null)
        {
            return null;
        }
        // A nonzero HRESULT, a non-string value or an empty string all give null.
        return bag.Read(name, out var value, System.IntPtr.Zero) == 0 && value is string text && text.Length > 0
            ? text
            : null;
    }

    /// <summary>Device-instance part of a PnP symbolic link, so legacy and PnP paths compare equal.</summary>
    private static string PathStem(string path)
    {
        // For "\\?\a#b#c#{x}\y" the last "#{" is at index 9, giving "\\?\a#b#c"; a path without
        // the "\\?\" start or without "#{" gives an empty string.
        var suffix = path.LastIndexOf("#{", StringComparison.Ordinal);
        return suffix > 0 && path.StartsWith("\\\\?\\", StringComparison.Ordinal) ? path[..suffix] : string.Empty;
    }

    /// <summary>
    /// Id is the prefixed moniker display name; DevicePath is null when the property bag lacks it.
    /// </summary>
    internal readonly record struct Device(string Id, string Name, string? DevicePath);

    [ComImport, Guid("29840822-5B84-11D0-BD3B-00A0C911CE86"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICreateDevEnum
    {
        /// <summary>
        /// PreserveSig returns the HRESULT instead of throwing, so ForEachMoniker can test it.
        /// </summary>
        [PreserveSig]
        int CreateClassEnumerator(ref Guid deviceClass, out IEnumMoniker? enumerator, int flags);
    }

    [ComImport, Guid("55272A00-42CB-11CE-8135-00AA004BB851"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyBag
    {
        /// <summary>
        /// Returns the HRESULT; the error log pointer is passed as zero by ReadString.
        /// </summary>
        [PreserveSig]
        int Read([MarshalAs(UnmanagedType.LPWStr)] string name, out object? value, nint errorLog);
        [PreserveSig]
        int Write([MarshalAs(UnmanagedType.LPWStr)] string name, ref object value);
    }
}
