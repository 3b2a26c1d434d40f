/*
 * Checks that SettingsStore persists to its JSON file. A second store on the same path reads back
 * the identity, role, paired device and key, and Forget removes the device for later readers. A
 * corrupt file gives fresh defaults. A store made without a path copies the settings from the
 * OneMouse folder under XDG_CONFIG_HOME once.
 */
using OneMouse.Core;

namespace OneMouse.Core.Tests;

public class SettingsStoreTests
{
    [Fact]
    public void SettingsWithAPairedDeviceAreReadBackByANewStore()
    {
        var path = Path.Combine(Loopback.TempDir(), "settings.json");
        var store = new SettingsStore(path);
        var peer = Guid.NewGuid();
        store.SaveKey(peer, "Laptop", new byte[] { 1, 2, 3 });
        // Devices[0] is the device SaveKey just added, since the store started empty.
        store.Update(s => { s.Role = Role.Host; s.Devices[0].Side = Side.Top; s.Devices[0].Speed = 2.5; });

        var again = new SettingsStore(path);
        Assert.Equal(store.Identity, again.Identity);
        Assert.Equal(Role.Host, again.Current.Role);
        Assert.Equal(new byte[] { 1, 2, 3 }, again.GetKey(peer));
        var d = again.Device(peer)!;
        Assert.Equal(("Laptop", Side.Top, 2.5), (d.Name, d.Side, d.Speed));
        again.Forget(peer);
        Assert.Empty(new SettingsStore(path).Devices());
    }

    [Fact]
    public void ACorruptFileGivesFreshSettings()
    {
        var path = Path.Combine(Loopback.TempDir(), "settings.json");
        File.WriteAllText(path, "{ not json");
        var store = new SettingsStore(path);
        // Fresh settings get a new non-empty device id and clipboard sharing turned on.
        Assert.NotEqual(Guid.Empty, store.Current.DeviceId);
        Assert.Empty(store.Devices());
        Assert.True(store.Current.ShareClipboard);
    }

    [Fact]
    public void TheOldOneMouseSettingsAreCopiedOnce()
    {
        var config = Loopback.TempDir();
        var old = new SettingsStore(Path.Combine(config, "OneMouse", "settings.json"));
        old.Update(s => s.Name = "Old desk");
        // The variable is saved and restored in finally so later tests see the same environment.
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        try
        {
            var moved = new SettingsStore();
            Assert.Equal(old.Identity, moved.Identity);
            moved.Update(s => s.Name = "New desk");
            old.Update(s => s.Name = "Changed later");
            // A later store reads the copied file, so a change made afterwards to the old settings
            // is not copied again.
            Assert.Equal("New desk", new SettingsStore().Current.Name);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before); }
    }
}
