using System.Buffers.Binary;
using System.Text;

namespace OneMouse.Core;

/// <summary>
/// Streams a file — or a whole folder tree — to a peer. One offer per batch, then the files back to back.
/// Many files, one progress report — they're a single transfer to the user — and the first failure
/// abandons the batch.
/// </summary>
public static class FileSender
{
    /// <summary>Upper bound on the size of one offer message.</summary>
    const int MaxOffer = 50_000;

    public sealed record Entry(string FullPath, string Relative, long Size);

    /// <summary>
    /// Every file a paste names, as paths relative to what was pasted — a fileOffer carries only bare
    /// names, so relative to the pasted file / its parent for a file / its own parent for each
    /// top-level folder. (Resending the same folder twice collides on the receiver, which numbers the
    /// files apart rather than overwriting.)
    /// </summary>
    public static List<Entry> Expand(IEnumerable<string> paths)
    {
        var result = new List<Entry>();
        foreach (var p in paths)
        {
            if (File.Exists(p))
                result.Add(new Entry(p, Path.GetFileName(p), new FileInfo(p).Length));
            else if (Directory.Exists(p))
            {
                // Trailing separators are trimmed first, so "C:\data\pics\" gives parent "C:\data"
                // and its files arrive as "pics/x.jpg", keeping the folder's own name.
                var parent = Path.GetDirectoryName(Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? "";
                // Unreadable subfolders are skipped rather than aborting the whole expansion.
                foreach (var f in Directory.EnumerateFiles(p, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
                    result.Add(new Entry(f, Path.GetRelativePath(parent, f).Replace('\\', '/'), new FileInfo(f).Length));
            }
        }
        return result;
    }

    public static async Task SendAsync(Session s, IReadOnlyList<string> paths, Action<TransferProgress>? progress, CancellationToken ct = default)
    {
        var entries = Expand(paths);
        var total = entries.Sum(e => e.Size);
        long done = 0;
        var last = DateTime.MinValue;

        void Report(bool finished, string? error = null)
        {
            // Intermediate updates are throttled to one per 120 ms; final and error reports always
            // go through.
            if (!finished && error == null && (DateTime.UtcNow - last).TotalMilliseconds < 120) return;
            last = DateTime.UtcNow;
            progress?.Invoke(new TransferProgress(s.Peer.DeviceId, s.Peer.Name, true, entries.Count, done, total, finished, error));
        }

        // An empty expansion posts nothing to the peer, only a finished report carrying the error.
        if (entries.Count == 0) { Report(true, "Nothing to send (empty folder?)."); return; }
        var chunk = s.Transport == "Bluetooth" ? 4096 : 32 * 1024;
        var buf = new byte[chunk];

        try
        {
            // Batched so the offer size cap never truncates it; each batch gets its own id, opened by
            // its offer and closed by its fileEnd.
            foreach (var batch in Batches(entries))
            {
                // Ids fall in 1..int.MaxValue-1, so never 0, and each batch draws a fresh one.
                var id = (uint)Random.Shared.Next(1, int.MaxValue);
                await s.PostBulkAsync(Offer(id, batch), ct);

                foreach (var e in batch)
                {
                    await using var f = new FileStream(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, chunk, useAsync: true);
                    var left = e.Size;
                    while (left > 0)
                    {
                        var n = await f.ReadAsync(buf.AsMemory(0, (int)Math.Min(chunk, left)), ct);
                        // The offer announced e.Size; a file that shrinks under us (or loses bytes to a
                        // network-drive stumble) would otherwise read as a short but "successful" one.
                        if (n == 0) throw new IOException($"{Path.GetFileName(e.FullPath)} got shorter while sending.");
                        // Data frame layout: message type byte, little-endian u32 id, then up to
                        // one chunk of file bytes.
                        var frame = new byte[5 + n];
                        frame[0] = (byte)Msg.FileData;
                        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(1), id);
                        Array.Copy(buf, 0, frame, 5, n);
                        await s.PostBulkAsync(frame, ct);
                        left -= n;
                        done += n;
                        Report(false);
                    }
                }

                await s.PostBulkAsync(IdOnly(Msg.FileEnd, id), ct);
            }
            Report(true);
        }
        catch (Exception ex)
        {
            // Any failure, cancellation included, ends the whole send; batches not yet started are
            // never offered.
            Report(true, ex is OperationCanceledException ? "Connection lost." : ex.Message);
        }
    }

    /// <summary>Splits the list so no offer reaches <see cref="MaxOffer"/> — an empty batch is
    /// never produced, so a single entry past the cap goes out alone.</summary>
    static IEnumerable<List<Entry>> Batches(List<Entry> all)
    {
        var batch = new List<Entry>();
        // 15 is the offer header (type, id, count, total); each entry adds 10 plus its UTF-8 name,
        // so "a.txt" costs 15.
        var size = 15;
        foreach (var e in all)
        {
            var need = 10 + Encoding.UTF8.GetByteCount(e.Relative);
            // The count cap matches the u16 count field; the non-empty check lets one oversized
            // entry form its own batch.
            if (batch.Count > 0 && (size + need > MaxOffer || batch.Count == ushort.MaxValue))
            {
                yield return batch;
                batch = new List<Entry>();
                size = 15;
            }
            batch.Add(e);
            size += need;
        }
        if (batch.Count > 0) yield return batch;
    }

    internal static byte[] Offer(uint id, List<Entry> batch)
    {
        var ms = new MemoryStream();
        // fileOffer: count (u16) and totalSize (i64) lead; then per entry size (i64) + name (u16 len + utf8).
        var head = new byte[15];
        head[0] = (byte)Msg.FileOffer;
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(1), id);
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(5), (ushort)batch.Count);
        // This total covers this batch only, and it is what the receiver checks against free
        // space.
        BinaryPrimitives.WriteInt64LittleEndian(head.AsSpan(7), batch.Sum(e => e.Size));
        ms.Write(head);
        foreach (var e in batch)
        {
            var name = Encoding.UTF8.GetBytes(e.Relative);
            var entry = new byte[10];
            BinaryPrimitives.WriteInt64LittleEndian(entry, e.Size);
            BinaryPrimitives.WriteUInt16LittleEndian(entry.AsSpan(8), (ushort)name.Length);
            ms.Write(entry);
            ms.Write(name);
        }
        return ms.ToArray();
    }

    internal static byte[] IdOnly(Msg m, uint id)
    {
        var b = new byte[5];
        b[0] = (byte)m;
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(1), id);
        return b;
    }
}
