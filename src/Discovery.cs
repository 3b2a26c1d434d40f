/*
 * UDP discovery on the local network. A host runs AnswerAsync to listen on the discovery port and
 * reply to each exact ask with its device id, optional Bluetooth address and name. A seeker runs
 * ProbeAsync to send the ask to every broadcast address, or to one given address, and gathers
 * replies until the wait ends. Results are keyed by device id, so a host heard on several networks
 * appears once, with the address of its last reply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace OneMouse.Core;

public static partial class Discovery
{
    /// <summary>
    /// A request must match this exactly once decoded as UTF-8, and any other datagram on the port
    /// gets no reply.
    /// </summary>
    const string Ask = "OM2?";

    public static async Task AnswerAsync(Identity me, Func<string?> bluetoothAddress, CancellationToken ct)
    {
        using var udp = new UdpClient(Ports.Discovery) { EnableBroadcast = true };
        // Closing the socket on cancellation makes a pending receive end, so the loop cannot hang
        // after stop.
        using var _ = ct.Register(udp.Close);

        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var got = await udp.ReceiveAsync(ct);              // throws when stopped
                    // The Bluetooth address is read again for each reply, so every answer carries
                    // its current value.
                    if (Encoding.UTF8.GetString(got.Buffer) == Ask)
                        await udp.SendAsync(Answer(me, bluetoothAddress()), got.RemoteEndPoint, ct);
                }
                // A failed reply, or a reset reported for an asker that has gone, costs that one
                // answer; the next asker is still answered.
                catch (SocketException) when (!ct.IsCancellationRequested) { }
            }
        }
        // Anything else while running reaches the host's guard, which tells the user.
        catch when (ct.IsCancellationRequested) { }
    }

    public static async Task<List<FoundHost>> ProbeAsync(TimeSpan wait, CancellationToken ct)
    {
        var found = new Dictionary<Guid, FoundHost>();
        // Port 0 lets the system pick a free local port, and replies reach it because the answerer
        // sends back to the asker's endpoint.
        using var udp = new UdpClient(0) { EnableBroadcast = true };
        var ask = Encoding.UTF8.GetBytes(Ask);
        // DESKLINKE_PROBE names the one address to ask instead of broadcasting, for runs kept on
        // one machine.
        var only = Environment.GetEnvironmentVariable("DESKLINKE_PROBE");
        // A malformed address here makes IPAddress.Parse throw out of ProbeAsync. A failed send to
        // one target is ignored, so the other targets are still asked.
        foreach (var target in string.IsNullOrEmpty(only) ? BroadcastAddresses() : new[] { IPAddress.Parse(only) })
            try { await udp.SendAsync(ask, new IPEndPoint(target, Ports.Discovery), ct); } catch { }

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The wait covers the whole gathering, not each reply. When it runs out, or ct is
        // cancelled, the pending receive throws OperationCanceledException, which ends the loop
        // and returns what was found; with no replies the list is empty.
        timeout.CancelAfter(wait);
        try
        {
            while (true)
            {
                var got = await udp.ReceiveAsync(timeout.Token);
                // The limit of 4 keeps the name whole, so "OM2!|id||A|B" gives the name "A|B". An
                // empty third part becomes a null Bluetooth address.
                var parts = Encoding.UTF8.GetString(got.Buffer).Split('|', 4);
                if (parts.Length == 4 && parts[0] == "OM2!" && Guid.TryParse(parts[1], out var id))
                    found[id] = new FoundHost(id, parts[3], "Wi-Fi", got.RemoteEndPoint.Address.ToString(),
                        parts[2].Length > 0 ? parts[2] : null);
            }
        }
        catch (OperationCanceledException) { }

        return found.Values.ToList();
    }

    /// <summary>The reply ProbeAsync parses: "OM2!|id|Bluetooth address or empty|name".</summary>
    static byte[] Answer(Identity me, string? bluetoothAddress) =>
        Encoding.UTF8.GetBytes($"OM2!|{me.DeviceId}|{bluetoothAddress}|{me.Name}");

    /// <returns>every plausible place to broadcast to: 255.255.255.255, plus each attached IPv4 network's own broadcast address</returns>
    static IEnumerable<IPAddress> BroadcastAddresses()
    {
        yield return IPAddress.Broadcast;
        foreach (var net in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (net.OperationalStatus != OperationalStatus.Up || net.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var addr in net.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork || addr.IPv4Mask is null) continue;
                var a = addr.Address.GetAddressBytes();
                var m = addr.IPv4Mask.GetAddressBytes();
                for (var i = 0; i < 4; i++) a[i] |= (byte)~m[i];
                yield return new IPAddress(a);
            }
        }
    }
}
