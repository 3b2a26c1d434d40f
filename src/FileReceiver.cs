using System.Buffers.Binary;
using System.Text;

namespace OneMouse.Core;

/// <summary>
/// Assembles incoming whole-file transfers into the received folder. Data is written where it arrives
/// (no re-queue), to a ".part" next to its target and renamed on success, so a cancelled or dropped
/// transfer never leaves a truncated file posing as a good one.
/// </summary>
public sealed class FileReceiver
{
    string _folder;
    Guid _peer;
    string _peerName;
    public event Action<TransferProgress>? Progress;

    /// <summary>One transfer — a file, or a folder's worth of them — in flight; id → job.</summary>
    sealed class Job
    {
        public required List<(string Rel, long Size)> Files;
        public required string Root;
        public int Index;                                     // current file
        public long Left;
        public FileStream? Out;
        public string? Part;
        public string? Target;
        public long Total, Done;
        public readonly List<string> Saved = new();
    }
    readonly Dictionary<uint, Job> _jobs = new();
    DateTime _last = DateTime.MinValue;

    public FileReceiver(string folder, Guid peer, string peerName)
    {
        _folder = folder; _peer = peer; _peerName = peerName;
    }

    public void Handle(byte[] m)
    {
        // Anything shorter than the type byte plus the id is ignored.
        if (m.Length < 5) return;
        var id = BinaryPrimitives.ReadUInt32LittleEndian(m.AsSpan(1));
        // On any exception a registered job is removed and failed; an offer that throws before
        // registering leaves no job behind.
        try
        {
            switch ((Msg)m[0])
            {
                case Msg.FileOffer: Offer(id, m); break;
                // Data, end and cancel frames for unknown ids are dropped by the guards.
                case Msg.FileData when _jobs.TryGetValue(id, out var j): Data(j, m.AsSpan(5)); break;
                case Msg.FileEnd when _jobs.Remove(id, out var j): Finish(j); break;
                case Msg.FileCancel when _jobs.Remove(id, out var j): Fail(j, "The sender cancelled."); break;
            }
        }
        catch (Exception ex) { if (_jobs.Remove(id, out var j)) Fail(j, ex.Message); }
    }

    public void Abort()
    {
        foreach (var j in _jobs.Values) Fail(j, "Connection lost.");
        _jobs.Clear();
    }

    void Offer(uint id, byte[] m)
    {
        int count = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(5));
        long total = BinaryPrimitives.ReadInt64LittleEndian(m.AsSpan(7));
        var files = new List<(string, long)>();
        int p = 15;
        for (int i = 0; i < count; i++)
        {
            long size = BinaryPrimitives.ReadInt64LittleEndian(m.AsSpan(p));
            int nl = BinaryPrimitives.ReadUInt16LittleEndian(m.AsSpan(p + 8));
            // Names are sanitised before any path is built from them.
            files.Add((SafeRelative(Encoding.UTF8.GetString(m, p + 10, nl)), size));
            p += 10 + nl;
        }

