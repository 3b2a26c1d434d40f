/*
 * Builds the shared test fixtures: a pair of TCP streams connected over loopback, settings stores
 * that each live in a fresh temporary folder, and pairing-prompt answers that can record the codes
 * they were shown. EstablishAsync starts both handshake ends at once on one stream pair, so a test
 * can await each side or assert that it throws. ChannelsAsync awaits both ends.
 */
using System.Net;
using System.Net.Sockets;
using OneMouse.Core;

namespace OneMouse.Core.Tests;

/// <summary>Connected loopback sockets and settings in a temporary folder.</summary>
static class Loopback
{
    public static async Task<(Stream a, Stream b)> StreamPairAsync()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint before
        // connecting.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var client = new TcpClient();
        // Accepting starts before connecting so the connection is picked up, and the listener
        // stops afterwards because only one connection is needed.
        var accept = listener.AcceptTcpClientAsync();
        await client.ConnectAsync(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
        var server = await accept;
        listener.Stop();
        return (client.GetStream(), server.GetStream());
    }

    public static string TempDir()
    {
        var d = Path.Combine(Path.GetTempPath(), "dl-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static SettingsStore Store(string name)
    {
        var s = new SettingsStore(Path.Combine(TempDir(), "settings.json"));
        s.Update(x => x.Name = name);
        return s;
    }

    public static Func<PairingPrompt, Task<bool>> Answer(bool ok, List<string>? codes = null) => p =>
    {
        // Both ends may prompt at the same time, so the shared list is locked while adding.
        if (codes != null) lock (codes) codes.Add(p.Code);
        return Task.FromResult(ok);
    };

    /// <summary>Both ends of a secure link being established, as a host and a client do it.</summary>
    public static async Task<(Task<SecureChannel> host, Task<SecureChannel> client)> EstablishAsync(SettingsStore host, SettingsStore client,
        Func<PairingPrompt, Task<bool>>? hostConfirm = null, Func<PairingPrompt, Task<bool>>? clientConfirm = null, bool bothHosts = false)
    {
        var (a, b) = await StreamPairAsync();
        // Both ends share a ten-second token, so a stalled handshake is cancelled instead of
        // hanging the test.
        var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The first end always passes true for the host flag, and the second passes it only when
        // bothHosts is set.
        return (SecureChannel.EstablishAsync(a, host.Identity, true, host, hostConfirm ?? Answer(true), cts.Token),
            SecureChannel.EstablishAsync(b, client.Identity, bothHosts, client, clientConfirm ?? Answer(true), cts.Token));
    }

    public static async Task<(SecureChannel host, SecureChannel client)> ChannelsAsync(SettingsStore host, SettingsStore client,
        Func<PairingPrompt, Task<bool>>? hostConfirm = null, Func<PairingPrompt, Task<bool>>? clientConfirm = null)
    {
        var (h, c) = await EstablishAsync(host, client, hostConfirm, clientConfirm);
        return (await h, await c);
    }
}
