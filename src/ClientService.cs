using System.Threading.Channels;

namespace OneMouse.Core;

/// <summary>
/// Runs one connection at a time on a background loop. Each round finds a host, secures the
/// channel, runs the session until it ends, then resets per-session state and goes round again
/// until cancelled.
/// </summary>
public sealed class ClientService : IAsyncDisposable
{
    private readonly SettingsStore _settings;
    private readonly IInputInjector _inj;
    private readonly IDesktop _desktop;
    private readonly Dictionary<string, IConnector> _connectors;
    private readonly Func<PairingPrompt, Task<bool>> _confirm;
    private readonly Func<CancellationToken, Task<List<FoundHost>>> _bluetoothScan;

    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _wake = new(0);
    private readonly object _lock = new();
    private List<FoundHost> _found = new();
    private FoundHost? _pick;
    private Session? _session;
    private volatile bool _mouseHere;
    private ClipboardAssembler _clip = new();
    private string? _clipSynced;
    private volatile OsKind _cursorAt = OsKind.Unknown;
    private FileReceiver? _files;

    public IClipboard? Clipboard { get; set; }
    public ClientState State { get; private set; } = ClientState.Searching;
    public string Detail { get; private set; } = "";
    public string? HostName { get; private set; }
    public string? Transport => _session?.Transport;
    /// <summary>
    /// -1 when there is no session.
    /// </summary>
    public int LatencyMs => _session?.LatencyMs ?? -1;
    public OsKind HostOs => _session?.PeerOs ?? OsKind.Unknown;
    /// <summary>The OS whose cursor is on-screen right now: this machine while the cursor is
    /// local, otherwise the OS the host last reported, falling back to the host's own OS.</summary>
    public OsKind CursorOs => _mouseHere ? OsInfo.Current : _cursorAt == OsKind.Unknown ? (_session?.PeerOs ?? OsKind.Unknown) : _cursorAt;
    public bool HasBluetooth => _connectors.ContainsKey("Bluetooth");
    public bool ScanningBluetooth { get; private set; }
    public IReadOnlyList<FoundHost> Found { get { lock (_lock) return _found.ToList(); } }
    public string ReceiveFolder { get; set; } = Path.Combine(Path.GetTempPath(), "DeskLinke");

    public event Action? Changed;             // UI refresh
    public event Action<TransferProgress>? Transfer;  // UI file-transfer bar
    public event Action? Arrived;             // Fire once when the mouse crosses onto this screen
    /// <summary>(shown, strip kind, absolute x, absolute y), positions in host-global pixels.</summary>
    public event Action<bool, Side, int, int>? DropZone;

    public ClientService(SettingsStore settings, IInputInjector injector, IDesktop desktop,
                         IEnumerable<IConnector> connectors, Func<PairingPrompt, Task<bool>> confirm,
                         Func<CancellationToken, Task<List<FoundHost>>> bluetoothScan)
    {
        _settings = settings; _inj = injector; _desktop = desktop;
        // Keys are the connectors' Transport strings, which must match the literals "Bluetooth"
        // and "Wi-Fi" used below. Duplicate transports throw here.
        _connectors = connectors.ToDictionary(c => c.Transport);
        _confirm = confirm;
        _bluetoothScan = bluetoothScan;
    }

    /// <summary>The pointer-speed multipliers applied on this side's edge, from the host.</summary>
    public (double Pointer, double Scroll)? Speeds { get; private set; }

    /// <summary>Re-sent to the host the moment the user drags the slider there.</summary>
    public void SetSpeeds(double pointer, double scroll)
    {
        // Pointer speed is kept within 0.25–3.0 and scroll within 0.25–4.0 before it is stored or
        // sent.
        pointer = Math.Clamp(pointer, Router.MinSpeed, Router.MaxSpeed);
        scroll = Math.Clamp(scroll, Router.MinScroll, Router.MaxScroll);
        Speeds = (pointer, scroll);
        _session?.Post(Packets.Prefs(pointer, scroll));
    }

    public void Start() => Task.Run(() => LoopAsync(_cts.Token));

    /// <summary>Start a connection to this computer right away (used after dragging it to
    /// the top/bottom strip to switch to it).</summary>
    public void ConnectTo(FoundHost h)
    {
        _pick = h;
        _session?.Close();   // drop the current one so the loop takes the pick
        // Wakes a loop that is waiting out a backoff.
        _wake.Release();
    }

    /// <summary>Forget the last computer and find another.</summary>
    public void ForgetHost()
    {
        // Forgets every saved device. The next round then finds none and asks for a host.
        foreach (var d in _settings.Devices()) _settings.Forget(d.Id);
        _session?.Close();
        _wake.Release();
    }