        // Refuse what can't fit rather than discover it mid-stream — the sender is still pushing it all.
        Directory.CreateDirectory(_folder);
        var free = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_folder))!).AvailableFreeSpace;
        // Checked against the announced total, not the sum of the listed sizes.
        if (total > free) throw new IOException("Not enough free disk space.");

        var j = new Job { Files = files, Root = _folder, Total = total };
        _jobs[id] = j;
        Open(j);                                              // a batch may open with empty files
        Report(j, false);
    }

    void Data(Job j, ReadOnlySpan<byte> data)
    {
        while (data.Length > 0)
        {
            // Out is null only once every listed file is complete.
            if (j.Out == null) throw new IOException("More data than announced.");
            // A frame may straddle files: with Left 3 and 10 bytes, 3 finish this file, it is
            // renamed, and 7 go to the next.
            int n = (int)Math.Min(j.Left, data.Length);
            j.Out.Write(data[..n]);
            j.Left -= n; j.Done += n;
            data = data[n..];
            if (j.Left == 0) { Close(j); j.Index++; Open(j); }
        }
        Report(j, false);
    }

    /// <summary>Open the current file for writing, skipping zero-byte entries straight to the next.</summary>
    void Open(Job j)
    {
        while (j.Index < j.Files.Count)
        {
            var (rel, size) = j.Files[j.Index];
            // Unique also skips names with a pending .part, so two open jobs never write the same
            // file.
            var target = Unique(Path.Combine(j.Root, rel));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            j.Target = target; j.Part = target + ".part";
            j.Out = new FileStream(j.Part, FileMode.Create, FileAccess.Write, FileShare.None);
            j.Left = size;
            if (size > 0) return;                             // an empty file arrives nowhere else
            Close(j); j.Index++;
        }
        // A null Out marks the job as holding all its files; Data and Finish rely on that.
        j.Out = null;
    }

    void Close(Job j)
    {
        if (j.Out == null || j.Part == null) return;
        j.Out.Dispose(); j.Out = null;
        // Unique() ran when the stream opened, but the target may have appeared since.
        var final = File.Exists(j.Target) ? Unique(j.Target!) : j.Target!;
        File.Move(j.Part, final);
        j.Saved.Add(final);
        j.Part = null;
    }

    void Finish(Job j)
    {
        // The sender can only have sent what it listed, so a job still short of its files — or of their
        // bytes — is a torn transfer, and the batch aborts on first failure with nothing to resume.
        if (j.Out != null || j.Index < j.Files.Count)
        { Fail(j, "Transfer ended early."); return; }
        // Done is reported as Total, since every byte arrived.
        Progress?.Invoke(new TransferProgress(_peer, _peerName, false, j.Files.Count, j.Total, j.Total, true, null, j.Saved));
    }

    void Fail(Job j, string error)
    {
        // Cleanup errors are swallowed so the failure is still reported; files already renamed
        // stay in Saved.
        try { j.Out?.Dispose(); if (j.Part != null) File.Delete(j.Part); } catch { }
        Progress?.Invoke(new TransferProgress(_peer, _peerName, false, j.Files.Count, j.Done, j.Total, true, error, j.Saved));
    }

    void Report(Job j, bool finished)
    {
        // This 120 ms throttle is shared by all jobs on this receiver.
        if ((DateTime.UtcNow - _last).TotalMilliseconds < 120) return;
        _last = DateTime.UtcNow;
        Progress?.Invoke(new TransferProgress(_peer, _peerName, false, j.Files.Count, j.Done, j.Total, finished));
    }

    /// <summary>
    /// A received name must not escape the destination folder, nor break on this filesystem: relative
    /// paths with the reserved characters stripped, and any part that ends up empty, "." or ".." dropped —
    /// "../../x" collapses to "x", which is the point.
    /// </summary>
    public static string SafeRelative(string rel)
    {
        // The reserved characters are added explicitly so names lose them even where the
        // platform's invalid set is smaller; control characters go too.
        var bad = Path.GetInvalidFileNameChars().Concat(@":*?""<>|").ToHashSet();
        var clean = rel.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries)
            .Select(p => new string(p.Where(c => !bad.Contains(c) && c >= 0x20).ToArray()).Trim().TrimEnd('.'))
            .Where(p => p.Length > 0 && p != "." && p != "..").ToArray();
        // A name that cleans to nothing becomes "file".
        return clean.Length == 0 ? "file" : Path.Combine(clean);
    }

    static string Unique(string path)
    {
        if (!File.Exists(path) && !File.Exists(path + ".part")) return path;
        var dir = Path.GetDirectoryName(path)!;
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // Numbering starts at 2: "a.txt" becomes "a (2).txt", then "a (3).txt".
        for (int i = 2; ; i++)
        {
            var c = Path.Combine(dir, $"{name} ({i}){ext}");
            if (!File.Exists(c) && !File.Exists(c + ".part")) return c;
        }
    }
}
