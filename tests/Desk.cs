/*
 * Test harness that builds one machine per Desk through the same Start calls as the program. Each
 * Desk has its own settings file, screens, clipboard and input, and records what its client
 * injects, what it receives and the host's notices. PairedAsync and ConnectAsync bring a client
 * online with a host found by discovery, Until polls for any condition, and DisposeAsync stops the
 * services. Passing an earlier SettingsPath restarts a machine with its identity and pairings.
 */
using System.Collections.Concurrent;
using System.Text;
using OneMouse.Core;
using OneMouse.Stubs;

namespace OneMouse.Core.Tests;

/// <summary>The jobs bind DeskLinke's fixed ports, so they run one at a time.</summary>
[CollectionDefinition("ports", DisableParallelization = true)]
public class PortsCollection { }

/// <summary>One computer running DeskLinke as the start joins it: its stand-ins, settings and folder.</summary>
sealed class Desk : IAsyncDisposable
{
    /// <summary>
    /// Set once per test process before any Desk exists, so every service these tests start reads
    /// the loopback value.
    /// </summary>
    static Desk() => Environment.SetEnvironmentVariable("DESKLINKE_PROBE", "127.0.0.1");

    public readonly string SettingsPath;
    public readonly SettingsStore Settings;
    public readonly StubScreens Screens = new();
    public readonly MemoryClipboard Clipboard = new();
    public readonly StubInput Input;
    public readonly Lines Injected = new();
    public readonly ConcurrentQueue<TransferProgress> Done = new();
    public readonly ConcurrentQueue<string> Notices = new();
    public HostService? Host;
    public ClientService? Client;
    public int Asked;

    Desk(string name, string? settingsPath, ScreenRect? screen)
    {
        // Uses a fresh temporary settings file unless a path is given.
        SettingsPath = settingsPath ?? Path.Combine(Loopback.TempDir(), "settings.json");
        Settings = new SettingsStore(SettingsPath);
        Settings.Update(s => s.Name = name);
        // The screens are set before Input is built on them.
        if (screen is { } r) Screens.Set(new[] { r });
        Input = new StubInput(Screens);
    }

    public Guid Id => Settings.Identity.DeviceId;
    public string Clip => Clipboard.GetTextAsync().Result;

    /// <summary>
    /// Always accepts and counts each prompt; tests compare Asked to tell whether pairing was asked
    /// again.
    /// </summary>
    Task<bool> Confirm(PairingPrompt p) { Interlocked.Increment(ref Asked); return Task.FromResult(true); }

    public static Desk StartHost(Action<SettingsStore>? before = null, string? settingsPath = null)
    {
        var d = new Desk("Host", settingsPath, null);
        before?.Invoke(d.Settings);
        d.Host = Start.Host(d.Settings, d.Input, d.Screens, d.Clipboard, d.Confirm);
        d.Host.ReceiveFolder = Loopback.TempDir();
        // Only finished receives are queued, so Done counts the transfers that arrived.
        d.Host.Transfer += p => { if (p.Finished && !p.Sending) d.Done.Enqueue(p); };
        d.Host.Notice += d.Notices.Enqueue;
        return d;
    }

    public static Desk StartClient(string name = "Client", string? settingsPath = null, ScreenRect? screen = null)
    {
        var d = new Desk(name, settingsPath, screen);
        d.Client = Start.Client(d.Settings, new PrintInjector(d.Injected), d.Screens, d.Clipboard, d.Confirm);
        d.Client.ReceiveFolder = Loopback.TempDir();
        d.Client.Transfer += p => { if (p.Finished && !p.Sending) d.Done.Enqueue(p); };
        return d;
    }

    /// <summary>A host and a client that found it by discovery, paired, and are online.</summary>
    public static async Task<(Desk host, Desk client)> PairedAsync(ScreenRect? clientScreen = null, Action<SettingsStore>? before = null)
    {
        var host = StartHost(before);
        var client = StartClient(screen: clientScreen);
        // A failed connection disposes both machines before rethrowing, so the fixed ports are
        // free for the next test.
        try { await client.ConnectAsync(host); }
        catch { await client.DisposeAsync(); await host.DisposeAsync(); throw; }
        return (host, client);
    }

    public async Task ConnectAsync(Desk host)
    {
        // Waits until discovery has listed this host by id before picking it.
        await Until(() => Client!.Found.Any(f => f.Id == host.Id));
        Client!.ConnectTo(Client.Found.First(f => f.Id == host.Id));
        await OnlineAsync(host);
    }

    public async Task OnlineAsync(Desk host)
    {
        // Online means connected on the client side and holding the client's screens on the host
        // side. The lines injected while connecting are then cleared, so a test sees only its own.
        await Until(() => Client!.State == ClientState.Connected && host.Host!.SessionOf(Id)?.Screens.Count > 0);
        Injected.All.Clear();
    }

    /// <summary>
    /// Polls every 20 ms and fails the test once ms have passed: the default of 15000 allows about
    /// 750 checks.
    /// </summary>
    public static async Task Until(Func<bool> done, int ms = 15000)
    {
        for (var waited = 0; !done(); waited += 20)
        {
            Assert.True(waited < ms, "timed out");
            await Task.Delay(20);
        }
    }

    public Task Saw(string line) => Until(() => Injected.All.Contains(line));

    /// <summary>
    /// Disposes the host first, then the client; either may be null.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Host != null) await Host.DisposeAsync();
        if (Client != null) await Client.DisposeAsync();
    }
}

/// <summary>What the injection stand-in prints, a line each.</summary>
sealed class Lines : TextWriter
{
    public readonly ConcurrentQueue<string> All = new();
    public override Encoding Encoding => Encoding.UTF8;
    /// <summary>
    /// Each WriteLine becomes one entry, with null stored as an empty string.
    /// </summary>
    public override void WriteLine(string? value) => All.Enqueue(value ?? "");
}
