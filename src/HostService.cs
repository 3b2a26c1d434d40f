/*
 * Shares this machine's pointer, keyboard, clipboard and files with paired computers. Incoming
 * transports hand each stream to HandleAsync, which runs the secure handshake, registers one
 * Session per device id and routes that session's messages. Capture events go through the Router,
 * which decides when the cursor crosses onto a neighbour and returns Route values that Apply turns
 * into Move or Leave packets. Start must run before any capture event or connection arrives. _lock
 * guards the session table, while _scroll and _clipSent are each locked on themselves.
 */
using System.Text;

namespace OneMouse.Core;

public sealed class HostService : IAsyncDisposable
{
    private readonly SettingsStore _settings;
    private readonly IInputCapture _capture;
    private readonly IDesktop _desktop;
    /// <summary>
    /// Listeners started by Start, each under Guard, with HandleAsync as the callback for every
    /// accepted stream.
    /// </summary>
    private readonly IIncoming[] _incoming;
    private readonly Func<string?> _btAddress;
    private readonly Func<PairingPrompt, Task<bool>> _confirm;
    private readonly Router _router;
    /// <summary>
    /// Holds at most one live session per device id; HandleAsync closes any session it replaces.
    /// </summary>
    private readonly Dictionary<Guid, Session> _sessions = new();
    private readonly object _lock = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Volatile so a value written by SetPaused is seen by OnLocalMove without taking a lock.
    /// </summary>
    private volatile bool _paused;
    /// <summary>
    /// Last clipboard text known to be on each peer, whether we sent it or received it, so
    /// SendClipboard can skip sending identical text again.
    /// </summary>
    private readonly Dictionary<Guid, string> _clipSent = new();
    public LicenseStatus License { get; private set; } = LicenseStatus.Dev;

    public IClipboard? Clipboard { get; set; }

    /// <summary>Where files received from other computers are saved.</summary>
    public string ReceiveFolder { get; set; } = Path.Combine(Path.GetTempPath(), "DeskLinke");
    /// <summary>
    /// Per-device scroll factors, clamped to Router.MinScroll..MaxScroll and read and written only
    /// while locking this dictionary.
    /// </summary>
    private readonly Dictionary<Guid, double> _scroll = new();
    /// <summary>
    /// A licence that forbids sharing first forces the cursor home, so no remote computer keeps the
    /// input.
    /// </summary>
    public void SetLicense(LicenseStatus l) { License = l; if (!l.CanShare) GoHome(); Log.Write($"Licence: {l.Kind}{(l.Kind == LicenseKind.Trial ? $", {l.DaysLeft} days left" : "")}"); Changed?.Invoke(); }
    public event Action? Changed;
    public event Action<string>? Notice;
    public event Action<bool>? Switched;
    public event Action<TransferProgress>? Transfer;

    public event Action<Guid, Side, int, int>? EdgeDrag;
    /// <summary>
    /// Makes EdgeDrag fire once per held-button drag; OnLocalMove clears it once every button is
    /// up.
    /// </summary>
    private bool _edgeDragRaised;

    public HostService(SettingsStore settings, IInputCapture capture, IDesktop desktop,
        IEnumerable<IIncoming> incoming, Func<string?> bluetoothAddress, Func<PairingPrompt, Task<bool>> confirm)
    {
        _settings = settings;
        _capture = capture;
        _desktop = desktop;
        _incoming = incoming.ToArray();
        _btAddress = bluetoothAddress;
        _confirm = confirm;
        // The router starts from the union of the local screens, then replays saved placements,
        // speeds and scroll factors so it matches settings before any peer connects.
        _router = new Router(Router.Bounds(desktop.Screens()));
        foreach (var d in settings.Devices())
        {
            if (d.Side is { } s) _router.Place(d.Id, s);
            _router.SetSpeed(d.Id, d.Speed);
            _scroll[d.Id] = Math.Clamp(d.ScrollSpeed, Router.MinScroll, Router.MaxScroll);
        }
    }

    /// <summary>
    /// Devices with no stored factor scroll at 1.
    /// </summary>
    public double ScrollOf(Guid id) { lock (_scroll) return _scroll.TryGetValue(id, out var v) ? v : 1; }

