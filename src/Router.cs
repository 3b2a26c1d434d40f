namespace OneMouse.Core;

/// <summary>What to do with an input event from a device's capture hooks.</summary>
public enum RouteKind { Move, Button, Wheel, Key, Enter, Leave }

/// <summary>
/// X and Y are remote coordinates for Enter and Move, and local coordinates for Leave.
/// </summary>
public readonly record struct Route(RouteKind Kind, Guid Peer, int X, int Y);

/// <summary>
/// Pure routing brain (the host half of src/lib/router.ts): decides which peer a local event goes
/// to and translates coordinates, so the whole multi-device topology lives in one place —
/// placements, cursor handoff, and the no-button return gesture (push into the remote screen,
/// yank back and home to the edge you entered through).
/// </summary>
public sealed class Router
{
    private readonly object _lock = new();

    // Per-peer pointer speed multiplier, default 1.0.
    public const double MinSpeed = 0.25;
    public const double MaxSpeed = 3.0;
    public const double MinScroll = 0.25;
    public const double MaxScroll = 4.0;
    public double SpeedOf(Guid peer) { lock (_lock) return _speed.TryGetValue(peer, out var s) ? s : 1.0; }

    // Fractional carry so a slow drag at a sub-1.0 factor still accumulates into single pixels
    // instead of truncating to 0 every packet.
    private double _fx, _fy;
    private readonly Dictionary<Guid, double> _speed = new();
    private ScreenRect _local;
    private readonly Dictionary<Guid, Side> _placement = new();
    private readonly Dictionary<Guid, ScreenRect> _remote = new();

    // Active route: enteredVia is the local edge the remote desktop is reached through; the way
    // home is the remote's opposite edge.
    public Guid? Active { get; private set; }
    private Side _enteredVia;
    /// <summary>
    /// Cursor position on the active remote. After each delta it is clamped to the remote desktop,
    /// so overshoot never accumulates.
    /// </summary>
    private int _vx, _vy;
    public bool PushingHome { get; private set; }

    public Router(ScreenRect local) => _local = local;
    public void SetLocal(ScreenRect r) { lock (_lock) _local = r; }

    /// <summary>The placed, online peer at the local edge under (x, y), or null.</summary>
    public (Guid peer, Side side)? EdgeAt(int x, int y)
    {
        lock (_lock)
        {
            var b = _local;
            // Left and right are tested before top and bottom, so a corner pixel counts as a side
            // edge.
            Side? side = x <= b.X ? Side.Left
                       : x >= b.X + b.W - 1 ? Side.Right
                       : y <= b.Y ? Side.Top
                       : y >= b.Y + b.H - 1 ? Side.Bottom : null;
            if (side == null) return null;
            // With no match, FirstOrDefault yields a default pair whose Key is Guid.Empty, which
            // is treated as "nobody".
            var peer = _placement.FirstOrDefault(p => p.Value == side).Key;
            return peer != Guid.Empty && _remote.ContainsKey(peer) ? (peer, side.Value) : null;
        }
    }

    /// <summary>Position of the cursor on the active remote desktop.</summary>
    public (int x, int y) VirtualCursor { get { lock (_lock) return (_vx, _vy); } }

    /// <summary>The remote edge that leads back home while routed, else null.</summary>
    public Side? ReturnEdge { get { lock (_lock) return Active != null ? Opposite(_enteredVia) : null; } }

    public static Side Opposite(Side s) => s switch
    {
        Side.Left => Side.Right,
        Side.Right => Side.Left,
        Side.Top => Side.Bottom,
        _ => Side.Top,
    };

    public void Place(Guid peer, Side side)
    {
        lock (_lock)
        {
            // One peer per side: moving a peer onto a taken edge swaps the two, so an edge can't
            // silently shadow another (move Mac beside Laptop = their edges exchange).
            var taken = _placement.FirstOrDefault(p => p.Value == side && p.Key != peer).Key;
            // If the moving peer had no side yet, the displaced peer becomes unplaced rather than
            // swapped.
            if (taken != Guid.Empty)
            {
                if (_placement.TryGetValue(peer, out var mine)) _placement[taken] = mine;
                else _placement.Remove(taken);
            }
            _placement[peer] = side;
        }
    }

    public Side? PlacementOf(Guid peer) { lock (_lock) return _placement.TryGetValue(peer, out var s) ? s : null; }

    public IReadOnlyDictionary<Guid, Side> Placements { get { lock (_lock) return new Dictionary<Guid, Side>(_placement); } }

    /// <summary>The first edge nobody is placed on — for auto-docking a new device. Preference
    /// right first (the classic second monitor), then left, top, bottom; null when all four are taken.</summary>
    public Side? FreeSide()
    {
        lock (_lock)
        foreach (var s in new[] { Side.Right, Side.Left, Side.Top, Side.Bottom })
            if (!_placement.ContainsValue(s)) return s;
        return null;
    }

    public void SetSpeed(Guid peer, double s) { lock (_lock) _speed[peer] = Math.Clamp(s, MinSpeed, MaxSpeed); }

    public void SetOnline(Guid peer, ScreenRect desktop) { lock (_lock) _remote[peer] = desktop; }

    public void SetOffline(Guid peer)
    {
        lock (_lock) _remote.Remove(peer);
    }

