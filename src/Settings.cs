/*
 * Holds the app's settings and one record per paired computer as plain settable properties with
 * defaults, so a new instance already has usable values.
 */
namespace OneMouse.Core;

public sealed class PairedDevice
{
    public Guid Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Stored as text; SecureChannel mixes the decoded pairing key into later handshakes.
    /// </summary>
    public string Key { get; set; } = "";               // base64, 32 bytes
    public double Speed { get; set; } = 1;
    public double ScrollSpeed { get; set; } = 1;

    public string? BluetoothAddress { get; set; }
    /// <summary>
    /// Optional, so null means none is recorded.
    /// </summary>
    public string? LastIp { get; set; }

    /// <summary>Where the other computer is reached from here.</summary>
    public Side? Side { get; set; }
}

public sealed class AppSettings
{
    /// <summary>
    /// Every new instance gets a random id; it stays the same across runs only if a saved value
    /// overwrites it.
    /// </summary>
    public Guid DeviceId { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = Environment.MachineName;
    public Role Role { get; set; }

    public bool StartWithSystem { get; set; } = true;
    public bool ShareKeyboard { get; set; } = true;
    public bool ShareClipboard { get; set; } = true;
    public bool PlaySwitchSound { get; set; }

    public bool PlayFileSound { get; set; } = true;
    public bool OpenReceivedFolder { get; set; } = true;
    // 0–100.
    public int SoundVolume { get; set; } = 60;

    public string? LicenseToken { get; set; }
    public DateTime? TrialStarted { get; set; }
    public DateTime? LicenseCheckedAt { get; set; }
    public string? SkippedVersion { get; set; }

    /// <summary>
    /// Starts empty, so with no saved devices every peer goes through pairing.
    /// </summary>
    public List<PairedDevice> Devices { get; set; } = new();
}