    /// <summary>
    /// Clamps, stores in memory, persists, then sends the peer a full Prefs packet carrying both
    /// speed and scroll; with no session only the local copies change.
    /// </summary>
    public void SetScroll(Guid id, double scroll)
    {
        var v = Math.Clamp(scroll, Router.MinScroll, Router.MaxScroll);
        lock (_scroll) _scroll[id] = v;
        _settings.Update(s =>
        {
            var d = s.Devices.FirstOrDefault(d => d.Id == id);
            if (d != null) d.ScrollSpeed = v;
        });
        SessionOf(id)?.Post(Packets.Prefs(SpeedOf(id), v));
    }

    /// <summary>
    /// Fractional wheel remainders carried between events so small factors still produce whole
    /// steps over time.
    /// </summary>
    private double _wheelRestX, _wheelRestY;

    /// <summary>
    /// With factor 0.4 and dy=1 three times, y runs 0.4, 0.8 and 1.2, so only the third event sends
    /// 1 and keeps 0.2. Truncate rounds toward zero, so -1.2 sends -1 and keeps -0.2.
    /// </summary>
    private void ForwardWheel(int dx, int dy)
    {
        var s = ActiveSession();
        if (s == null) return;
        var factor = ScrollOf(s.Peer.DeviceId);
        double x = dx * factor + _wheelRestX;
        double y = dy * factor + _wheelRestY;
        int whX = (int)Math.Truncate(x), whY = (int)Math.Truncate(y);
        _wheelRestX = x - whX; _wheelRestY = y - whY;
        if (whX != 0 || whY != 0) s.Post(Packets.Wheel(whX, whY));
    }

    public double SpeedOf(Guid id) => _router.SpeedOf(id);
    public Guid? Active => _router.Active;
    /// <summary>
    /// Reads the value back from the router instead of using the argument, so what is persisted and
    /// sent is whatever the router kept.
    /// </summary>
    public void SetSpeed(Guid id, double speed)
    {
        _router.SetSpeed(id, speed);
        var v = _router.SpeedOf(id);
        _settings.Update(s => { var d = s.Devices.FirstOrDefault(d => d.Id == id); if (d != null) d.Speed = v; });
        SessionOf(id)?.Post(Packets.Prefs(v, ScrollOf(id)));
    }

    /// <summary>The OS of the computer the cursor is currently on.</summary>
    public OsKind CursorOs => ActiveSession()?.PeerOs ?? OsInfo.Current;

    /// <summary>
    /// Unknown only means there is no session for that id.
    /// </summary>
    public OsKind OsOf(Guid id) => SessionOf(id)?.PeerOs ?? OsKind.Unknown;

    /// <summary>Every screen must know whose pointer they are drawing.</summary>
    private void BroadcastCursor()
    {
        // One packet is built and posted to every session, so all screens agree on which OS owns
        // the cursor.
        var p = Packets.Os(Msg.CursorAt, CursorOs);
        lock (_lock) foreach (var s in _sessions.Values) s.Post(p);
    }
    public bool ButtonHeld => _capture.AnyButtonHeld;
    public bool Paused => _paused;
    public ScreenRect LocalBounds => Router.Bounds(_desktop.Screens());
    public Side? PlacementOf(Guid id) => _router.PlacementOf(id);

    public Session? SessionOf(Guid id) { lock (_lock) return _sessions.GetValueOrDefault(id); }

    /// <summary>
    /// Handlers are attached before _capture.Start so no early event is lost. ForwardKeyboard
    /// follows the ShareKeyboard setting and is reapplied on each settings change.
    /// </summary>
    public void Start()
    {
        _capture.LocalMove += OnLocalMove;
        _capture.RemoteDelta += OnRemoteDelta;
        _capture.RemoteButton += (b, d) =>
        {
            var s = ActiveSession();
            s?.Post(Packets.Button(b, d));
            // Leaving a drop zone: make the screen forget its drag.
            if (!d && _zoneShown && !_capture.AnyButtonHeld) { _zoneShown = false; s?.Post(Packets.DropZone(false, Side.Left, 0, 0)); }
        };
        _capture.RemoteWheel += ForwardWheel;
        _capture.RemoteKey += (k, f) => ActiveSession()?.Post(Packets.Key(k, f));
        _capture.HomeHotkey += GoHome;
        _capture.ForwardKeyboard = _settings.Current.ShareKeyboard;
        _settings.Changed += () => _capture.ForwardKeyboard = _settings.Current.ShareKeyboard;

        Log.Write($"Host start: {_settings.Current.Name}, desktop {Router.Bounds(_desktop.Screens())}");
        _capture.Start();
        Log.Write("Input capture running");
        foreach (var inc in _incoming) _ = Guard(() => inc.RunAsync(HandleAsync, _cts.Token), inc.Transport + " unavailable");
        _ = Guard(() => Discovery.AnswerAsync(_settings.Identity, _btAddress, _cts.Token), "Wi-Fi discovery unavailable");
    }

