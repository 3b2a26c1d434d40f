using System.Runtime.InteropServices;

namespace OneMouse.Core;

/// <summary>Which OS this process is running on. Advisory only ("big picture"): autodetected from
/// RuntimeInformation, shown read-only in the UI, and trusted in nothing that changes behaviour —
/// it may label a device wrongly. Raspberry Pi is a Linux refinement off the board's device-tree
/// model string (informal, so; a Pi we don't recognise stays Linux).</summary>
public static class OsInfo
{
    /// <summary>
    /// Detected once at type initialisation and never re-read, so a change of device-tree model
    /// needs a restart to show.
    /// </summary>
    public static readonly OsKind Current = Detect();

    private static OsKind Detect()
    {
        if (OperatingSystem.IsWindows()) return OsKind.Windows;
        if (OperatingSystem.IsMacOS()) return OsKind.Mac;
        if (OperatingSystem.IsLinux())
        {
            try
            {
                // A missing or unreadable model file, or any read error caught below, falls back
                // to plain Linux.
                string model = File.Exists("/proc/device-tree/model")
                    ? File.ReadAllText("/proc/device-tree/model") : "";
                if (model.Contains("Raspberry Pi", StringComparison.OrdinalIgnoreCase))
                    return OsKind.RaspberryPi;
            }
            catch { }
            return OsKind.Linux;
        }
        return OsKind.Unknown;
    }

    /// <summary>Short display label for an OS ("" when unknown).</summary>
    public static string Label(OsKind k) => k switch
    {
        OsKind.Windows => "Windows",
        OsKind.Mac => "macOS",
        OsKind.Linux => "Linux",
        OsKind.RaspberryPi => "Raspberry Pi",
        _ => "",
    };
}
