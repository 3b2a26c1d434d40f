using System.Buffers.Binary;

namespace OneMouse.Core;

public static class Ports
{
    public const int Tcp = 31240;
    public const int Discovery = 31241;
}

/// <summary>
/// Sent as a single byte; numbering starts at 1, so a zero byte names no button.
/// </summary>
public enum MouseButton : byte { Left = 1, Right = 2, Middle = 3, X1 = 4, X2 = 5 }

/// <summary>
/// Bits combine: 3 is an extended key going down, and a message without Down is a release.
/// </summary>
[Flags]
public enum KeyFlags : byte { Down = 1, Extended = 2 }

/// <summary>
/// Wire format (kept deliberately tiny so we can feel the latency):
/// every message is  [len:uint32 big-endian][type:byte][payload...]
/// len counts the type byte plus payload, not itself.
///
/// Everything is position-independent: motions carry deltas, positions are
/// relative to the receiver's own screen. That's what makes it work at any
/// angle, with monitors of any size and scale factor, and across hops
/// (Mac → Windows → Think600) without translation tables.
/// </summary>
public enum Msg : byte
{
    // Connection
    PairConfirm = 1,   // host→client: { code } short string
    /// <summary>
    /// These numbers are the type byte on the wire, so both ends must agree; never renumber or
    /// reuse one. Groups sit in separate decades, leaving room to add more.
    /// </summary>
    Screens     = 2,   // client→host: virtual-desktop rects
    SystemInfo  = 3,   // client→host: { os }
    CursorAt    = 4,   // host→client: { x, y }  where to park a hidden cursor
    Prefs       = 5,   // host→client: { side, criticalCorner }

    // Routing
    Enter       = 10,  // host→client: { entryX, entryY, hasCursor }
    Move        = 11,  // → client,  { dx, dy }
    Leave       = 12,  // client→host: { side, alongFrac, returnDx, returnDy }
    Button      = 13,  // → client,  { button, down }
    Wheel       = 14,  // → client,  { dx, dy }
    Key         = 15,  // → client,  { scancode(u16), flags }
    Clipboard   = 16,  // → client,  { text }
    DropZone    = 17,  // client→host: drag timer armed — show edge halos now

    // File drag
    FileOffer   = 40,  // client→host: { id, name }
    FileData    = 41,  // client→host: { id, bytes }
    FileEnd     = 42,  // client→host: { id, cancelled }
    FileCancel  = 43,

    // Liveness
    Ping        = 20,
    Pong        = 21,
    Bye         = 30,
}

/// <summary>
/// Zero is Unknown, so a default or unset value reads as an unknown system.
/// </summary>
public enum OsKind : byte { Unknown = 0, Windows = 1, Mac = 2, Linux = 3, RaspberryPi = 4 }

public enum Side { Left = 0, Right = 1, Top = 2, Bottom = 3 }

public enum Role { None = 0, Host = 1, Client = 2 }

public enum RouteKind { Enter = 0, Move = 1, Leave = 2 }

public enum ClientState { NeedsHost = 0, Searching = 1, Connecting = 2, Connected = 3, MouseHere = 4 }

public enum LicenseKind { Developer = 0, Trial = 1, Full = 2, Expired = 3 }
