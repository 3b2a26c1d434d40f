/*
 * Exercises Router, which keeps one peer per side of the local screen and enters a peer when the
 * cursor is pushed past that edge. On entry it scales the spot to the peer's screen. There it
 * moves the cursor by deltas at a per-peer speed and sends it home through the opposite edge.
 * Placed builds a router with one peer placed and online.
 */
using OneMouse.Core;

namespace OneMouse.Core.Tests;

public class RouterTests
{
    // The remote is twice the local size (pixel for pixel), so scaled spots are easy to read.
    static readonly ScreenRect Local = new(0, 0, 1001, 501);
    static readonly ScreenRect Remote = new(0, 0, 2001, 1001);
    static readonly Guid Peer = Guid.NewGuid();

    static Router Placed(Side side)
    {
        var r = new Router(Local);
        r.Place(Peer, side);
        r.SetOnline(Peer, Remote);
        return r;
    }

    /// <summary>
    /// In the Right row, x 1000 is the right edge of a 1001-wide screen, so the cursor enters. It
    /// lands at x 1, just inside the remote's left edge, and y 100 doubles to 200.
    /// </summary>
    [Theory]
    [InlineData(Side.Right, 1000, 100, 1, 200)]
    [InlineData(Side.Left, 0, 100, 1999, 200)]
    [InlineData(Side.Top, 300, 0, 600, 999)]
    [InlineData(Side.Bottom, 300, 500, 600, 1)]
    public void EnteringLandsAtTheScaledSpotInsideTheOppositeEdge(Side side, int x, int y, int ex, int ey)
    {
        var r = Placed(side);
        // The first move, away from every edge, sets the position, and a move to the edge with a
        // button held does not cross.
        Assert.Null(r.LocalMove(500, 250, false));
        Assert.Null(r.LocalMove(x, y, true));
        Assert.Equal(new Route(RouteKind.Enter, Peer, ex, ey), r.LocalMove(x, y, false));
        Assert.Equal(Router.Opposite(side), r.ReturnEdge);
    }

    [Fact]
    public void PushingPastTheReturnEdgeComesHomeUnlessAButtonIsHeld()
    {
        var r = Placed(Side.Right);
        r.LocalMove(1000, 100, false);
        // With the button held, the cursor stays clamped at x 0 and PushingHome is set. A move
        // along the edge clears it, and the next push left leaves at 999, 105: that is 210 halved,
        // just inside the local right edge.
        Assert.Equal(new Route(RouteKind.Move, Peer, 0, 200), r.RemoteDelta(-5, 0, true));
        Assert.True(r.PushingHome);
        Assert.Equal(new Route(RouteKind.Move, Peer, 0, 210), r.RemoteDelta(0, 10, false));
        Assert.False(r.PushingHome);
        Assert.Equal(new Route(RouteKind.Leave, Peer, 999, 105), r.RemoteDelta(-1, 0, false));
        Assert.Null(r.Active);
    }

    [Fact]
    public void OtherEdgesOfTheRemoteOnlyClamp()
    {
        var r = Placed(Side.Right);
        r.LocalMove(1000, 100, false);
        // A huge delta only clamps to the remote's corner at 2000, 0.
        Assert.Equal(new Route(RouteKind.Move, Peer, 2000, 0), r.RemoteDelta(5000, -5000, false));
    }

    [Fact]
    public void PlaceSwapsOrUnplacesTheOneDisplaced()
    {
        var r = new Router(Local);
        Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();
        r.Place(a, Side.Right);
        r.Place(b, Side.Left);
        // Moving a onto b's side sends b to a's old side. Then c, which had no side, takes Right,
        // so b ends unplaced.
        r.Place(a, Side.Left);
        Assert.Equal(Side.Right, r.PlacementOf(b));
        Assert.Equal(Side.Left, r.PlacementOf(a));
        r.Place(c, Side.Right);
        Assert.Null(r.PlacementOf(b));
    }

    [Fact]
    public void FreeSidePrefersRightThenLeftTopBottom()
    {
        var r = new Router(Local);
        var order = new List<Side?>();
        for (var i = 0; i < 5; i++)
        {
            var s = r.FreeSide();
            order.Add(s);
            if (s is { } side) r.Place(Guid.NewGuid(), side);
        }
        Assert.Equal(new Side?[] { Side.Right, Side.Left, Side.Top, Side.Bottom, null }, order);
    }

    [Fact]
    public void ASlowSpeedCarriesFractionsIntoWholePixels()
    {
        var r = Placed(Side.Right);
        r.SetSpeed(Peer, 0.1);
        // A speed below MinSpeed is raised to it. The fraction of each step carries over, so three
        // unit deltas give 1 pixel each and the fourth gives 2.
        Assert.Equal(Router.MinSpeed, r.SpeedOf(Peer));
        r.LocalMove(1000, 100, false);
        for (var i = 0; i < 3; i++) Assert.Equal(1, r.RemoteDelta(1, 0, false)!.Value.X);
        Assert.Equal(2, r.RemoteDelta(1, 0, false)!.Value.X);
    }

    [Fact]
    public void APeerGoneOfflineWhileTheCursorIsThereSendsItHome()
    {
        var r = Placed(Side.Right);
        r.LocalMove(1000, 100, false);
        r.SetOffline(Peer);
        // Once the peer is offline, the next delta leaves to 500, 250, and a later move to the
        // edge no longer enters.
        Assert.Equal(new Route(RouteKind.Leave, Peer, 500, 250), r.RemoteDelta(1, 0, false));
        Assert.Null(r.LocalMove(1000, 100, false));
    }

    [Fact]
    public void BoundsSpanEveryScreen()
    {
        // The two screens span x from -1920 to 2560, giving a width of 4480, and an empty list
        // falls back to 1920 by 1080 at the origin.
        Assert.Equal(new ScreenRect(-1920, 0, 4480, 1440),
            Router.Bounds(new[] { new ScreenRect(-1920, 0, 1920, 1080), new ScreenRect(0, 0, 2560, 1440) }));
        Assert.Equal(new ScreenRect(0, 0, 1920, 1080), Router.Bounds(Array.Empty<ScreenRect>()));
    }
}
