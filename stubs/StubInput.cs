// Stand-in for the OS's local mouse and keyboard hooks: the start's typed commands play the
// hardware, and this class does what the hooks would do with it.
using OneMouse.Core;

namespace OneMouse.Stubs;

public sealed class StubInput : IInputCapture
{
    private readonly IDesktop _desktop;
    private readonly HashSet<MouseButton> _held = new();
    private volatile bool _running, _remote;

    public event Action<int, int>? LocalMove;
    public event Action<int, int>? RemoteDelta;
    public event Action<MouseButton, bool>? RemoteButton;
    public event Action<int, int>? RemoteWheel;
    public event Action<ushort, KeyFlags>? RemoteKey;
    public event Action? HomeHotkey;

    public bool ForwardKeyboard { get; set; }
    public bool AnyButtonHeld { get { lock (_held) return _held.Count > 0; } }
    /// <summary>The local cursor, first at the desktop's centre.</summary>
    public (int X, int Y) Cursor { get; private set; }

    public StubInput(IDesktop desktop)
    {
        _desktop = desktop;
        var b = Router.Bounds(desktop.Screens());
        Cursor = (b.X + b.W / 2, b.Y + b.H / 2);
    }

    public void Start() => _running = true;
    public void Dispose() => _running = false;
    public void BeginRemote() => _remote = true;
    public void EndRemote(int x, int y) { Cursor = (x, y); _remote = false; }

    /// <summary>The mouse moved: the cursor here while it is local, else the motion goes on.</summary>
    public void Motion(int dx, int dy)
    {
        if (_remote) { if (_running) RemoteDelta?.Invoke(dx, dy); return; }
        var b = Router.Bounds(_desktop.Screens());
        Cursor = (Math.Clamp(Cursor.X + dx, b.X, b.X + b.W - 1), Math.Clamp(Cursor.Y + dy, b.Y, b.Y + b.H - 1));
        if (_running) LocalMove?.Invoke(Cursor.X, Cursor.Y);
    }

    public void Button(MouseButton b, bool down)
    {
        lock (_held) { if (down) _held.Add(b); else _held.Remove(b); }
        if (_running && _remote) RemoteButton?.Invoke(b, down);
    }

    public void Wheel(int dx, int dy) { if (_running && _remote) RemoteWheel?.Invoke(dx, dy); }

    public void Key(ushort scan, KeyFlags flags) { if (_running && _remote && ForwardKeyboard) RemoteKey?.Invoke(scan, flags); }

    public void Hotkey() { if (_running) HomeHotkey?.Invoke(); }
}
