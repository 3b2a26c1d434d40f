/*
 * Runs host and client end to end on this machine through the same Start calls as the program, so
 * the tests share fixed ports and run one at a time. Each test builds Desk objects, drives the
 * host's input or the services directly, and waits with Desk.Until for injected lines, states or
 * files. Where persistence matters, settings are reread from disk. Restarting a Desk on an earlier
 * SettingsPath brings a machine back with its identity and pairings.
 */
using System.Net;
using System.Net.Sockets;
using OneMouse.Core;

namespace OneMouse.Core.Tests;

/// <summary>The host and client jobs, through HostService and ClientService as the start joins them.</summary>
[Collection("ports")]
public class JobTests
{
    [Fact]
    public async Task TheClientFindsTheHostPairsAndReconnectsWithoutAsking()
    {
        await using var host = Desk.StartHost();
        // The trial start is kept so it can be compared after the host restarts.
        var (h, trial) = (host.Host!, host.Settings.Current.TrialStarted);
        Assert.Equal(new LicenseStatus(LicenseKind.Trial, 14), h.License);
        await using var client = Desk.StartClient();
        await client.ConnectAsync(host);
        // Each side is asked once on the first pairing.
        Assert.Equal((1, 1), (host.Asked, client.Asked));
        Assert.Equal("127.0.0.1", client.Settings.Devices().Single().LastIp);
        // The first client is placed on the right.
        Assert.Equal(Side.Right, h.PlacementOf(client.Id));
        // Both ends report a latency only after measuring it; until then the value is negative.
        await Desk.Until(() => h.SessionOf(client.Id)!.LatencyMs >= 0 && client.Client!.LatencyMs >= 0);
        Assert.Equal((OsInfo.Current, OsInfo.Current, "Wi-Fi"), (h.OsOf(client.Id), client.Client!.HostOs, client.Client.Transport));
        await client.DisposeAsync();

        // A client restarted on the same settings reconnects without either side asking again:
        // host.Asked stays 1.
        await using (var again = Desk.StartClient(settingsPath: client.SettingsPath))
        {
            await again.OnlineAsync(host);
            Assert.Equal((1, 0), (host.Asked, again.Asked));
        }
        // With the saved radio out of reach, the client falls back to its last IP, then to discovery by id.
        foreach (var lastIp in new[] { "127.0.0.1", null })
        {
            // Edits the saved pairing on disk before the next client reads it, giving the radio an
            // address it cannot reach.
            new SettingsStore(client.SettingsPath).Update(s => { s.Devices[0].BluetoothAddress = "00:00:00:00:00:00"; s.Devices[0].LastIp = lastIp; });
            await using var again = Desk.StartClient(settingsPath: client.SettingsPath);
            await again.OnlineAsync(host);
            // Both times the client comes back over Wi-Fi without a prompt.
            Assert.Equal(("Wi-Fi", 0), (again.Client!.Transport, again.Asked));
            // Only a discovery match brings the radio's address back with it.
            Assert.Equal(lastIp == null, again.Settings.Devices()[0].BluetoothAddress != "00:00:00:00:00:00");
        }
        await host.DisposeAsync();
        await using var restarted = Desk.StartHost(settingsPath: host.SettingsPath);
        // A restarted host reads the same trial start instead of beginning a new trial.
        Assert.Equal(trial, restarted.Settings.Current.TrialStarted);
    }

    [Fact]
    public async Task AClientWhoseHandshakeTimesOutGoesOnLookingForItsHost()
    {
        // Pairs once, then stops both, so the client's saved settings point at a host that is
        // gone.
        var (host, client) = await Desk.PairedAsync();
        await client.DisposeAsync();
        await host.DisposeAsync();
        // A host that takes the connection and never answers holds the handshake for its three minutes.
        var silent = new TcpListener(IPAddress.Loopback, 31240);
        // The listener takes the port the client dials; the accept below proves the client reached
        // it.
        silent.Start();
        await using var again = Desk.StartClient(settingsPath: client.SettingsPath);
        using var held = await silent.AcceptTcpClientAsync(new CancellationTokenSource(15000).Token);
        // Stopping the listener leaves the accepted connection open and silent, so the client
        // stays in its handshake.
        silent.Stop();
        // The real host starts on its saved settings while the client still waits; the 200-second
        // limit covers the handshake timeout and the client's next try.
        await using var restarted = Desk.StartHost(settingsPath: host.SettingsPath);
        await Desk.Until(() => again.Client!.State == ClientState.Connected, 200_000);
    }

