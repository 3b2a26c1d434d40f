/*
 * Declares the platform contracts the core relies on: clipboard text, outgoing and incoming stream
 * connections named by a transport string, screen listing, input capture through events, input
 * injection, and per-peer key storage.
 */
namespace OneMouse.Core;

public interface IClipboard
{
    Task<string> GetTextAsync();
    Task SetTextAsync(string text);
}

public interface IConnector
{
    string Transport { get; }
    Task<Stream> ConnectAsync(string address, CancellationToken ct);
}

public interface IDesktop
{
    IReadOnlyList<ScreenRect> Screens();
}

public interface IIncoming
{
    string Transport { get; }
    /// <summary>
    /// The callback takes a Stream and a string and returns a Task, so an implementation can await
    /// handling of each connection.
    /// </summary>
    Task RunAsync(Func<Stream, string, Task> onConnection, CancellationToken ct);
}

public interface IInputCapture : IDisposable
{
    event Action<int, int> LocalMove;
    event Action<int, int> RemoteDelta;
    event Action<MouseButton, bool> RemoteButton;
    event Action<int, int> RemoteWheel;
    event Action<ushort, KeyFlags> RemoteKey;
    event Action HomeHotkey;

    bool ForwardKeyboard { get; set; }
    bool AnyButtonHeld { get; }

    void Start();
    void BeginRemote();
    void EndRemote(int x, int y);
}

public interface IInputInjector
{
    void MoveTo(int x, int y);
    void Button(MouseButton b, bool down);
    void Wheel(int dx, int dy);
    void Key(ushort scancode, KeyFlags flags);
    void ReleaseAll();
}

public interface IPairingStore
{
    /// <summary>
    /// The nullable return type lets an implementation report that no key is stored for a peer.
    /// </summary>
    byte[]? GetKey(Guid peer);
    void SaveKey(Guid peer, string name, byte[] key);
    void Forget(Guid peer);
}
