// Stand-in for the Bluetooth radio: this machine has none, so links are Unix domain sockets in a
// DeskLinke-bluetooth folder under the temp folder, and a host's advert is a file beside its socket.
using System.Net.Sockets;
using OneMouse.Core;

namespace OneMouse.Stubs;

public sealed class StubRadio : IIncoming, IConnector
{
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "DeskLinke-bluetooth");
    private readonly Identity _me;

    public StubRadio(Identity me) => _me = me;

    public string Transport => "Bluetooth";

    /// <summary>Six hex pairs, as a radio's address, taken from the device id.</summary>
    public string Address => string.Join(":", _me.DeviceId.ToByteArray()[..6].Select(b => b.ToString("X2")));

    private static string SocketOf(string address) => Path.Combine(Folder, address + ".sock");

    /// <summary>Listens on the socket named by this radio's address and advertises the device meanwhile.</summary>
    public async Task RunAsync(Func<Stream, string, Task> onConnection, CancellationToken ct)
    {
        Directory.CreateDirectory(Folder);
        var path = SocketOf(Address);
        var advert = Path.ChangeExtension(path, ".advert");
        File.Delete(path);                          // left behind by an earlier run
        using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        File.WriteAllText(advert, $"{_me.DeviceId}|{_me.Name}");
        try
        {
            while (true)
                _ = onConnection(new NetworkStream(await listener.AcceptAsync(ct), ownsSocket: true), Transport);
        }
        finally
        {
            File.Delete(advert);
            File.Delete(path);
        }
    }

    public async Task<Stream> ConnectAsync(string address, CancellationToken ct)
    {
        var s = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        try { await s.ConnectAsync(new UnixDomainSocketEndPoint(SocketOf(address)), ct); }
        catch { s.Dispose(); throw; }
        return new NetworkStream(s, ownsSocket: true);
    }

    /// <summary>The advertised radios, as a scan finds them.</summary>
    public Task<List<FoundHost>> ScanAsync(CancellationToken ct)
    {
        var found = new List<FoundHost>();
        if (Directory.Exists(Folder))
            foreach (var f in Directory.EnumerateFiles(Folder, "*.advert"))
            {
                var parts = File.ReadAllText(f).Split('|', 2);
                var address = Path.GetFileNameWithoutExtension(f);
                if (parts.Length == 2 && Guid.TryParse(parts[0], out var id))
                    found.Add(new FoundHost(id, parts[1], Transport, address, address));
            }
        return Task.FromResult(found);
    }
}