    [Fact]
    public async Task AScanListsTheHostAndPickingItPairsAndReconnectsOverBluetooth()
    {
        await using var host = Desk.StartHost();
        await using var client = Desk.StartClient();
        // The scan adds a Bluetooth entry for the host to Found.
        await client.Client!.ScanBluetoothAsync();
        var radio = client.Client.Found.Single(f => f.Id == host.Id && f.Transport == "Bluetooth");
        // Wi-Fi discovery also lists the host with the same radio address, since the host
        // announces it.
        await Desk.Until(() => client.Client.Found.Any(f => f.Transport == "Wi-Fi" && f.BluetoothAddress == radio.Address));
        client.Client.ConnectTo(radio);
        await client.OnlineAsync(host);
        // Pairing over Bluetooth still asks each side once, and the radio address is saved for the
        // next start.
        Assert.Equal(("Bluetooth", 1, 1), (client.Client.Transport, host.Asked, client.Asked));
        Assert.Equal(radio.Address, client.Settings.Devices().Single().BluetoothAddress);
        await client.DisposeAsync();

        await using var again = Desk.StartClient(settingsPath: client.SettingsPath);
        await again.OnlineAsync(host);
        // The restarted client goes straight back over Bluetooth without asking.
        Assert.Equal(("Bluetooth", 0), (again.Client!.Transport, again.Asked));
    }

    [Fact]
    public async Task TheCursorCrossesAtTheScaledSpotDrivesTheClientAndIsPushedHome()
    {
        // The client's screen is 2560 by 1440.
        var (host, client) = await Desk.PairedAsync(new ScreenRect(0, 0, 2560, 1440));
        await using var _ = host; await using var __ = client;
        var input = host.Input;
        // The cursor enters the client at x 1 and keeps its relative height: the host's mid-height
        // becomes 720 on the 1440-high screen.
        input.Motion(5000, 0);                      // from the centre to the right edge
        await client.Saw("inject: cursor at 1,720");
        Assert.Equal(ClientState.MouseHere, client.Client!.State);
        // Client positions follow the relative motion: 1 plus 100 gives 101.
        input.Motion(100, 0);
        input.Button(MouseButton.Left, true);
        input.Button(MouseButton.Left, false);
        input.Wheel(0, 3);
        // 0x1E with Down arrives as key 30 down, and extended 0x48 without Down arrives as key 103
        // up, the same numbers PcToLinux returns for these scans in the core tests. After
        // ShareKeyboard is turned off, the 0x30 press injects nothing.
        input.Key(0x1E, KeyFlags.Down);
        input.Key(0x48, KeyFlags.Extended);
        host.Settings.Update(s => s.ShareKeyboard = false);
        input.Key(0x30, KeyFlags.Down);
        // Moving back past the client's left edge brings the cursor home, and the client injects
        // its all-released line.
        input.Motion(-500, 0);
        await client.Saw("inject: all released");
        Assert.Equal(new[] { "inject: cursor at 1,720", "inject: cursor at 101,720", "inject: Left down", "inject: Left up",
            "inject: wheel 0,3", "inject: key 30 down", "inject: key 103 up", "inject: all released" }, client.Injected.All);
        // The host cursor returns just inside the right edge it left from, at the same height, and
        // no device is active.
        Assert.Equal((1918, 540), input.Cursor);
        Assert.Null(host.Host!.Active);
    }