    /// <summary>
    /// Failures while still running are reported through Notice with the given prefix; exceptions
    /// after cancellation are swallowed.
    /// </summary>
    private async Task Guard(Func<Task> run, string onError)
    {
        try { await run(); }
        catch (Exception e) when (!_cts.IsCancellationRequested) { Notice?.Invoke(onError + ": " + e.Message); }
        catch { /* shutting down */ }
    }

    /// <summary>
    /// Pausing also pulls the cursor home, so no peer keeps input while OnLocalMove ignores
    /// movement.
    /// </summary>
    public void SetPaused(bool p)
    {
        _paused = p;
        if (p) GoHome();
        Changed?.Invoke();
    }

    /// <summary>Displays changed: take the local desktop bounds again.</summary>
    public void RefreshDesktop()
    {
        // Only the local bounds change; placements and peer bounds stay as they were.
        _router.SetLocal(Router.Bounds(_desktop.Screens()));
    }

    public void Place(Guid id, Side side)
    {
        _router.Place(id, side);
        var placed = _router.Placements;
        _settings.Update(s =>
        {
            // Every stored device takes its side from the router's full placement map, so devices
            // absent from Placements are saved with no side.
            foreach (var d in s.Devices) d.Side = placed.TryGetValue(d.Id, out var v) ? v : null;
        });
        Changed?.Invoke();
    }

    /// <summary>Hand files to a connected computer.</summary>
    public Task SendFiles(Guid id, IReadOnlyList<string> paths)
    {
        if (!License.CanShare)
        {
            Notice?.Invoke("Your free trial has ended. Buy DeskLinke to keep sharing.");
            return Task.CompletedTask;
        }
        var s = SessionOf(id);
        if (s == null) { Notice?.Invoke("That computer isn't connected right now."); return Task.CompletedTask; }
        // Runs on the thread pool and stops with the session's Lifetime token; progress is raised
        // through Transfer.
        return Task.Run(() => FileSender.SendAsync(s, paths, p => Transfer?.Invoke(p), s.Lifetime));
    }

    public void Forget(Guid id)
    {
        // Closes any live session before dropping the device from settings.
        SessionOf(id)?.Close();
        _settings.Forget(id);
        Changed?.Invoke();
    }

    // --- Incoming connections ---

    private async Task HandleAsync(Stream stream, string transport)
    {
        SecureChannel channel;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            // The handshake gives up after three minutes or at shutdown, whichever comes first.
            cts.CancelAfter(TimeSpan.FromMinutes(3));
            channel = await SecureChannel.EstablishAsync(stream, _settings.Identity, true, _settings, _confirm, cts.Token);
        }
        catch (HandshakeException e) { Notice?.Invoke(e.Message); stream.Dispose(); return; }
        catch { stream.Dispose(); return; }