    private async Task LoopAsync(CancellationToken ct)
    {
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            Session? session = null;
            try
            {
                var (stream, transport, via) = await FindHostAsync(ct);
                // No stream means this round found no route. Only these rounds raise the backoff:
                // with failures at 0, 1, 4 the waits are 2, 3 and 6 seconds, and 6 is the cap. A
                // release of _wake cuts the wait short.
                if (stream is null) { await WaitAsync(Backoff(failures++), ct); continue; }

                Set(ClientState.Connecting, $"Securing the connection over {transport}…");
                SecureChannel ch;
                try
                {
                    // A timeout here matters most for Bluetooth: the host's RFCOMM listener
                    // re-arms after accepting, so an attacker (or a plain failure) holding the
                    // radio connection open would otherwise strand ours forever in "Connecting".
                    using var handshakeTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    handshakeTimeout.CancelAfter(TimeSpan.FromMinutes(3));
                    ch = await SecureChannel.EstablishAsync(stream, _settings.Identity, isHost: false,
                                                            _settings, _confirm, handshakeTimeout.Token);
                }
                catch (HandshakeException ex)
                {
                    stream.Dispose();
                    // A failed handshake waits a fixed 3 seconds and leaves the failure count
                    // alone. With no saved device the UI asks for a host.
                    Set(_settings.Devices().Count == 0 ? ClientState.NeedsHost : ClientState.Searching, ex.Message);
                    await WaitAsync(TimeSpan.FromSeconds(3), ct);
                    continue;
                }
                catch { stream.Dispose(); throw; }
                // The count is reset only once a secure channel exists.
                failures = 0;

                Log.Write($"Connected to {ch.Peer.Name} over {transport}; screens {string.Join(", ", _desktop.Screens())}");
                Remember(ch.Peer, transport, via);
                session = new Session(ch, transport);
                session.Received += OnReceived;
                session.LatencyChanged += _ => Changed?.Invoke();
                session.SystemInfoChanged += _ => Changed?.Invoke();
                // Per-session state starts clean, so clipboard chunks, the echo guard and the
                // reported cursor OS from a previous host don't carry over.
                _cursorAt = OsKind.Unknown;
                _session = session;
                _clip = new ClipboardAssembler();
                _clipSynced = null;

                _files = new FileReceiver(ReceiveFolder, ch.Peer.DeviceId, ch.Peer.Name);
                _files.Progress += p => Transfer?.Invoke(p);
                Set(ClientState.Connected, "Move the mouse across the shared edge to come here.", ch.Peer.Name);
                session.Post(Packets.Screens(_desktop.Screens()));
                session.Post(Packets.Os(Msg.SystemInfo, OsInfo.Current));

                await session.RunAsync(ct);
            }
            // Only shutdown ends the loop; a handshake that timed out goes round again.
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { Detail = ex.Message; }
            finally
            {
                // This runs on every exit, including cancellation. It hides any drop zone and puts
                // every key and button up, so nothing stays held after the host goes away.
                _files?.Abort();
                _files = null;
                DropZone?.Invoke(false, Side.Left, 0, 0);
                _session = null;
                _cursorAt = OsKind.Unknown;
                Speeds = null;
                // Clear without firing anything: the release below puts keys up on *this* machine.
                if (_mouseHere) _mouseHere = false;
                _inj.ReleaseAll();
            }
            // On shutdown the state is left as it was.
            if (!ct.IsCancellationRequested)
                Set(ClientState.Searching, HostName is null ? "Reconnecting…" : $"Lost {HostName}. Reconnecting…");
        }
    }

    public Task SendFiles(IReadOnlyList<string> paths)
    {
        var session = _session;
        if (session is null) return Task.CompletedTask;
        // Captures the session and its Lifetime token. The send belongs to that session even if
        // _session changes meanwhile.
        return Task.Run(() => FileSender.SendAsync(
            session, paths, p => Transfer?.Invoke(p), session.Lifetime));
    }

    // Replace the Bluetooth entries in the found list with a fresh scan's results.
    public async Task ScanBluetoothAsync()
    {
        // A second call while a scan is running returns at once.
        if (_bluetoothScan is null || ScanningBluetooth) return;
        ScanningBluetooth = true;
        Changed?.Invoke();
        try
        {
            var hosts = await _bluetoothScan(_cts.Token);
            // LAN entries are kept and only Bluetooth entries are replaced. If the scan throws,
            // the list stays as it was and the flag is still cleared.
            lock (_lock) _found = _found.Where(f => f.Transport != "Bluetooth").Concat(hosts).ToList();
        }
        catch { /* cancelled */ }
        ScanningBluetooth = false;
        Changed?.Invoke();
    }

    /// <summary>Re-send this machine's screen layout to the host.</summary>
    public void RefreshScreens() => _session?.Post(Packets.Screens(_desktop.Screens()));

    private void Set(ClientState s, string detail, string? host = null)
    {
        State = s;
        Detail = detail;
        if (host is not null) HostName = host;
        Changed?.Invoke();
    }

    private async Task<(Stream? stream, string transport, FoundHost? via)> FindHostAsync(CancellationToken ct)
    {
        // Exchange takes the pick exactly once. If it can't be reached, the next round falls back
        // to the saved host instead of retrying it.
        if (Interlocked.Exchange(ref _pick, null) is { } h)
        {
            Set(ClientState.Connecting, $"Connecting to {h.Name} over {h.Transport}…", h.Name);
            var picked = await TryConnect(h.Transport, h.Address, ct);
            if (picked is null) Set(ClientState.NeedsHost, $"Couldn't reach {h.Name} over {h.Transport}.");
            return (picked, h.Transport, h);
        }

        var host = _settings.Devices().FirstOrDefault();
        if (host is null)
        {
            var onLan = await Discovery.ProbeAsync(TimeSpan.FromSeconds(1.5), ct);
            // The opposite of the Bluetooth scan: Bluetooth entries are kept and the LAN ones are
            // replaced.
            lock (_lock) _found = _found.Where(f => f.Transport == "Bluetooth").Concat(onLan).ToList();
            Set(ClientState.NeedsHost, onLan.Count + Found.Count == 0
                ? "Open DeskLinke on the computer with the mouse."
                : "Pick the computer that has the mouse.");
            return (null, "", null);
        }

        Set(ClientState.Searching, $"Looking for {host.Name}…", host.Name);

        // Routes are tried in a fixed order: saved Bluetooth address, then last LAN IP, then a
        // fresh LAN probe matched by device id.
        if (host.BluetoothAddress is not null && _connectors.ContainsKey("Bluetooth"))
        {
            var bt = await TryConnect("Bluetooth", host.BluetoothAddress, ct);
            if (bt is not null) return (bt, "Bluetooth", null);
        }

        if (host.LastIp is not null)
        {
            var lan = await TryConnect("Wi-Fi", host.LastIp, ct);
            if (lan is not null) return (lan, "Wi-Fi", null);
        }

        var probed = await Discovery.ProbeAsync(TimeSpan.FromSeconds(1.5), ct);
        var match = probed.FirstOrDefault(f => f.Id == host.Id);
        if (match is not null)
        {
            var s = await TryConnect("Wi-Fi", match.Address, ct);
            if (s is not null) return (s, "Wi-Fi", match);
        }

        Set(ClientState.Searching, $"Can't find {host.Name} yet. Is DeskLinke open there?", host.Name);
        return (null, "", null);
    }

    private async Task<Stream?> TryConnect(string transport, string address, CancellationToken ct)
    {
        // A missing connector or any connect exception becomes null, so the search moves on to the
        // next route.
        if (!_connectors.TryGetValue(transport, out var c)) return null;
        try { return await c.ConnectAsync(address, ct); }
        catch { return null; }
    }

    private void Remember(PeerInfo host, string transport, FoundHost? via)
    {
        _settings.Update(s =>
        {
            // Runs even when the peer is not in the saved list. Every other device is still
            // dropped, and nothing is updated.
            s.Devices.RemoveAll(d => d.Id != host.DeviceId); // single trusted host by design
            var saved = s.Devices.FirstOrDefault(d => d.Id == host.DeviceId);
            if (saved is null) return;
            saved.Name = host.Name;
            // via is set only for a user pick or a LAN probe match. A connection to a saved
            // address updates just the name.
            if (via?.BluetoothAddress is not null) saved.BluetoothAddress = via.BluetoothAddress;
            if (transport == "Bluetooth" && via is not null) saved.BluetoothAddress = via.Address;
            if (transport == "Wi-Fi" && via is not null) saved.LastIp = via.Address;
        });
    }

    private void OnReceived(Session s, byte[] m)
    {
        // m[0] is the message type. Pointer, button, wheel and key input is injected only while
        // the cursor is here. Otherwise those messages fall through and are ignored.
        switch ((Msg)m[0])
        {
            case Msg.Enter:
                var (x, y) = Packets.ReadXy(m);
                Log.Write($"Enter at {x},{y}");
                var wasHere = _mouseHere;
                _mouseHere = true;
                _inj.MoveTo(x, y);
                // Only an actual crossing raises Arrived; a repeated Enter just repositions.
                if (!wasHere) Arrived?.Invoke();
                Set(ClientState.MouseHere, $"Move back across the edge to return to {s.Peer.Name}.");
                break;

            case Msg.Move when _mouseHere:
                // Direct placement, deliberately *not* MoveBy: the cursor has to be exactly
                // where the server put it.
                var (mx, my) = Packets.ReadXy(m);
                _inj.MoveTo(mx, my);
                break;

            case Msg.Leave:
                Log.Write("Leave");
                _mouseHere = false;
                _inj.ReleaseAll();
                // Whatever was copied here goes over to the host now that the mouse has left.
                _ = SendClipboard(s);
                Set(ClientState.Connected, "Move the mouse across the shared edge to come here.");
                break;

            case Msg.CursorAt: _cursorAt = Packets.ReadOs(m); Changed?.Invoke(); break;
            case Msg.Prefs:
                if (Packets.ReadPrefs(m) is { } prefs) { Speeds = prefs; Changed?.Invoke(); }
                break;

            // Needs type, button and a pressed byte, where 1 means down.
            case Msg.Button when _mouseHere && m.Length >= 3:
                _inj.Button((MouseButton)m[1], m[2] == 1);
                break;

            case Msg.Wheel when _mouseHere:
                var (wx, wy) = Packets.ReadXy(m);
                _inj.Wheel(wx, wy);
                break;

            // The host says a drag of ours just started or ended (stripKind) over an edge,
            // with the cursor position relative to this side's screens. Passed on as absolute
            // x and y so the UI can light a landing place exactly there.
            case Msg.DropZone when m.Length >= 3:
                // Messages shorter than 7 bytes carry no position and land at the top-left of the
                // combined bounds. For example, bounds starting at (-1920, 0) with dx 100 give x
                // -1820.
                var (dx, dy) = m.Length >= 7 ? Packets.ReadXy(m.AsSpan(2)) : (0, 0);
                var stripKind = (Side)m[2];
                var gb = Router.Bounds(_desktop.Screens());
                DropZone?.Invoke(m[1] == 1, stripKind, gb.X + dx, gb.Y + dy);
                break;

            // Add returns text only when the last chunk completes a message. Partial chunks fall
            // through.
            case Msg.Clipboard when _clip.Add(m) is { } text:
                _ = ReceiveClipboard(text);
                break;

            // Needs type, a 16-bit key code at offset 1 and flags at offset 3.
            case Msg.Key when _mouseHere && m.Length >= 4:
                _inj.Key(BitConverter.ToUInt16(m, 1), (KeyFlags)m[3]);
                break;

            case Msg.FileOffer: case Msg.FileData:
            case Msg.FileEnd: case Msg.FileCancel:
                _files?.Handle(m);
                break;
        }
    }

    private async Task SendClipboard(Session s)
    {
        if (Clipboard is null || !_settings.Current.ShareClipboard) return;
        try
        {
            var text = await Clipboard.GetTextAsync();
            // Text that just came from the host equals _clipSynced, so it is not echoed back on
            // Leave.
            if (string.IsNullOrEmpty(text) || text == _clipSynced) return;
            // Text over 8 MiB of UTF-8 is skipped without notice.
            if (System.Text.Encoding.UTF8.GetByteCount(text) > Packets.ClipboardMax) return;
            _clipSynced = text;
            foreach (var p in Packets.ClipboardText(text)) s.Post(p);
        }
        catch { /* clipboard unavailable */ }
    }

    private async Task ReceiveClipboard(string text)
    {
        if (Clipboard is null || !_settings.Current.ShareClipboard) return;
        // Recorded before setting, so the next Leave won't send it back even if setting fails.
        _clipSynced = text;
        try { await Clipboard.SetTextAsync(text); }
        catch { }
    }

    private async Task WaitAsync(TimeSpan t, CancellationToken ct)
    {
        // When ct is cancelled the exception propagates, so the loop's catch breaks out. A timeout
        // or a release just returns.
        try { await _wake.WaitAsync(t, ct); } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
    }

    private static TimeSpan Backoff(int n) => TimeSpan.FromSeconds(Math.Min(2 + n, 6));

    /// <summary>Tear down synchronously, for when the process is about to exit.</summary>
    public void StopNow()
    {
        // Closes before cancelling. The final release is guarded because the process is about to
        // exit.
        _session?.Close();
        _cts.Cancel();
        try { _inj.ReleaseAll(); } catch { }
    }

    public async ValueTask DisposeAsync()
    {
        _session?.Close();
        await Task.Delay(150);
        _cts.Cancel();
        _inj.ReleaseAll();
    }
}
