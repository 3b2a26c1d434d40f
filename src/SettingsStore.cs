/*
 * Keeps app settings and paired-device keys in a per-user JSON file, loading it once in the
 * constructor and rewriting the whole file after each change. Changes go through Update, which
 * applies them under a lock, saves, then raises Changed; device reads take the same lock.
 */
using System.Text.Json;

namespace OneMouse.Core;

public sealed class SettingsStore : IPairingStore
{
    private readonly string _path;
    private readonly object _lock = new();
    public AppSettings Current { get; }
    public event Action? Changed;

    public SettingsStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "DeskLinke", "settings.json");
        // Migration runs only for the default location and must come before the load so that
        // copied settings are read.
        if (path == null) MigrateFromOneMouse(_path);
        AppSettings? loaded = null;
        try
        {
            if (File.Exists(_path))
                loaded = JsonSerializer.Deserialize(File.ReadAllText(_path), Json.AppSettings);
        }
        catch { /* corrupt → fresh */ }
        Current = loaded ?? new AppSettings();
        // A new or id-less file gets a random id, which is written only on the next Update.
        if (Current.DeviceId == Guid.Empty) Current.DeviceId = Guid.NewGuid();
    }

    /// <summary>Keep existing installs paired across the OneMouse → DeskLinke rename.</summary>
    private static void MigrateFromOneMouse(string newPath)
    {
        try
        {
            string old = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "OneMouse", "settings.json");
            // An existing new file is never overwritten, so the copy happens at most once.
            if (File.Exists(newPath) || !File.Exists(old)) return;
            Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
            File.Copy(old, newPath);
        }
        catch { /* migration is best-effort */ }
    }

    public Identity Identity => new(Current.DeviceId, Current.Name);

    public void Update(Action<AppSettings> change)
    {
        lock (_lock) { change(Current); SaveLocked(); }
        // Raised after the lock is released, so handlers run without holding it.
        Changed?.Invoke();
    }

    public PairedDevice? Device(Guid id)
    { lock (_lock) return Current.Devices.FirstOrDefault(d => d.Id == id); }

    public List<PairedDevice> Devices()
    { lock (_lock) return Current.Devices.ToList(); }

    public byte[]? GetKey(Guid peer)
    {
        var d = Device(peer);
        // A null or empty key counts as unpaired and yields null.
        return d is { Key.Length: > 0 } ? Convert.FromBase64String(d.Key) : null;
    }

    public void SaveKey(Guid peer, string? name, byte[] key) => Update(s =>
    {
        var d = s.Devices.FirstOrDefault(x => x.Id == peer);
        // An unknown peer gets a new entry, while a known one has its name and key replaced.
        if (d == null) s.Devices.Add(d = new PairedDevice { Id = peer });
        d.Name = name;
        d.Key = Convert.ToBase64String(key);
    });

    public void Forget(Guid peer) => Update(s => s.Devices.RemoveAll(d => d.Id == peer));

    private void SaveLocked()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // The temp file is moved over the target, so a failed write leaves the previous file
            // in place.
            string tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Current, Json.AppSettings));
            File.Move(tmp, _path, overwrite: true);
        }
        catch { /* next save retries */ }
    }

    private static readonly SettingsJson Json = SettingsJson.Default;
}
