using System.Buffers.Binary;
using System.Text;

namespace OneMouse.Core;

/// <summary>A rectangle in local coordinates (origin at its own top-left like everything here).</summary>
public readonly record struct ScreenRect(int X, int Y, int W, int H);

/// <summary>
/// Wire packets, 1:1 with src/lib/protocol.ts: TYPE byte + fixed little-endian payload; integers
/// clamped into range before packing. Direction is implied by whoever sends, so no sub-kind bytes.
/// </summary>
public static class Packets
{
    // Clipboard framing cut between MTU and loss (see protocol.ts).
    public const int ClipboardChunk = 30000;

    // Clipboard payload ceiling either direction; enforced while assembling.
    public const int ClipboardMax = 8 * 1024 * 1024;

    /// <summary>
    /// A one-byte packet that is only the TYPE byte, for messages with no payload.
    /// </summary>
    public static byte[] Simple(Msg m) { var p = new byte[1]; p[0] = (byte)m; return p; }

    public static byte[] Os(Msg m, OsKind os) { var p = new byte[2]; p[0] = (byte)m; p[1] = (byte)os; return p; }
    public static byte[] Prefs(double pointer, double scroll)
    {
        // Clamped per protocol.ts so a hand-made 0× factor can't reach the wire.
        var p = new byte[5]; p[0] = (byte)Msg.Prefs;
        // Stored as hundredths: 1.5 packs as 150. The clamp keeps the decoded range at 0.01 to
        // 600.00.
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(1), (ushort)Math.Clamp(Math.Round(pointer * 100), 1, 60000));
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(3), (ushort)Math.Clamp(Math.Round(scroll * 100), 1, 60000));
        return p;
    }
    public static (double pointer, double scroll)? ReadPrefs(ReadOnlySpan<byte> p) =>
        p.Length >= 5
            ? (BinaryPrimitives.ReadUInt16LittleEndian(p[1..]) / 100.0,
               BinaryPrimitives.ReadUInt16LittleEndian(p[3..]) / 100.0)
            : null;
    /// <summary>
    /// Type bytes above 4 and packets too short to hold one read as Unknown rather than being cast
    /// blindly.
    /// </summary>
    public static OsKind ReadOs(ReadOnlySpan<byte> p) => p.Length >= 2 && p[1] <= 4
        ? (OsKind)p[1] : OsKind.Unknown;

    /// <summary>
    /// Each coordinate is clamped to the int16 range (-32768 to 32767) and not wrapped, so a
    /// distant point stays on the correct side.
    /// </summary>
    public static byte[] Xy(Msg m, int x, int y)
    {
        var p = new byte[5]; p[0] = (byte)m;
        BinaryPrimitives.WriteInt16LittleEndian(p.AsSpan(1), Clamp16(x));
        BinaryPrimitives.WriteInt16LittleEndian(p.AsSpan(3), Clamp16(y));
        return p;
    }
    public static byte[] Button(MouseButton btn, bool down) => new byte[] { (byte)Msg.Button, (byte)btn, (byte)(down ? 1 : 0) };
    public static byte[] Wheel(int dx, int dy) => Xy(Msg.Wheel, dx, dy);
    public static byte[] Key(ushort scan, KeyFlags f)
    {
        var p = new byte[4]; p[0] = (byte)Msg.Key;
        BinaryPrimitives.WriteUInt16LittleEndian(p.AsSpan(1), scan);
        p[3] = (byte)f; return p;
    }
    public static byte[] Seq(Msg m, uint seq) { var p = new byte[5]; p[0] = (byte)m; BinaryPrimitives.WriteUInt32LittleEndian(p.AsSpan(1), seq); return p; }
    public static byte[] DropZone(bool show, Side side, int x = 0, int y = 0)
    {
        var p = new byte[7]; p[0] = (byte)Msg.DropZone; p[1] = (byte)(show ? 1 : 0); p[2] = (byte)side;
        BinaryPrimitives.WriteInt16LittleEndian(p.AsSpan(3), Clamp16(x));
        BinaryPrimitives.WriteInt16LittleEndian(p.AsSpan(5), Clamp16(y)); return p;
    }
    public static byte[] PairConfirm(bool ok) => new byte[] { (byte)Msg.PairConfirm, (byte)(ok ? 1 : 0) };

    /// <summary>One or more CLIP packets for UTF-8 text: [kind][more][bytes…].</summary>
    public static List<byte[]> ClipboardText(string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        var chunks = new List<byte[]>();
        int offset = 0;
        // Runs as do-while so empty text still sends one packet with more=0. 70000 bytes give
        // chunks of 30000, 30000 and 10000, flagged 1, 1, 0.
        do
        {
            int n = Math.Min(ClipboardChunk, bytes.Length - offset);
            var p = new byte[3 + n];
            p[0] = (byte)Msg.Clipboard; p[1] = (byte)ClipKind.Text; p[2] = (byte)(offset + n < bytes.Length ? 1 : 0);
            Array.Copy(bytes, offset, p, 3, n);
            chunks.Add(p);
            offset += n;
        } while (offset < bytes.Length);
        return chunks;
    }

    public static byte[] Screens(IReadOnlyList<ScreenRect> screens)
    {
        // Each rectangle is 8 bytes: int16 X and Y, then uint16 W and H clamped to 0..65535.
        var p = new byte[2 + screens.Count * 8];
        p[0] = (byte)Msg.Screens; p[1] = (byte)screens.Count;
        for (int i = 0; i < screens.Count; i++)
        {
            var s = p.AsSpan(2 + i * 8);
            BinaryPrimitives.WriteInt16LittleEndian(s, Clamp16(screens[i].X));
            BinaryPrimitives.WriteInt16LittleEndian(s[2..], Clamp16(screens[i].Y));
            BinaryPrimitives.WriteUInt16LittleEndian(s[4..], (ushort)Math.Clamp(screens[i].W, 0, 65535));
            BinaryPrimitives.WriteUInt16LittleEndian(s[6..], (ushort)Math.Clamp(screens[i].H, 0, 65535));
        }
        return p;
    }

    public static (int x, int y) ReadXy(ReadOnlySpan<byte> p) =>
        (BinaryPrimitives.ReadInt16LittleEndian(p[1..]), BinaryPrimitives.ReadInt16LittleEndian(p[3..]));
    public static uint ReadSeq(ReadOnlySpan<byte> p) => BinaryPrimitives.ReadUInt32LittleEndian(p[1..]);
    public static List<ScreenRect> ReadScreens(ReadOnlySpan<byte> p)
    {
        int count = p[1];
        var r = new List<ScreenRect>(count);
        // Stops early when the payload is shorter than the count byte claims, so a truncated
        // packet yields fewer rectangles.
        for (int i = 0; i < count && 2 + i * 8 + 8 <= p.Length; i++)
        {
            var s = p[(2 + i * 8)..];
            r.Add(new ScreenRect(
                BinaryPrimitives.ReadInt16LittleEndian(s),
                BinaryPrimitives.ReadInt16LittleEndian(s[2..]),
                BinaryPrimitives.ReadUInt16LittleEndian(s[4..]),
                BinaryPrimitives.ReadUInt16LittleEndian(s[6..])));
        }
        return r;
    }

    private static short Clamp16(int v) => (short)Math.Clamp(v, short.MinValue, short.MaxValue);
}

