/*
 * Tests file transfer at two levels: a full folder send between two loopback sessions, and a
 * FileReceiver fed hand-built frames. Offer and Frame build the messages a receiver expects from a
 * sender, and Receiver collects only finished progress reports. Each test then checks one final
 * report and the files left in its temporary folder.
 */
using System.Text;
using OneMouse.Core;

namespace OneMouse.Core.Tests;

public class FileTransferTests
{
    /// <summary>
    /// Builds an offer message for the given names and sizes, with an empty first field in each
    /// entry.
    /// </summary>
    static byte[] Offer(uint id, params (string name, long size)[] files) =>
        FileSender.Offer(id, files.Select(f => new FileSender.Entry("", f.name, f.size)).ToList());

    /// <summary>
    /// An id-only message of the given kind, followed by the UTF-8 bytes of data as its payload.
    /// </summary>
    static byte[] Frame(Msg m, uint id, string data = "") =>
        FileSender.IdOnly(m, id).Concat(Encoding.UTF8.GetBytes(data)).ToArray();

    static (FileReceiver rx, List<TransferProgress> done, string folder) Receiver()
    {
        var folder = Loopback.TempDir();
        var rx = new FileReceiver(folder, Guid.NewGuid(), "Peer");
        var done = new List<TransferProgress>();
        // Locked because reports can arrive from the session's receive loop.
        rx.Progress += p => { if (p.Finished) lock (done) done.Add(p); };
        return (rx, done, folder);
    }

    [Fact]
    public async Task AFolderSentOverASessionArrivesUnderItsOwnNameWithItsSubfolders()
    {
        var src = Loopback.TempDir();
        Directory.CreateDirectory(Path.Combine(src, "pics", "sub"));
        File.WriteAllText(Path.Combine(src, "pics", "a.txt"), "alpha");
        File.WriteAllText(Path.Combine(src, "pics", "sub", "b.txt"), new string('b', 100_000));
        File.WriteAllText(Path.Combine(src, "c.txt"), "");
        // A trailing slash still keeps the folder's own name at the top of its relative paths,
        // which use forward slashes; the empty file is listed too.
        var paths = new[] { Path.Combine(src, "pics") + "/", Path.Combine(src, "c.txt") };
        Assert.Equal(new[] { "c.txt", "pics/a.txt", "pics/sub/b.txt" },
            FileSender.Expand(paths).Select(e => e.Relative).Order());

        var (h, c) = await Loopback.ChannelsAsync(Loopback.Store("Host"), Loopback.Store("Client"));
        var (rx, done, folder) = Receiver();
        var sending = new Session(h, "Wi-Fi");
        var receiving = new Session(c, "Wi-Fi");
        // Messages that arrive on the receiving session go straight to the receiver.
        receiving.Received += (_, m) => rx.Handle(m);
        _ = sending.RunAsync(default); _ = receiving.RunAsync(default);
        var sent = new List<TransferProgress>();
        await FileSender.SendAsync(sending, paths, p => sent.Add(p));
        // Waits up to 100 times 50 ms, five seconds, for the finished report.
        for (var i = 0; i < 100 && done.Count == 0; i++) await Task.Delay(50);

        Assert.Null(sent.Last().Error);
        var got = Assert.Single(done);
        Assert.Null(got.Error);
        Assert.Equal(3, got.Saved!.Count);
        Assert.Equal("alpha", File.ReadAllText(Path.Combine(folder, "pics", "a.txt")));
        Assert.Equal(100_000, new FileInfo(Path.Combine(folder, "pics", "sub", "b.txt")).Length);
        Assert.True(File.Exists(Path.Combine(folder, "c.txt")));
        sending.Close(); receiving.Close();
    }

    [Theory]
    [InlineData("../../x.txt", "x.txt")]
    [InlineData("a/../b\\c.txt", "a/b/c.txt")]
    [InlineData("we<i>rd:*?|\".txt", "weird.txt")]
    [InlineData("../ ... /", "file")]
    public void ReceivedNamesAreMadeSafe(string sent, string saved) =>
        Assert.Equal(saved, FileReceiver.SafeRelative(sent));

    [Fact]
    public void AnExistingNameIsNumberedRatherThanOverwritten()
    {
        var (rx, done, folder) = Receiver();
        File.WriteAllText(Path.Combine(folder, "a.txt"), "old");
        // The parent step is stripped, so the file aims at a.txt in the folder; since that name
        // exists, it is saved as a (2).txt.
        rx.Handle(Offer(7, ("../a.txt", 3)));
        rx.Handle(Frame(Msg.FileData, 7, "new"));
        rx.Handle(Frame(Msg.FileEnd, 7));
        Assert.Null(Assert.Single(done).Error);
        Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "a.txt")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "a (2).txt")));
    }

    [Fact]
    public void ATransferThatEndsEarlyFailsAndLeavesNoPartFile()
    {
        var (rx, done, folder) = Receiver();
        // Ten bytes are announced, four are sent, then the end arrives: the transfer fails and its
        // partial file is removed.
        rx.Handle(Offer(1, ("a.txt", 10)));
        rx.Handle(Frame(Msg.FileData, 1, "abcd"));
        rx.Handle(Frame(Msg.FileEnd, 1));
        Assert.Equal("Transfer ended early.", Assert.Single(done).Error);
        Assert.Empty(Directory.EnumerateFileSystemEntries(folder));
    }

    [Fact]
    public void MoreDataThanAnnouncedFails()
    {
        var (rx, done, folder) = Receiver();
        // Seven bytes arrive against an offer of three and two. The overflow fails the transfer,
        // yet Saved still names both files and the first keeps the data written to it.
        rx.Handle(Offer(2, ("a.txt", 3), ("b.txt", 2)));
        rx.Handle(Frame(Msg.FileData, 2, "abcdefg"));
        Assert.Equal("More data than announced.", Assert.Single(done).Error);
        Assert.Equal(new[] { "a.txt", "b.txt" }, done[0].Saved!.Select(Path.GetFileName));
        Assert.Equal("ab", File.ReadAllText(Path.Combine(folder, "a.txt")).Substring(0, 2));
    }
}
