/*
 * Sets up an encrypted, authenticated link over a stream and then carries records on it.
 * EstablishAsync swaps length-prefixed hello frames that hold P-256 public keys, then a one-byte
 * flag saying whether a pairing key is stored. It derives two 32-byte AES-GCM keys with HKDF from
 * the ECDH secret, adding the stored key only when both sides know each other, and binds them to a
 * hash of both hellos. An encrypted echo of that hash then proves both sides hold the same keys. A
 * first meeting also needs both users to accept a six-digit code before a pairing key is saved,
 * after which SendAsync and ReceiveAsync carry length-prefixed ciphertext-plus-tag records.
 */
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OneMouse.Core;

/// <summary>
/// Raised for any refused handshake step and for a record shorter than the tag; ParseHello turns
/// any other parse error into one of these.
/// </summary>
public class HandshakeException : Exception
{
    public HandshakeException(string message) : base(message) { }
}

/// <summary>
/// Every packet on the wire passes through here. Each record carries an AES‑GCM tag,
/// and a record that fails it is refused.
/// </summary>
public sealed class SecureChannel : IAsyncDisposable
{
    private const int Version = 1;
    private const int TagSize = 16;

    // Greatest payload per record. A guard against nonsense, not a limit users hit.
    public const int MaxRecord = 60_000;

    private readonly Stream _s;
    private readonly AesGcm _send;
    private readonly AesGcm _recv;
    /// <summary>
    /// Written into the first four nonce bytes; the host sends with 2 and the controlled side with
    /// 1, so equal counters in the two directions still give different nonces.
    /// </summary>
    private readonly uint _sendDir;
    private readonly uint _recvDir;
    /// <summary>
    /// Advanced once per record, so both ends must handle records in exactly the same order; a
    /// skipped or extra record shifts every later nonce and decryption then fails.
    /// </summary>
    private ulong _sendCtr;
    private ulong _recvCtr;
    /// <summary>
    /// Keeps the counter increment and the stream write together, so records reach the wire in the
    /// order of their nonces.
    /// </summary>
    private readonly SemaphoreSlim _writeLock = new(1, 1);

    public PeerInfo Peer { get; }
    public bool IsNewPairing { get; }

    private SecureChannel(Stream s, byte[] sendKey, byte[] recvKey, uint sendDir, uint recvDir, PeerInfo peer, bool isNew)
    {
        _s = s;
        _send = new AesGcm(sendKey, TagSize);
        _recv = new AesGcm(recvKey, TagSize);
        _sendDir = sendDir;
        _recvDir = recvDir;
        Peer = peer;
        IsNewPairing = isNew;
    }

