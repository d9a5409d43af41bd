/*
 * Tests the link service client and UPnP port forwarding against in-process stubs. The cases are
 * announcing a game and finding it by join code, renewing an expired code, and mapping a port
 * through a router or settling on the local port when that fails. Waits poll with Until from
 * TransportTests, and forward results are awaited with a five-second bound.
 */
using System.Net;
using Settlings.Stubs;
using Settlings.Transport.Linking;
using Settlings.Transport.Nat;
using static Settlings.Tests.Transport.TransportTests;

namespace Settlings.Tests.Transport;

public class LinkTests
{
    [Fact]
    public async Task AnnouncementIsFoundAndEndingRemovesIt()
    {
        using var stub = new LinkServiceStub();
        using var service = new LinkService(stub.Address);
        // The mapped port, 7788, is already known, so the lookup resolves to it rather than to the
        // local 7777.
        var announcement = new LinkAnnouncement(7777, "udp", "1.0", service: service, mapped: Task.FromResult(7788));
        Until(() => announcement.Code is not null, () => { });
        var code = announcement.Code!;

        var game = await service.Lookup(code);
        Assert.Equal("127.0.0.1:7788", game.ConnectString);

        // Disposing the announcement withdraws it, so the same code then fails to look up, with
        // LinkException.
        announcement.Dispose();
        await Assert.ThrowsAsync<LinkException>(() => service.Lookup(code));
    }

    [Fact]
    public void ExpiredCodeIsAnnouncedAgain()
    {
        // Codes expire after 100 ms but are renewed only every 200 ms, so the first code lapses
        // and a different one must be announced, with no Problem recorded.
        using var stub = new LinkServiceStub(ttl: TimeSpan.FromMilliseconds(100));
        using var service = new LinkService(stub.Address);
        using var announcement = new LinkAnnouncement(7777, service: service, every: TimeSpan.FromMilliseconds(200));
        Until(() => announcement.Code is not null, () => { });
        var first = announcement.Code;
        Until(() => announcement.Code is { } code && code != first, () => { });
        Assert.Null(announcement.Problem);
    }

    [Theory]
    [InlineData(false, 3600)]
    // A router that only takes permanent mappings refuses the lease and is asked again for good.
    [InlineData(true, 0)]
    public async Task PortForwardMapsThroughTheRouter(bool permanentOnly, int lease)
    {
        using var router = new UpnpRouterStub(permanentOnly: permanentOnly);
        var forward = new PortForward(40123, "test", null, await Upnp.FromDescription(router.Description, default));
        Assert.Equal(40123, await forward.Settled.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal((PortState.Open, "UPnP"), (forward.State, forward.Method));
        Assert.Equal(IPAddress.Parse("203.0.113.5"), forward.PublicAddress);
        // The stub stores each mapping as host and lease. A router that takes only permanent
        // mappings ends with a lease of 0.
        Assert.Equal(("127.0.0.1", lease), router.Mappings[40123]);

        forward.Dispose();
        Assert.Empty(router.Mappings);
    }

    [Theory]
    [InlineData(false, "stopped answering")]
    [InlineData(true, "another machine")]
    public async Task PortForwardWithoutRouterSettlesOnLocalPort(bool taken, string problem)
    {
        // Another machine holds the port on the router; or no router: a control address on loopback where nothing listens.
        using var router = taken ? new UpnpRouterStub() : null;
        // A mapping held by another host makes the port taken. In either case Settled still yields
        // the local port, with Failed state and the cause in Problem.
        if (router is not null) router.Mappings[40124] = ("10.0.0.9", 0);
        var mapper = router is not null
            ? await Upnp.FromDescription(router.Description, default)
            : new Upnp(new Uri("http://127.0.0.1:1/ctl"), "urn:schemas-upnp-org:service:WANIPConnection:1");
        using var forward = new PortForward(40124, "test", null, mapper);
        Assert.Equal(40124, await forward.Settled.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal(PortState.Failed, forward.State);
        Assert.Contains(problem, forward.Problem);
    }
}