    /// <summary>Local cursor moved. Null while already routed, while a button is held, or when no
    /// online peer is placed on the edge reached.</summary>
    public Route? LocalMove(int x, int y, bool buttonHeld)
    {
        lock (_lock)
        {
            // A held button blocks handoff so a drag near the edge stays on this desk.
            if (Active != null || buttonHeld) return null;
            var b = _local;
            Side? side = x <= b.X ? Side.Left
                       : x >= b.X + b.W - 1 ? Side.Right
                       : y <= b.Y ? Side.Top
                       : y >= b.Y + b.H - 1 ? Side.Bottom : null;
            if (side == null) return null;
            var peer = _placement.FirstOrDefault(p => p.Value == side).Key;
            if (peer == Guid.Empty || !_remote.TryGetValue(peer, out var target)) return null;
            // Enter just inside the remote's opposite edge, at the proportional position along it.
            var (ex, ey) = side switch
            {
                Side.Left => (target.W - 2, Scale(y - b.Y, b.H, target.H)),
                Side.Right => (1, Scale(y - b.Y, b.H, target.H)),
                Side.Top => (Scale(x - b.X, b.W, target.W), target.H - 2),
                _ => (Scale(x - b.X, b.W, target.W), 1),
            };
            // Lands one pixel inside the remote edge. Going in via Right gives x=1 on the remote.
            Active = peer;
            _enteredVia = side.Value;
            _vx = ex; _vy = ey;
            // Clears leftover fractions so carry from an earlier route can't nudge the first move.
            _fx = _fy = 0;
            return new Route(RouteKind.Enter, peer, ex, ey);
        }
    }

    /// <summary>Pointer motion captured on this OS (relative mice, raw touch, trackpads). Null while idle.</summary>
    public Route? RemoteDelta(int dx, int dy, bool buttonHeld)
    {
        lock (_lock)
        {
            if (Active is not { } peer) return null;
            // The peer went offline while routed, so the cursor is sent home to the local centre.
            if (!_remote.TryGetValue(peer, out var target)) return LeaveLocked(_local.X + _local.W / 2, _local.Y + _local.H / 2);
            var b = _local;
            double mul = _speed.TryGetValue(peer, out var s) ? s : 1.0;
            _fx += dx * mul; _fy += dy * mul;
            // Truncate rounds toward zero, so a negative remainder stays negative. At 0.25× with
            // dx=1 per packet, the fourth packet moves one pixel.
            int ix = (int)Math.Truncate(_fx), iy = (int)Math.Truncate(_fy);
            _fx -= ix; _fy -= iy;
            _vx += ix; _vy += iy;
            // Push-back gesture: moving past the remote's return edge with no button held brings
            // the cursor home at the matching spot on the edge it left through. With a button held
            // the remote cursor stays pinned at the edge and PushingHome is raised, so drags are
            // never interrupted.
            bool beyond = _enteredVia switch {
                Side.Left => _vx > target.W - 1,
                Side.Right => _vx < 0,
                Side.Top => _vy > target.H - 1,
                _ => _vy < 0,
            };
            // "beyond" must be computed before the clamp below, or the clamp would hide the
            // crossing. Only the return edge counts; the other edges just clamp.
            PushingHome = beyond && buttonHeld;
            if (beyond && !buttonHeld)
            {
                return _enteredVia switch {
                    Side.Left => LeaveLocked(b.X + 1, b.Y + Scale(Cy(target), target.H, b.H)),
                    Side.Right => LeaveLocked(b.X + b.W - 2, b.Y + Scale(Cy(target), target.H, b.H)),
                    Side.Top => LeaveLocked(b.X + Scale(Cx(target), target.W, b.W), b.Y + 1),
                    _ => LeaveLocked(b.X + Scale(Cx(target), target.W, b.W), b.Y + b.H - 2),
                };
            }
            _vx = Cx(target); _vy = Cy(target);
            return new Route(RouteKind.Move, peer, _vx, _vy);
        }
    }

    /// <summary>Failsafe — release unconditionally (watchdog).</summary>
    public Route? ForceHome()
    {
        lock (_lock)
            return Active is { } peer ? LeaveLocked(_local.X + _local.W / 2, _local.Y + _local.H / 2) : null;
    }

    /// <summary>
    /// Caller must hold _lock. Also drops PushingHome so a stale flag can't outlive the route.
    /// </summary>
    private Route LeaveLocked(int x, int y)
    {
        var peer = Active!.Value;
        Active = null;
        PushingHome = false;
        return new Route(RouteKind.Leave, peer, x, y);
    }

    private int Cx(ScreenRect r) => Math.Clamp(_vx, 0, r.W - 1);
    private int Cy(ScreenRect r) => Math.Clamp(_vy, 0, r.H - 1);
    /// <summary>
    /// Maps the last pixel to the last pixel: v=1079 from 1080 to 1440 gives 1439. A size of 1 or
    /// less returns 0 instead of dividing by zero.
    /// </summary>
    private static int Scale(int v, int from, int to) =>
        from <= 1 ? 0 : (int)Math.Round((double)(v * (to - 1)) / (from - 1));

    /// <summary>Origin-aware bounding rectangle of this desk's screens (coordinates stay negative left/above 0,0).</summary>
    public static ScreenRect Bounds(IReadOnlyList<ScreenRect> screens)
    {
        // With no screens reported, a 1920×1080 desk at the origin is assumed.
        if (screens.Count == 0) return new ScreenRect(0, 0, 1920, 1080);
        var minX = screens.Min(s => s.X);
        var minY = screens.Min(s => s.Y);
        var maxX = screens.Max(s => s.X + s.W);
        var maxY = screens.Max(s => s.Y + s.H);
        // Screens at (-1920,0,1920,1080) and (0,0,2560,1440) give (-1920,0,4480,1440).
        return new ScreenRect(minX, minY, maxX - minX, maxY - minY);
    }
}