        var session = new Session(channel, transport);
        var id = session.Peer.DeviceId;
        Log.Write($"Connected: {session.Peer.Name} over {transport}{(channel.IsNewPairing ? " (new pairing)" : "")}");
        Session? old;
        // The swap happens under the lock, but the old session is closed outside it.
        lock (_lock)
        {
            _sessions.TryGetValue(id, out old);
            _sessions[id] = session;
        }
        old?.Close();
        // A machine without a placement gets the first free side.
        if (_router.PlacementOf(id) == null)
            if (_router.FreeSide() is { } free) Place(id, free);
        // Each screen report replaces the router's bounds for this peer.
        session.ScreensChanged += x =>
        {
            _router.SetOnline(id, Router.Bounds(x.Screens));
            Log.Write($"{x.Peer.Name} screens: " + string.Join(", ", x.Screens));
            Changed?.Invoke();
        };
        session.LatencyChanged += _ => Changed?.Invoke();
        session.SystemInfoChanged += x => { Log.Write($"{x.Peer.Name} runs {OsInfo.Label(x.PeerOs)}"); Changed?.Invoke(); };
        // The peer learns our OS and the cursor owner's OS before anything else is exchanged.
        session.Post(Packets.Os(Msg.SystemInfo, OsInfo.Current));
        session.Post(Packets.Os(Msg.CursorAt, CursorOs));
        // Each session gets its own assembler and receiver; the first byte of each message selects
        // the handler.
        var clip = new ClipboardAssembler();
        var files = new FileReceiver(ReceiveFolder, id, session.Peer.Name);
        files.Progress += p => Transfer?.Invoke(p);
        session.Received += (sess, m) =>
        {
            if (m[0] == (byte)Msg.Clipboard)
            {
                // Only assembly + signalling here. The write happens afterwards.
                if (clip.Add(m) is { } done) _ = ReceiveClipboard(id, done);
            }
            else if (m[0]==(byte)Msg.FileOffer||m[0]==(byte)Msg.FileData||m[0]==(byte)Msg.FileEnd||m[0]==(byte)Msg.FileCancel) files.Handle(m);
            else if (m[0]==(byte)Msg.Prefs)
            {
                // The peer changed its speed or scroll: keep our settings in step.
                if (Packets.ReadPrefs(m) is (var v, var sv))
                {
                    // Peer values are applied and persisted without posting Prefs back, unlike
                    // SetSpeed and SetScroll, so the exchange does not bounce between the two
                    // sides.
                    _router.SetSpeed(id, v);
                    lock (_scroll) _scroll[id] = Math.Clamp(sv, Router.MinScroll, Router.MaxScroll);
                    var sp = _router.SpeedOf(id);
                    var scr = ScrollOf(id);
                    _settings.Update(st => { if (st.Devices.FirstOrDefault(d => d.Id == id) is { } d) { d.Speed = sp; d.ScrollSpeed = scr; } });
                    Changed?.Invoke();
                }
            }
        };
        // The screen must know our speed from the first pixel.
        session.Post(Packets.Prefs(SpeedOf(id), ScrollOf(id)));
        // A reconnect forgets what the peer last held, so the next Enter sends the clipboard even
        // if it is unchanged.
        lock (_clipSent) _clipSent.Remove(id);
        if (channel.IsNewPairing) Notice?.Invoke("Paired with " + session.Peer.Name + ".");
        Changed?.Invoke();

        // Returns when the session ends or shutdown cancels the token.
        await session.RunAsync(_cts.Token);