/// <summary>Reassembles chunked CLIP text back into a string. Oversized streams are dropped (ClipboardMax) rather than allocated.</summary>
public sealed class ClipboardAssembler
{
    private readonly MemoryStream _buf = new();
    private bool _overflow;
    /// <summary>Feed one CLIP packet; returns the full text on the final chunk, else null.</summary>
    public string? Add(byte[] m)
    {
        if (m.Length < 3 || m[1] != (byte)ClipKind.Text) return null; // ignore unknown kinds
        // Once the limit is passed, later chunks of the same stream are discarded but still
        // consumed until the final one.
        if (_buf.Length + (m.Length - 3) > Packets.ClipboardMax) _overflow = true;
        else _buf.Write(m, 3, m.Length - 3);
        // The more flag being 1 means further chunks follow. Any other value ends the stream.
        if (m[2] == 1) return null;
        string? text = _overflow ? null : Encoding.UTF8.GetString(_buf.GetBuffer(), 0, (int)_buf.Length);
        // Resets for the next stream whether or not this one overflowed. An overflowed stream
        // returns null.
        _buf.SetLength(0);
        _overflow = false;
        return text;
    }
}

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
    SecureHello = 6,   // both: key confirmation, { transcript hash }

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

/// <summary>What a CLIP packet carries; text is the only kind sent or read.</summary>
public enum ClipKind : byte { Text = 0 }

public enum Side { Left = 0, Right = 1, Top = 2, Bottom = 3 }

public enum Role { None = 0, Host = 1, Client = 2 }

public enum ClientState { NeedsHost = 0, Searching = 1, Connecting = 2, Connected = 3, MouseHere = 4 }

public enum LicenseKind { Developer = 0, Trial = 1, Full = 2, Expired = 3 }