    [Fact]
    public async Task ADragHomeShowsTheDropZoneAndTheHotkeyAndPauseBringTheCursorHome()
    {
        var (host, client) = await Desk.PairedAsync();
        await using var _ = host; await using var __ = client;
        var (h, input) = (host.Host!, host.Input);
        var zones = new List<(bool, Side, int, int)>();
        var drags = new List<(Guid, Side)>();
        client.Client!.DropZone += (show, side, x, y) => { lock (zones) zones.Add((show, side, x, y)); };
        h.EdgeDrag += (id, side, x, y) => drags.Add((id, side));

        // With the left button held, reaching the edge raises EdgeDrag for the client on the right
        // but does not cross.
        input.Button(MouseButton.Left, true);
        input.Motion(5000, 0);                      // a drag at the edge stays here
        Assert.Equal(new[] { (client.Id, Side.Right) }, drags);
        Assert.Null(h.Active);
        // After the release, one more pixel crosses.
        input.Button(MouseButton.Left, false);
        input.Motion(1, 0);
        Assert.Equal(client.Id, h.Active);
        // Dragging back past the client's left edge keeps the cursor on the client and shows the
        // drop zone at that edge, at (0, 540).
        input.Button(MouseButton.Left, true);
        input.Motion(-50, 0);
        await Desk.Until(() => { lock (zones) return zones.Contains((true, Side.Left, 0, 540)); });
        Assert.Equal(client.Id, h.Active);
        // Releasing the button ends the round and hides the zone.
        input.Button(MouseButton.Left, false);
        await Desk.Until(() => { lock (zones) return zones[^1].Item1 == false; });

        // The hotkey ends the visit without any mouse motion.
        input.Hotkey();
        Assert.Null(h.Active);
        Assert.Equal((960, 540), input.Cursor);
        // While paused, the edge does not cross; pausing during a visit brings the cursor home at
        // once.
        h.SetPaused(true);
        input.Motion(5000, 0);
        Assert.Null(h.Active);
        h.SetPaused(false);
        input.Motion(1, 0);
        Assert.Equal(client.Id, h.Active);
        h.SetPaused(true);
        Assert.Null(h.Active);
    }

    [Fact]
    public async Task ClipboardTextGoesWithTheCursorComesBackAndDoesNotEcho()
    {
        var (host, client) = await Desk.PairedAsync();
        await using var _ = host; await using var __ = client;
        // One visit: cross to the client, optionally copy text there, and come back. The 200 ms
        // delay lets clipboard messages land before the checks.
        async Task Trip(string? clientCopies = null)
        {
            client.Injected.All.Clear();
            host.Input.Motion(5000, 0);
            await client.Saw("inject: cursor at 1,540");
            if (clientCopies != null) await client.Clipboard.SetTextAsync(clientCopies);
            host.Input.Motion(-50, 0);
            await client.Saw("inject: all released");
            await Task.Delay(200);
        }
        await host.Clipboard.SetTextAsync("from host");
        // Host text reaches the client when the cursor arrives.
        await Trip();
        Assert.Equal("from host", client.Clip);
        await host.Clipboard.SetTextAsync("host again");
        await Trip();                               // the client does not send "from host" back
        Assert.Equal(("host again", "host again"), (host.Clip, client.Clip));

        // Text copied on the client goes to the host when the cursor comes back.
        await Trip("from client");
        Assert.Equal("from client", host.Clip);
        await client.Clipboard.SetTextAsync("client again");
        await Trip();                               // nor does the host send "from client" back
        Assert.Equal(("client again", "client again"), (host.Clip, client.Clip));

        // With ShareClipboard off on the host, its new text stays local.
        host.Settings.Update(s => s.ShareClipboard = false);
        await host.Clipboard.SetTextAsync("private");
        await Trip();
        Assert.Equal("client again", client.Clip);
    }

    [Fact]
    public async Task FilesAndFoldersGoEachWay()
    {
        var (host, client) = await Desk.PairedAsync();
        await using var _ = host; await using var __ = client;
        var src = Loopback.TempDir();
        Directory.CreateDirectory(Path.Combine(src, "docs", "sub"));
        File.WriteAllText(Path.Combine(src, "docs", "sub", "b.txt"), "deep");
        File.WriteAllText(Path.Combine(src, "a.txt"), "top");

        // A file and a folder go together; the folder arrives under its own name with its
        // subfolders.
        await host.Host!.SendFiles(client.Id, new[] { Path.Combine(src, "a.txt"), Path.Combine(src, "docs") });
        await Desk.Until(() => !client.Done.IsEmpty);
        Assert.Null(client.Done.Single().Error);
        Assert.Equal("deep", File.ReadAllText(Path.Combine(client.Client!.ReceiveFolder, "docs", "sub", "b.txt")));
        Assert.Equal("top", File.ReadAllText(Path.Combine(client.Client.ReceiveFolder, "a.txt")));

        // In the other direction, a single file lands directly in the host's receive folder.
        await client.Client.SendFiles(new[] { Path.Combine(src, "a.txt") });
        await Desk.Until(() => !host.Done.IsEmpty);
        Assert.Equal(Path.Combine(host.Host.ReceiveFolder, "a.txt"), host.Done.Single().Saved!.Single());
    }