    /// <summary>
    /// Introduce and authenticate. Returns a working channel or throws HandshakeException.
    /// <paramref name="confirmPairing"/> is only asked the first time two devices meet —
    /// when they agree on a 6‑digit code shown on both screens.
    /// </summary>
    public static async Task<SecureChannel> EstablishAsync(Stream s, Identity me, bool isHost,
        IPairingStore store, Func<PairingPrompt, Task<bool>> confirmPairing, CancellationToken ct)
    {
        // A fresh key pair per handshake, so every session's secret differs even between paired
        // devices.
        using var ecdh = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var myHello = BuildHello(me, isHost, ecdh.ExportSubjectPublicKeyInfo());
        // Both sides write their hello before reading, so neither waits for the other to speak
        // first.
        await WriteFrame(s, myHello, ct);
        var peerHello = await ReadFrame(s, ct);
        var (peer, peerPub) = ParseHello(peerHello);

        if (peer.DeviceId == me.DeviceId) throw new HandshakeException("Connected to itself.");
        if (peer.IsHost == isHost)
            throw new HandshakeException(isHost
                ? "Both computers are set as 'has the mouse'."
                : "Both computers are set as 'controlled'.");

        // Say whether we know this device; the stored key is only used if both sides have it.
        var storedKey = store.GetKey(peer.DeviceId);
        await WriteFrame(s, new[] { (byte)(storedKey != null ? 1 : 0) }, ct);
        var peerKnows = (await ReadFrame(s, ct))[0] == 1;
        // If only one side still has a key, both fall back to the plain ECDH secret and treat this
        // as a new pairing.
        var known = storedKey != null && peerKnows;

        using var peerKey = ECDiffieHellman.Create();
        peerKey.ImportSubjectPublicKeyInfo(peerPub, out _);
        var shared = ecdh.DeriveRawSecretAgreement(peerKey.PublicKey);
        // The host's hello always comes first, so both ends hash the same bytes whichever role
        // computes it.
        var transcript = SHA256.HashData(isHost ? Concat(peerHello, myHello) : Concat(myHello, peerHello));

        var secret = known ? Concat(shared, storedKey!) : shared;
        var keys = HKDF.DeriveKey(HashAlgorithmName.SHA256, secret, 64, transcript, Encoding.ASCII.GetBytes("OM2 session"));
        // The first 32 bytes encrypt controlled-to-host traffic and the last 32 host-to-controlled
        // traffic; each side sends with one and receives with the other.
        var hostKey = keys[32..];
        var ctrlKey = keys[..32];

        var ch = isHost
            ? new SecureChannel(s, hostKey, ctrlKey, 2, 1, peer, !known)
            : new SecureChannel(s, ctrlKey, hostKey, 1, 2, peer, !known);

        // Whoever can read this proves they derived the same keys.
        await ch.SendAsync(Concat(new[] { (byte)Msg.SecureHello }, transcript), ct);
        byte[] check;
        try
        {
            // A wrong key shows up here as a failed tag, which AesGcm reports as a
            // CryptographicException.
            check = await ch.ReceiveAsync(ct);
        }
        catch (CryptographicException)
        {
            // They didn't prove they know the key. Most of the time the stored key belongs to a
            // previous pairing the other computer no longer has. Forget it so the next attempt
            // pairs afresh.
            store.Forget(peer.DeviceId);
            throw new HandshakeException($"Pairing with {peer.Name} is out of date. Reconnect to pair again.");
        }
        // Expects one type byte plus the 32-byte hash; both sides send the same hash, so a correct
        // echo equals our own transcript.
        if (check.Length != 1 + 32 || check[0] != (byte)Msg.SecureHello ||
            !CryptographicOperations.FixedTimeEquals(check.AsSpan(1), transcript))
            throw new HandshakeException("Security check failed.");

        if (!known)
        {
            // Six digits both screens can show — the thing that makes pairing safe
            // against a stranger on the same Wi‑Fi.
            var confirm = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 4, transcript,
                Encoding.ASCII.GetBytes("OM2 code"));
            // Four derived bytes read as a big-endian number, reduced mod one million and
            // zero-padded; for example 4,000,001,234 gives 1,234 and shows as "001234".
            var code = (BinaryPrimitives.ReadUInt32BigEndian(confirm) % 1_000_000).ToString("D6");

            // The local prompt runs on its own task while the peer's answer is read, so both users
            // can decide at the same time.
            var mine = Task.Run(async () =>
            {
                var ok = await confirmPairing(new PairingPrompt(peer, code));
                await ch.SendAsync(Packets.PairConfirm(ok), ct); // say it even on failure, so they can stop waiting
                return ok;
            }, ct);
            var theirs = ch.ReceiveAsync(ct);
            await Task.WhenAll(mine, theirs);

            var reply = theirs.Result;
            // The peer accepts only with exactly two bytes: the PairConfirm type and 1.
            var his = reply.Length == 2 && reply[0] == (byte)Msg.PairConfirm && reply[1] == 1;
            if (!mine.Result || !his)
                throw new HandshakeException(mine.Result ? $"{peer.Name} declined the pairing." : "Pairing cancelled.");

            // A different HKDF label keeps the stored pairing key apart from both the session keys
            // and the code; on later connections it is mixed into the secret.
            var pairKey = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, transcript,
                Encoding.ASCII.GetBytes("OM2 pair"));
            store.SaveKey(peer.DeviceId, peer.Name, pairKey);
        }
        return ch;
    }

    // ——— Records ———

    /// <summary>
    /// Encrypts <paramref name="plain"/> as one record, at most <see cref="MaxRecord"/> bytes.
    /// </summary>
    public async Task SendAsync(byte[] plain, CancellationToken ct = default)
    {
        // 60,000 bytes plus the 16-byte tag still fits the two-byte length prefix.
        if (plain.Length > MaxRecord)
            throw new ArgumentException("Message too large.");

        var frame = new byte[2 + plain.Length + TagSize];
        // The prefix counts ciphertext plus tag, not the plaintext alone.
        BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(), (ushort)(plain.Length + TagSize));
        await _writeLock.WaitAsync(ct);
        try
        {
            _send.Encrypt(Nonce(_sendDir, _sendCtr++), plain, frame.AsSpan(2, plain.Length), frame.AsSpan(2 + plain.Length, TagSize));
            await _s.WriteAsync(frame, ct);
            await _s.FlushAsync(ct);
        }
        finally { _writeLock.Release(); }
    }

    public async Task<byte[]> ReceiveAsync(CancellationToken ct = default)
    {
        var len = new byte[2];
        await _s.ReadExactlyAsync(len, ct);
        var n = BinaryPrimitives.ReadUInt16LittleEndian(len);
        // A length of exactly 16 is allowed and yields an empty plaintext.
        if (n < TagSize) throw new HandshakeException("Bad record.");

        var buf = new byte[n];
        await _s.ReadExactlyAsync(buf, ct);
        var plain = new byte[n - TagSize];
        // The counter advances before Decrypt runs, so a failed tag still uses up a nonce.
        _recv.Decrypt(Nonce(_recvDir, _recvCtr++), buf.AsSpan(0, plain.Length), buf.AsSpan(plain.Length), plain);
        return plain;
    }

    /// <summary>
    /// 12-byte AES-GCM nonce: the direction as four little-endian bytes, then the counter as eight.
    /// </summary>
    private static byte[] Nonce(uint dir, ulong ctr)
    {
        var n = new byte[12];
        BinaryPrimitives.WriteUInt32LittleEndian(n, dir);
        BinaryPrimitives.WriteUInt64LittleEndian(n.AsSpan(4), ctr);
        return n;
    }

    // ——— First messages ———

    private static byte[] BuildHello(Identity me, bool isHost, byte[] pub)
    {
        var name = Encoding.UTF8.GetBytes(me.Name);
        // Cut to 64 bytes so the length fits the single byte written below.
        if (name.Length > 64) name = name[..64];
        // Layout: ASCII "OM2", version, host flag, 16-byte id, name length, name, two-byte
        // little-endian key length, key.
        var ms = new MemoryStream();
        ms.Write(Encoding.ASCII.GetBytes("OM2"));
        ms.WriteByte(Version);
        ms.WriteByte(isHost ? (byte)1 : (byte)0);
        ms.Write(me.DeviceId.ToByteArray());
        ms.WriteByte((byte)name.Length);
        ms.Write(name);
        ms.WriteByte((byte)(pub.Length & 0xFF)); ms.WriteByte((byte)(pub.Length >> 8));
        ms.Write(pub);
        return ms.ToArray();
    }

    private static (PeerInfo Peer, byte[] PublicKey) ParseHello(byte[] h)
    {
        try
        {
            // Name or key lengths that run past the end make the slicing throw, which the filter
            // below turns into a garbled-hello error.
            if (h.Length < 25 || h[0] != 'O' || h[1] != 'M' || h[2] != '2')
                throw new HandshakeException("The other side isn't DeskLinke 2.");
            if (h[3] != Version)
                throw new HandshakeException("The other computer runs a different DeskLinke version. Update both.");
            var isHost = h[4] == 1;
            var id = new Guid(h.AsSpan(5, 16));
            var nameLen = h[21];
            var name = Encoding.UTF8.GetString(h, 22, nameLen);
            var p = 22 + nameLen;
            // Low byte first, matching the two WriteByte calls in BuildHello.
            var pubLen = h[p] | (h[p + 1] << 8);
            return (new PeerInfo(id, name, isHost), h.AsSpan(p + 2, pubLen).ToArray());
        }
        catch (Exception ex) when (ex is not HandshakeException)
        {
            throw new HandshakeException("Garbled hello from the other side.");
        }
    }

    /// <summary>
    /// Handshake-only framing: a two-byte little-endian length, then the raw bytes with no
    /// encryption.
    /// </summary>
    private static async Task WriteFrame(Stream s, byte[] data, CancellationToken ct)
    {
        var frame = new byte[2 + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(frame, (ushort)data.Length);
        data.CopyTo(frame, 2);
        await s.WriteAsync(frame, ct);
        await s.FlushAsync(ct);
    }

    private static async Task<byte[]> ReadFrame(Stream s, CancellationToken ct)
    {
        var len = new byte[2];
        await s.ReadExactlyAsync(len, ct);
        var n = BinaryPrimitives.ReadUInt16LittleEndian(len);
        // Zero-length and oversized frames are both refused, so a peer speaking another protocol
        // fails early.
        if (n == 0 || n > 4096) throw new HandshakeException("The other side isn't DeskLinke 2.");
        var buf = new byte[n];
        await s.ReadExactlyAsync(buf, ct);
        return buf;
    }

    private static byte[] Concat(byte[] a, byte[] b)
    {
        var r = new byte[a.Length + b.Length];
        a.CopyTo(r, 0); b.CopyTo(r, a.Length);
        return r;
    }

    public async ValueTask DisposeAsync()
    {
        // Stream errors are swallowed so that both AES objects are still disposed.
        try { await _s.DisposeAsync(); } catch { }
        _send.Dispose();
        _recv.Dispose();
    }
}