        files.Abort();
        bool current;
        // Only a session that is still registered is removed. When a newer connection has replaced
        // this one, routing and the active cursor are left to that newer session.
        lock (_lock) { current = _sessions.GetValueOrDefault(id) == session; if (current) _sessions.Remove(id); }
        Log.Write("Disconnected: " + session.Peer.Name);
        if (current)
        {
            if (_router.Active == id) GoHome();
            _router.SetOffline(id);
            Changed?.Invoke();
        }
    }

    // --- Routing ---

    private Session? ActiveSession() => _router.Active is { } id ? SessionOf(id) : null;

    private void OnLocalMove(int x, int y)
    {
        if (_paused || !License.CanShare) return;
        // Laying files on a neighbour's edge: which edge the pointer grabbed at.
        if (_capture.AnyButtonHeld)
        {
            // EdgeAt yields the neighbour and the side the held pointer reached; files dragged
            // there go to that device.
            if (!_edgeDragRaised && _router.EdgeAt(x, y) is (var e, var side)) { _edgeDragRaised = true; EdgeDrag?.Invoke(e, side, x, y); }
        }
        else _edgeDragRaised = false;
        // LocalMove returns a route only when the pointer crosses into a neighbour.
        if (_router.LocalMove(x, y, _capture.AnyButtonHeld) is not { } r) return;
        var s = SessionOf(r.Peer);
        // A route to a device with no session is cancelled by pulling the cursor back home.
        if (s == null) { _router.ForceHome(); return; }
        Log.Write($"Enter {s.Peer.Name} at {r.X},{r.Y} (from host {x},{y})");
        // Remote capture starts before Enter is posted, so following deltas are sent remotely.
        _capture.BeginRemote();
        s.Post(Packets.Xy(Msg.Enter, r.X, r.Y));
        // Fire-and-forget; clipboard errors are swallowed inside SendClipboard.
        _ = SendClipboard(s);
        BroadcastCursor();   // their computers must now draw cursors too
        Switched?.Invoke(true);
        Changed?.Invoke();
    }

    /// <summary>Dragging into the zone that is waiting for the cursor to return: it has.</summary>
    private bool _zoneShown;

    private void OnRemoteDelta(int dx, int dy)
    {
        // Apply sends a Move, or on return ends remote mode.
        if (_router.RemoteDelta(dx, dy, _capture.AnyButtonHeld) is not { } r) return;
        Apply(r);
        // Still out there but already on its way home: tell that screen it is time to take the hint.
        if (_router.PushingHome && !_zoneShown && _router.ReturnEdge is { } edge)
        {
            // Keeps DropZone(true) to a single send per push; it is reset on Leave in Apply or
            // when the last button is released.
            _zoneShown = true;
            var (cx, cy) = _router.VirtualCursor;
            SessionOf(r.Peer)?.Post(Packets.DropZone(true, edge, cx, cy));
        }
    }

    // --- Clipboard ---

    private async Task SendClipboard(Session s)
    {
        if (Clipboard == null || !_settings.Current.ShareClipboard) return;
        try
        {
            var text = await Clipboard.GetTextAsync();
            // Size is checked in UTF-8 bytes against Packets.ClipboardMax; empty or oversized text
            // is never sent.
            if (string.IsNullOrEmpty(text) || Encoding.UTF8.GetByteCount(text) > Packets.ClipboardMax) return;
            lock (_clipSent)
            {
                // Identical text already on that peer is not sent again.
                if (_clipSent.TryGetValue(s.Peer.DeviceId, out var prev) && prev == text) return;
                _clipSent[s.Peer.DeviceId] = text;
            }
            // ClipboardText may split the text into several messages, which a ClipboardAssembler
            // rejoins.
            foreach (var m in Packets.ClipboardText(text)) s.Post(m);
        }
        catch { /* clipboard may be busy or unsupported; not fatal */ }
    }

    private async Task ReceiveClipboard(Guid from, string text)
    {
        if (Clipboard == null || !_settings.Current.ShareClipboard) return;
        // Recording before writing means the next entry to that peer will not send this same text
        // back.
        lock (_clipSent) _clipSent[from] = text;
        try { await Clipboard.SetTextAsync(text); } catch { }
    }

    // --- Mechanics ---

    private void GoHome()
    {
        // ForceHome yields nothing when the cursor is already home.
        if (_router.ForceHome() is not { } r) return;
        Apply(r);
    }

    /// <summary>
    /// Move only forwards coordinates; any other kind ends remote mode, places the local cursor at
    /// r.X,r.Y and rebroadcasts the cursor owner.
    /// </summary>
    private void Apply(Route r)
    {
        var s = SessionOf(r.Peer);
        if (r.Kind == RouteKind.Move) { s?.Post(Packets.Xy(Msg.Move, r.X, r.Y)); return; }

        Log.Write($"Leave {s?.Peer.Name}, back at {r.X},{r.Y}");
        s?.Post(Packets.Simple(Msg.Leave));
        _zoneShown = false;
        _capture.EndRemote(r.X, r.Y);
        BroadcastCursor();   // and the host draws its own again
        Switched?.Invoke(false);
        Changed?.Invoke();
    }

    /// <summary>
    /// Each step that may throw is wrapped, so shutdown carries on past a failure.
    /// </summary>
    public void StopNow()
    {
        try { GoHome(); } catch { }
        lock (_lock) foreach (var s in _sessions.Values) s.Close();
        _cts.Cancel();
        try { _capture.Dispose(); } catch { }
    }

    /// <summary>
    /// Closes sessions and waits 150 ms before cancelling the shared token that stops listeners and
    /// session loops; unlike StopNow, exceptions propagate.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        GoHome();
        lock (_lock) foreach (var s in _sessions.Values) s.Close();
        await Task.Delay(150);
        _cts.Cancel();
        _capture.Dispose();
    }
}