    [Fact]
    public async Task SpeedsKeepInStepAndAComputerPlacedOnATakenSideSwaps()
    {
        var (host, client) = await Desk.PairedAsync();
        await using var _ = host; await using var __ = client;
        var h = host.Host!;
        h.SetSpeed(client.Id, 2);
        h.SetScroll(client.Id, 1.5);
        // Speed and scroll set on the host reach the client, and the client's own change comes
        // back and is saved in the host's settings file.
        await Desk.Until(() => client.Client!.Speeds == (2, 1.5));
        client.Client!.SetSpeeds(0.5, 3);
        await Desk.Until(() => h.SpeedOf(client.Id) == 0.5 && h.ScrollOf(client.Id) == 3);
        var saved = new SettingsStore(host.SettingsPath).Device(client.Id)!;
        Assert.Equal((0.5, 3.0), (saved.Speed, saved.ScrollSpeed));

        await using var second = Desk.StartClient("Second");
        await second.ConnectAsync(host);
        // A second client takes the left side because the right is taken; placing it on the right
        // moves the first client to the left.
        Assert.Equal(Side.Left, h.PlacementOf(second.Id));
        h.Place(second.Id, Side.Right);
        var store = new SettingsStore(host.SettingsPath);
        Assert.Equal((Side.Right, Side.Left), (store.Device(second.Id)!.Side, store.Device(client.Id)!.Side));
    }

    [Fact]
    public async Task DisplaysChangedAreTakenAgainOnBothSides()
    {
        var (host, client) = await Desk.PairedAsync();
        await using var _ = host; await using var __ = client;
        // A smaller client screen, once reread, reaches the host's session.
        client.Screens.Set(new[] { new ScreenRect(0, 0, 1000, 500) });
        client.Client!.RefreshScreens();
        await Desk.Until(() => host.Host!.SessionOf(client.Id)!.Screens[0].W == 1000);
        host.Screens.Set(new[] { new ScreenRect(0, 0, 1920, 1080), new ScreenRect(1920, 0, 1280, 1080) });
        host.Host!.RefreshDesktop();
        host.Input.Motion(5000, 1000);              // the right edge is now at 3199
        // The motion drives the cursor to the bottom right of the wider desktop, so it enters the
        // client at its left column on the bottom row, 499 of a 500-high screen.
        await client.Saw("inject: cursor at 1,499");
    }

    [Fact]
    public async Task AnExpiredTrialKeepsTheCursorHomeRefusesToSendAndSaysSo()
    {
        // The trial began fifteen days ago, past the 14-day limit.
        var (host, client) = await Desk.PairedAsync(before: s => s.Update(x => x.TrialStarted = DateTime.UtcNow.AddDays(-15)));
        await using var _ = host; await using var __ = client;
        Assert.Equal(LicenseKind.Expired, host.Host!.License.Kind);
        host.Input.Motion(5000, 0);
        Assert.Null(host.Host.Active);
        // Sending is refused with a notice rather than an exception, and the pause gives any stray
        // input or file time to show up on the client.
        await host.Host.SendFiles(client.Id, new[] { host.SettingsPath });
        Assert.Contains("trial has ended", host.Notices.Last());
        await Task.Delay(300);
        Assert.Empty(client.Injected.All);
        Assert.Empty(client.Done);
    }

    [Fact]
    public async Task ForgettingMakesThemPairAgainAndTheClientLooksForAnotherHost()
    {
        var (host, client) = await Desk.PairedAsync();
        await using var _ = host; await using var __ = client;
        // Forgetting on the host drops the saved device and makes both sides pair again, so each
        // Asked count reaches 2.
        host.Host!.Forget(client.Id);
        Assert.Null(host.Settings.Device(client.Id));
        await Desk.Until(() => host.Asked == 2 && client.Asked == 2);
        await client.OnlineAsync(host);

        // Forgetting on the client empties its devices; it then needs a host and finds this one
        // again by discovery.
        client.Client!.ForgetHost();
        Assert.Empty(client.Settings.Devices());
        await Desk.Until(() => client.Client.State == ClientState.NeedsHost && client.Client.Found.Any(f => f.Id == host.Id));
    }
}
