/*
 * Runs real handshakes over loopback between two settings stores. A first pairing shows the same
 * six-digit code at both ends and saves a shared key. A later connection reuses that key without
 * prompting. A decline or two hosts fails both ends with HandshakeException, and mismatched keys
 * make both ends forget theirs.
 */
using OneMouse.Core;

namespace OneMouse.Core.Tests;

public class SecureChannelTests
{
    [Fact]
    public async Task FirstMeetingShowsOneCodeBothEndsThenReconnectsWithoutAsking()
    {
        var host = Loopback.Store("Host");
        var client = Loopback.Store("Client");
        var codes = new List<string>();
        var (h, c) = await Loopback.ChannelsAsync(host, client, Loopback.Answer(true, codes), Loopback.Answer(true, codes));

        // Each prompt records its code, so two entries mean each end was asked once.
        Assert.Equal(2, codes.Count);
        Assert.Matches("^[0-9]{6}$", codes[0]);
        Assert.Equal(codes[0], codes[1]);
        Assert.True(h.IsNewPairing && c.IsNewPairing);
        Assert.Equal(host.GetKey(client.Identity.DeviceId), client.GetKey(host.Identity.DeviceId));
        Assert.Equal("Client", host.Device(client.Identity.DeviceId)!.Name);

        await h.SendAsync(new byte[] { 1, 2, 3 });
        Assert.Equal(new byte[] { 1, 2, 3 }, await c.ReceiveAsync());
        await c.SendAsync(new byte[] { 4 });
        Assert.Equal(new byte[] { 4 }, await h.ReceiveAsync());
        await h.DisposeAsync(); await c.DisposeAsync();

        // These prompts refuse, and the count stays at two, so the reconnect succeeds only by
        // using the saved key without asking.
        var asked = Loopback.Answer(false, codes);
        var (h2, c2) = await Loopback.ChannelsAsync(host, client, asked, asked);
        Assert.False(h2.IsNewPairing || c2.IsNewPairing);
        Assert.Equal(2, codes.Count);
        await h2.SendAsync(new byte[] { 9 });
        Assert.Equal(new byte[] { 9 }, await c2.ReceiveAsync());
    }

    [Fact]
    public async Task OneEndDecliningEndsBothAndSaysWhich()
    {
        var host = Loopback.Store("Host");
        var client = Loopback.Store("Client");
        var (h, c) = await Loopback.EstablishAsync(host, client, clientConfirm: Loopback.Answer(false));

        // The declining end reports a cancelled pairing, the other end names who declined, and
        // neither end keeps a key.
        Assert.Equal("Client declined the pairing.", (await Assert.ThrowsAsync<HandshakeException>(() => h)).Message);
        Assert.Equal("Pairing cancelled.", (await Assert.ThrowsAsync<HandshakeException>(() => c)).Message);
        Assert.Null(host.GetKey(client.Identity.DeviceId));
        Assert.Null(client.GetKey(host.Identity.DeviceId));
    }

    [Fact]
    public async Task TwoHostsAreRefused()
    {
        var one = Loopback.Store("One");
        var two = Loopback.Store("Two");
        var (x, y) = await Loopback.EstablishAsync(one, two, bothHosts: true);
        // When both ends pass the host flag, both ends fail.
        var e = await Assert.ThrowsAsync<HandshakeException>(() => x);
        Assert.Contains("Both computers", e.Message);
        await Assert.ThrowsAsync<HandshakeException>(() => y);
    }

    [Fact]
    public async Task AKeyTheOtherEndNoLongerHoldsIsForgottenAndReportedOutOfDate()
    {
        var host = Loopback.Store("Host");
        var client = Loopback.Store("Client");
        await Loopback.ChannelsAsync(host, client);
        // The client paired afresh elsewhere and holds another key for this host.
        client.SaveKey(host.Identity.DeviceId, "Host", new byte[32]);

        var (h, c) = await Loopback.EstablishAsync(host, client);
        Assert.Contains("out of date", (await Assert.ThrowsAsync<HandshakeException>(() => h)).Message);
        await Assert.ThrowsAsync<HandshakeException>(() => c);
        Assert.Null(host.GetKey(client.Identity.DeviceId));
        Assert.Null(client.GetKey(host.Identity.DeviceId));
    }
}
