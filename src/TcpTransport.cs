/*
 * Carries Wi-Fi connections over TCP. TcpIncoming listens on every IPv4 address at the TCP port
 * and passes each accepted stream, with its transport label, to a callback. TcpConnector opens an
 * outgoing stream to a given address on that port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace OneMouse.Core;

public sealed class TcpIncoming : IIncoming
{
    public string Transport => "Wi-Fi";

    public async Task RunAsync(Func<Stream, string, Task> onConnection, CancellationToken ct)
    {
        var listener = new TcpListener(IPAddress.Any, Ports.Tcp);
        listener.Start();
        using var registration = ct.Register(listener.Stop);
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(ct); }
            catch { break; }                 // stopped, or not available just now
            client.NoDelay = true;
            // The callback's task is not awaited, so connections run side by side and accepting
            // resumes at once. Failures inside the callback are not observed here.
            _ = onConnection(client.GetStream(), Transport);
        }
        // The cancelled accept can end the loop before the registration above has stopped the
        // listener, which would then hold the port.
        listener.Stop();
    }
}

public sealed class TcpConnector : IConnector
{
    public string Transport => "Wi-Fi";

    public async Task<Stream> ConnectAsync(string address, CancellationToken ct)
    {
        var client = new TcpClient { NoDelay = true };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 3000 ms limit covers only the connect. The returned stream is not bound to this
        // timeout, and a timeout surfaces as OperationCanceledException.
        timeout.CancelAfter(3000);
        await client.ConnectAsync(address, Ports.Tcp, timeout.Token);
        return client.GetStream();
    }
}
