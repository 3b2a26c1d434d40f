using System.Buffers.Binary;
using System.Net.Sockets;

namespace OneMouse.Core;

/// <summary>
/// One live link to one other computer. Everything the app does over the network goes through
/// <see cref="Post"/> and arrives at <see cref="Received"/>.
/// </summary>
public sealed class Session
{
    private readonly object _q = new();
    private readonly Queue<byte[]> _ordered = new();
    // Latest unsent mouse move; a newer one replaces it, so a slow link stays responsive.
    private byte[]? _latestMove;
    // File data: ordered, and bounded so a fast source can't race ahead of the wire and buffer
    // a whole drive into memory.
    private readonly Queue<byte[]> _bulk = new();
    /// <summary>
    /// At most 24 bulk messages wait at once. A slot frees when its message is dequeued, before the
    /// send finishes.
    /// </summary>
    private readonly SemaphoreSlim _bulkSpace = new(24, 24);
    private readonly SemaphoreSlim _signal = new(0);
    private readonly CancellationTokenSource _cts = new();
    private DateTime _lastRx = DateTime.UtcNow;
    private uint _pingSeq;
    private readonly Dictionary<uint, DateTime> _pings = new();

    public SecureChannel Channel { get; }
    public PeerInfo Peer => Channel.Peer;
    public IReadOnlyList<ScreenRect> Screens { get; private set; } = Array.Empty<ScreenRect>();
    public int LatencyMs { get; private set; } = -1;
    public string Transport { get; }
    public OsKind PeerOs { get; private set; }
    public event Action<Session, byte[]>? Received;
    public event Action<Session>? ScreensChanged, LatencyChanged, SystemInfoChanged;

    public Session(SecureChannel ch, string transport)
    {
        Channel = ch;
        Transport = transport;
    }

    /// <summary>Queue to async send — mouse moves replace any unsent one.</summary>
    public void Post(byte[] msg)
    {
        lock (_q)
        {
            // msg must be non-empty, because its first byte picks the queue.
            if (msg[0] == (byte)Msg.Move) _latestMove = msg;
            else
            {
                // A pending move goes out before any other message, so a click never overtakes the
                // move before it.
                if (_latestMove != null) { _ordered.Enqueue(_latestMove); _latestMove = null; }
                _ordered.Enqueue(msg);
            }
        }
        // One release per post. The writer drains everything on each wake, so extra counts only
        // cause empty passes.
        _signal.Release();
    }

    /// <summary>
    /// For things that must all arrive, such as file pieces. Waits while the bulk queue is full;
    /// these are sent only after ordered messages and mouse moves.
    /// </summary>
    public async Task PostBulkAsync(byte[] msg, CancellationToken ct = default)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _cts.Token);
        await _bulkSpace.WaitAsync(linked.Token);
        lock (_q) _bulk.Enqueue(msg);
        _signal.Release();
    }

    public CancellationToken Lifetime => _cts.Token;

    public void Close()
    {
        try { Post(Packets.Simple(Msg.Bye)); } catch { }
        // Gives the writer 300 ms to send Bye before everything is cancelled.
        _cts.CancelAfter(300);
    }

    /// <summary>Runs until the connection dies or <see cref="Close"/> is called.</summary>
    public async Task RunAsync(CancellationToken outer)
    {
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(outer, _cts.Token);
        var ct = linked.Token;
        var tasks = new[] { ReadLoop(ct), WriteLoop(ct), PingLoop(ct) };

        // The session ends as soon as any loop ends, whether by error, Bye or ping timeout.
        try { await Task.WhenAny(tasks); } catch { }
        linked.Cancel();
        try { _cts.Cancel(); } catch { }
        try { await Task.WhenAll(tasks); } catch { }
        await Channel.DisposeAsync();
    }

    private async Task ReadLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var msg = await Channel.ReceiveAsync(ct);
            // Any record counts as proof of life, not only pongs.
            _lastRx = DateTime.UtcNow;
            if (msg.Length == 0) continue;
            switch ((Msg)msg[0])
            {
                case Msg.Ping:
                    Post(Packets.Seq(Msg.Pong, Packets.ReadSeq(msg)));
                    break;
                case Msg.Pong:
                    lock (_pings)
                        if (_pings.Remove(Packets.ReadSeq(msg), out var sent))
                        {
                            LatencyMs = (int)(DateTime.UtcNow - sent).TotalMilliseconds;
                            LatencyChanged?.Invoke(this);
                        }
                    break;
                case Msg.Screens:
                    Screens = Packets.ReadScreens(msg);
                    ScreensChanged?.Invoke(this);
                    break;
                case Msg.SystemInfo:
                    PeerOs = Packets.ReadOs(msg);
                    SystemInfoChanged?.Invoke(this);
                    break;
                case Msg.Bye:
                    return;
                default:
                    Received?.Invoke(this, msg);
                    break;
            }
        }
    }

    private async Task WriteLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await _signal.WaitAsync(ct);
            while (true)
            {
                byte[]? next;
                var fromBulk = false;
                lock (_q)
                {
                    // Priority is ordered messages, then the latest move, then bulk.
                    if (_ordered.Count > 0) next = _ordered.Dequeue();
                    else if (_latestMove != null) { next = _latestMove; _latestMove = null; }
                    else if (_bulk.Count > 0) { next = _bulk.Dequeue(); fromBulk = true; }
                    else next = null;
                }
                if (next == null) break;
                if (fromBulk) _bulkSpace.Release();
                await Channel.SendAsync(next, ct);
                // Nothing is sent after Bye.
                if (next[0] == (byte)Msg.Bye) return;
            }
        }
    }

    private async Task PingLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(1000, ct);
            // Five seconds with no record ends the session. Pings every second keep a quiet link
            // alive.
            if (DateTime.UtcNow - _lastRx > TimeSpan.FromSeconds(5)) return; // dead
            var id = ++_pingSeq;
            // Past 10 unanswered pings everything is dropped, including the one just added, so its
            // pong won't update latency.
            lock (_pings) { _pings[id] = DateTime.UtcNow; if (_pings.Count > 10) _pings.Clear(); }
            Post(Packets.Seq(Msg.Ping, id));
        }
    }
}
