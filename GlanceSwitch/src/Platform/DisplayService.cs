/*
 * Builds the list of monitors with a stable identity, a display name, bounds and DPI scale.
 * Monitor handles and their GDI info come from EnumDisplayMonitors. Each is joined by GDI device
 * name to display-configuration data, which supplies the monitor device path, friendly name and
 * built-in flag. Names that repeat are then given a suffix by screen position. The cursor property
 * reports the origin when the position can't be read.
 */
using System.Runtime.InteropServices;
using Geo = GlanceSwitch.Core.Geometry;

namespace GlanceSwitch.Platform;

/// <summary>Display facts: the monitors with their identity, name, bounds and DPI scale, and the
/// cursor position.</summary>
internal static class DisplayService
{
    public static List<Geo.Display> All()
    {
        // Filled inside the callback, which EnumDisplayMonitors calls once per monitor before it
        // returns, so the list is complete once the call ends.
        var monitors = new List<(nint Handle, Native.MONITORINFOEX Info)>();
        Native.EnumDisplayMonitors(0, 0, (nint monitor, nint _, ref Native.RECT _, nint _) =>
        {
            // cbSize must be set to the extended struct's size so GetMonitorInfo also fills
            // szDevice, the key used for the name lookup.
            var info = new Native.MONITORINFOEX { cbSize = Marshal.SizeOf<Native.MONITORINFOEX>() };
            if (Native.GetMonitorInfo(monitor, ref info))
                monitors.Add((monitor, info));
            // Returning true keeps the enumeration going; a monitor whose info can't be read is
            // skipped without stopping the rest.
            return true;
        }, 0);
        var names = MonitorNames();
        var displays = new List<Geo.Display>();
        var index = 1;
        foreach (var (handle, info) in monitors)
        {
            var rc = info.rcMonitor;
            var device = info.szDevice;
            // On a miss the tuple stays default (null path, null name, not internal), so the
            // identity falls back to the GDI device name and the name to "Display N".
            names.TryGetValue(device, out var monitorIdentity);   // (device path, friendly name, built-in)
            var endpoint = string.IsNullOrEmpty(monitorIdentity.Path)
                ? device
                : monitorIdentity.Path;                           // identity is the path when there is one
            // index counts every enumerated monitor, so a fallback number reflects enumeration
            // order even when other monitors have friendly names.
            var name = monitorIdentity.Internal ? "Built-in Display"
                : !string.IsNullOrWhiteSpace(monitorIdentity.Name) ? monitorIdentity.Name : $"Display {index}";
            // A zero return means success, and the horizontal DPI over 96 gives the scale, e.g.
            // 144 gives 1.5; any failure gives 1.0.
            var dpi = Native.GetDpiForMonitor(handle, 0, out var x, out _) == 0 ? x / 96.0 : 1.0;
            displays.Add(new Geo.Display(
                endpoint, name,
                new Geo.RectD(rc.Left, rc.Top, rc.Right - rc.Left, rc.Bottom - rc.Top),
                dpi, monitorIdentity.Internal));
            index++;
        }
        // Displays sharing a name get a positional suffix.
        foreach (var dupes in displays.GroupBy(d => d.Name).Where(g => g.Count() > 1))
        {
            var spot = 1;
            // Example: two displays named "Monitor" at X 1920 and X 0 become "Monitor (2)" and
            // "Monitor (1)"; equal X is ordered by Y.
            foreach (var d in dupes.OrderBy(d => d.Bounds.X).ThenBy(d => d.Bounds.Y))
            {
                // The group holds the records from before renaming, so each one's list slot is
                // looked up and replaced with the renamed copy.
                var i = displays.IndexOf(d);
                displays[i] = d with { Name = $"{d.Name} ({spot++})" };
            }
        }
        return displays;
    }

    /// <summary>GDI device name → (monitor device path, friendly name, built-in) from the display
    /// configuration: one adapter may drive several monitors, and only a target's own monitor
    /// path tells them apart.</summary>
    private static Dictionary<string, (string Path, string Name, bool Internal)> MonitorNames()
    {
        // Ignoring case lets GDI device names match whatever casing either API reports.
        var names = new Dictionary<string, (string Path, string Name, bool Internal)>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // A failed size query or config query returns the map as it stands, and every monitor
            // then falls back to its GDI name.
            if (Native.GetDisplayConfigBufferSizes(Native.QDC_ONLY_ACTIVE_PATHS,
                    out var pathCount, out var modeCount) != 0) return names;
            var paths = new Native.DISPLAYCONFIG_PATH_INFO[pathCount];
            var modes = new Native.DISPLAYCONFIG_MODE_INFO[modeCount];
            // The counts are passed by ref and may come back smaller, so the loop uses the
            // returned path count.
            if (Native.QueryDisplayConfig(Native.QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths,
                    ref modeCount, modes, IntPtr.Zero) != 0) return names;
            for (var i = 0; i < pathCount; i++)
            {
                var path = paths[i];
                var source = new Native.DISPLAYCONFIG_SOURCE_DEVICE_NAME
                {
                    header = new Native.DISPLAYCONFIG_DEVICE_INFO_HEADER
                    {
                        type = Native.DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME,
                        size = (uint)Marshal.SizeOf<Native.DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                        adapterId = path.sourceInfo.adapterId, id = path.sourceInfo.id,
                    },
                };
                var target = new Native.DISPLAYCONFIG_TARGET_DEVICE_NAME
                {
                    header = new Native.DISPLAYCONFIG_DEVICE_INFO_HEADER
                    {
                        type = Native.DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME,
                        size = (uint)Marshal.SizeOf<Native.DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
                        adapterId = path.targetInfo.adapterId, id = path.targetInfo.id,
                    },
                };
                // The source query yields the GDI device name used as the key, and the target
                // query yields the path, friendly name and output technology. A path is skipped if
                // either query fails.
                if (Native.DisplayConfigGetDeviceInfo(ref source) != 0
                    || Native.DisplayConfigGetDeviceInfo(ref target) != 0) continue;
                var tech = target.outputTechnology;
                var built = tech == Native.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INTERNAL
                    || tech == Native.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_DISPLAYPORT_EMBEDDED
                    || tech == Native.DISPLAYCONFIG_OUTPUT_TECHNOLOGY_UDI_EMBEDDED;
                // TryAdd keeps the first target for a GDI name, so when several paths share one
                // source, later targets are ignored.
                names.TryAdd(source.viewGdiDeviceName,
                    (target.monitorDevicePath, target.monitorFriendlyDeviceName, built));
            }
        }
        catch (Exception error) when (error is EntryPointNotFoundException or DllNotFoundException) { }
        return names;
    }

    public static Geo.PointD Cursor
    {
        get
        {
            if (!Native.GetCursorPos(out var p)) return new Geo.PointD(0, 0);
            return new Geo.PointD(p.X, p.Y);
        }
    }
}
