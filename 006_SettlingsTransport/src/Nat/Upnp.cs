using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Settlings.Transport.Nat;

/// <summary>The UPnP way in: one router on the network with a program in it. It isn't safe — any
/// program on the network can ask for a port — but it is automatic and needs no code of our own
/// running all the time.</summary>
public sealed class Upnp : IPortMapper
{
    public string Name => "UPnP";

    private readonly Uri _control;
    private readonly string _service;
    // The address the router sees the asking from. On a machine with more than one network card the
    // router may refuse, or forward to a different machine, for any other. Null means worked out
    // from the route towards the router.
    private readonly IPAddress? _client;
    /// <summary>
    /// One client per mapper, so its timeout covers every SOAP call; a request that takes longer
    /// than four seconds ends as a router that stopped answering.
    /// </summary>
    private readonly HttpClient _http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };

    public Upnp(Uri control, string service, IPAddress? client = null)
    {
        _control = control;
        _service = service;
        _client = client;
    }

    /// <summary>Look for a router that will be asked to forward the game. Every reason there isn't
    /// one — off the network, nothing answering, an answer that isn't a gateway — gives back
    /// nothing.</summary>
    public static async Task<Upnp?> Find(CancellationToken cancel)
    {
        // Gateways come first in this list, so the router on the default route is tried before any
        // other device that answered.
        foreach (var location in await Search(TimeSpan.FromSeconds(2.5), cancel).ConfigureAwait(false))
        {
            try
            {
                var found = await FromDescription(location, cancel).ConfigureAwait(false);
                if (found is not null) return found;
            }
            catch (Exception e) when (e is HttpRequestException or XmlException or IOException
                                        or OperationCanceledException && !cancel.IsCancellationRequested)
            {
                // A device didn't answer, or didn't say what it was; the next one may have.
            }
        }
        return null;
    }

    /// <summary>From the place a device told us to find its service list at: fetches the
    /// description and builds a mapper from its connection service, if it has one.</summary>
    public static async Task<Upnp?> FromDescription(Uri location, CancellationToken cancel)
    {
        // The description is capped at one megabyte, so a device can't make this read an endless
        // answer.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(4), MaxResponseContentBufferSize = 1024 * 1024 };
        var xml = await http.GetStringAsync(location, cancel).ConfigureAwait(false);
        return ParseDescription(xml, location) is (var control, var service)
            ? new Upnp(control, service)
            : null;
    }

    // ── Talking to it ──────────────────────────────────────────────────────────────────────────

    /// <summary>An M-SEARCH that asks every device matching the search target to say where its
    /// description is.</summary>
    public static string SearchRequest(string target) =>
        "M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: "
        + target + "\r\n\r\n";

    /// <summary>Where an answer says the description is — only when it is a successful answer at all,
    /// and only when the location is plain HTTP.</summary>
    public static Uri? ParseSearchAnswer(string answer)
    {
        var lines = answer.Split('\n');
        // Only the status line is checked for success; a 200 anywhere else on it, or a non-200
        // answer, gives nothing.
        if (lines.Length == 0 || !lines[0].StartsWith("HTTP/1.", StringComparison.OrdinalIgnoreCase)
            || !lines[0].Contains(" 200"))
            return null;
        foreach (var line in lines)
        {
            int colon = line.IndexOf(':');
            // The header name is matched without regard to case and its value is trimmed, so
            // "Location :" and "LOCATION:" both count. Only the first usable LOCATION line is
            // taken.
            if (colon > 0 && line[..colon].Trim().Equals("LOCATION", StringComparison.OrdinalIgnoreCase)
                && Uri.TryCreate(line[(colon + 1)..].Trim(), UriKind.Absolute, out var location)
                && location.Scheme == Uri.UriSchemeHttp)
                return location;
        }
        return null;
    }

    /// <summary>The description, and the service on it that will forward a port: the internet
    /// gateway device's connection service.</summary>
    public static (Uri Control, string Service)? ParseDescription(string xml, Uri location)
    {
        var root = XDocument.Parse(xml).Root;
        if (root is null) return null;

        var urlBase = root.Elements().FirstOrDefault(e => e.Name.LocalName == "URLBase")?.Value.Trim();
        // The base from the device is wanted when it points at the device; a base that points
        // somewhere else is not trusted, because the question goes wherever a description points.
        var baseAddress = !string.IsNullOrEmpty(urlBase) && Uri.TryCreate(urlBase, UriKind.Absolute, out var wanted)
                          && wanted.Host == location.Host
            ? wanted
            : location;

        (Uri Control, string Service)? igd = null;
        foreach (var service in root.Descendants().Where(e => e.Name.LocalName == "service"))
        {
            var serviceType = service.Elements().FirstOrDefault(e => e.Name.LocalName == "serviceType")?.Value.Trim() ?? "";
            var controlText = service.Elements().FirstOrDefault(e => e.Name.LocalName == "controlURL")?.Value.Trim() ?? "";
            bool isIgd = serviceType.StartsWith("urn:schemas-upnp-org:service:WANIPConnection:", StringComparison.Ordinal);
            bool isPpp = serviceType.StartsWith("urn:schemas-upnp-org:service:WANPPPConnection:", StringComparison.Ordinal);
            // A control address that resolves to another host is skipped, for the same reason as
            // the base above.
            if (!(isIgd || isPpp) || controlText.Length == 0
                || !Uri.TryCreate(baseAddress, controlText, out var control)
                || control.Host != location.Host)
                continue;
            // An IP connection service is taken at once; the first PPP one only when no IP one
            // turns up.
            if (isIgd) return (control, serviceType);
            igd ??= (control, serviceType);
        }
        return igd;
    }

    /// <summary>One SOAP call, as the envelope every control device will take.</summary>
    public static string Envelope(string service, string action, params (string Name, string Value)[] arguments)
    {
        var body = new StringBuilder();
        body.Append("<?xml version=\"1.0\"?>\r\n"
            + "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" "
            + "s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>");
        // Action and argument names go in unescaped, so they must be plain XML names; only the
        // service and the values are escaped.
        body.Append($"<u:{action} xmlns:u=\"{SecurityElement.Escape(service)}\">");
        foreach (var (name, value) in arguments)
            body.Append($"<{name}>{SecurityElement.Escape(value)}</{name}>");
        body.Append($"</u:{action}></s:Body></s:Envelope>\r\n");
        return body.ToString();
    }

    /// <summary>The error a control device answered with, when the call was an error message rather
    /// than an answer — 725 that the router only takes permanent mappings, 718 that another machine
    /// already has this port. Zero when there was no error.</summary>
    public static int ErrorCode(string xml)
    {
        try
        {
            var text = XDocument.Parse(xml).Descendants()
                .FirstOrDefault(e => e.Name.LocalName == "errorCode")?.Value;
            // An error element with no number, or none at all, reads as zero, the same as no
            // error.
            return int.TryParse(text, out int code) ? code : 0;
        }
        catch (XmlException)
        {
            return 0;
        }
    }

    public async Task<PortMapping> Map(int port, string description, TimeSpan lease, CancellationToken cancel)
    {
        // A host that isn't a literal address falls back to loopback, so the route is worked out
        // towards this machine itself rather than by a name lookup.
        IPAddress client = _client ?? NatAddresses.LocalTowards(Dns(_control.Host), _control.Port)
            ?? throw new PortForwardException("this machine's own address on the network isn't known.");
        // Fractions of a second are dropped; a lease under one second becomes zero, which asks for
        // a mapping for good.
        int seconds = (int)lease.TotalSeconds;

        var (status, answer) = await Add(port, client, description, seconds, cancel).ConfigureAwait(false);
        // A router that will only forward for good refuses the whole request when it is given a
        // lease. Asking again for good is one call.
        if (status != HttpStatusCode.OK && ErrorCode(answer) == 725 && seconds != 0)
        {
            seconds = 0;
            (status, answer) = await Add(port, client, description, 0, cancel).ConfigureAwait(false);
        }
        if (status != HttpStatusCode.OK)
        {
            int code = ErrorCode(answer);
            string why = code switch
            {
                718 => $"another machine on this network already has port {port} open on the router.",
                606 => "the router doesn't allow programs to open ports.",
                _ => "the router refused over UPnP (" + (code != 0 ? $"error {code}" : $"HTTP {(int)status}") + ").",
            };
            throw new PortForwardException(why);
        }

        // The address the router is reached at from outside is asked for separately.
        IPAddress? address = null;
        try
        {
            var (ok, said) = await Call("GetExternalIPAddress", cancel).ConfigureAwait(false);
            if (ok == HttpStatusCode.OK)
            {
                var text = XDocument.Parse(said).Descendants()
                    .FirstOrDefault(e => e.Name.LocalName == "NewExternalIPAddress")?.Value.Trim();
                if (IPAddress.TryParse(text, out var parsed) && !parsed.Equals(IPAddress.Any)) address = parsed;
            }
        }
        catch (Exception e) when (e is PortForwardException or XmlException)
        {
            // The port is open; the address just stays unknown.
        }

        return new PortMapping(address, port, TimeSpan.FromSeconds(seconds));
    }

    private Task<(HttpStatusCode Status, string Answer)> Add(int port, IPAddress client, string description, int seconds, CancellationToken cancel) =>
        Call("AddPortMapping", cancel,
            ("NewRemoteHost", ""),
            ("NewExternalPort", port.ToString()),
            ("NewProtocol", "UDP"),
            ("NewInternalPort", port.ToString()),
            ("NewInternalClient", client.ToString()),
            ("NewEnabled", "1"),
            ("NewPortMappingDescription", description),
            ("NewLeaseDuration", seconds.ToString()));

    public async Task Unmap(int port, CancellationToken cancel)
    {
        await Call("DeletePortMapping", cancel,
            ("NewRemoteHost", ""),
            ("NewExternalPort", port.ToString()),
            ("NewProtocol", "UDP")).ConfigureAwait(false);
    }

    /// <summary>One SOAP request and what came back. Answers are returned rather than thrown on
    /// because the caller reads the error code out of them.</summary>
    private async Task<(HttpStatusCode Status, string Answer)> Call(string action, CancellationToken cancel, params (string Name, string Value)[] arguments)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _control)
        {
            Content = new StringContent(Envelope(_service, action, arguments), Encoding.UTF8, "text/xml"),
        };
        // The header value has to be quoted, as "service#action"; routers match on it.
        request.Headers.TryAddWithoutValidation("SOAPAction", $"\"{_service}#{action}\"");
        try
        {
            using var response = await _http.SendAsync(request, cancel).ConfigureAwait(false);
            var text = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
            return (response.StatusCode, text);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or OperationCanceledException && !cancel.IsCancellationRequested)
        {
            throw new PortForwardException("the router stopped answering over UPnP.", e);
        }
    }

    private static IPAddress Dns(string host) =>
        IPAddress.TryParse(host, out var address) ? address : IPAddress.Loopback;

    // ── Finding it ─────────────────────────────────────────────────────────────────────────────

    /// <summary>Asks from every local address, twice for each search target, both to the multicast
    /// group and straight to each gateway, and collects the description locations that private
    /// addresses gave for themselves. Once a gateway answers the wait is cut short; gateways come
    /// first in what is returned.</summary>
    private static async Task<List<Uri>> Search(TimeSpan wait, CancellationToken cancel)
    {
        var found = new List<Uri>();
        var sockets = new List<UdpClient>();
        try
        {
            // A search pointed at one address ($SETTLINGS_SSDP) asks it alone, from loopback.
            var gateways = Pointed ? [] : NatAddresses.Gateways();
            foreach (var local in Pointed ? [IPAddress.Loopback] : NatAddresses.Local())
            {
                try
                {
                    // Binding to each local address makes the search leave by every network card,
                    // not only the one on the default route.
                    var socket = new UdpClient(new IPEndPoint(local, 0));
                    sockets.Add(socket);
                    // Sent twice because UDP may drop a question; answers from both rounds are
                    // deduplicated below.
                    for (int round = 0; round < 2; round++)
                    {
                        foreach (var target in Targets)
                        {
                            var question = Encoding.ASCII.GetBytes(SearchRequest(target));
                            await socket.SendAsync(question, Multicast, cancel).ConfigureAwait(false);
                            foreach (var gateway in gateways)
                                await socket.SendAsync(question, new IPEndPoint(gateway, 1900), cancel).ConfigureAwait(false);
                        }
                    }
                }
                catch (SocketException)
                {
                    // This address can't send; the others may.
                }
            }

            using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancel);
            limit.CancelAfter(wait);
            var listeners = sockets.Select(async socket =>
            {
                try
                {
                    while (true)
                    {
                        var answer = await socket.ReceiveAsync(limit.Token).ConfigureAwait(false);
                        var location = ParseSearchAnswer(Encoding.ASCII.GetString(answer.Buffer));
                        // An answer counts only when the location names the very address it came
                        // from and that address is private, so no answer can point the later HTTP
                        // requests at another machine.
                        if (location is null || !IPAddress.TryParse(location.Host, out var host)
                            || !host.Equals(answer.RemoteEndPoint.Address) || !NatAddresses.IsPrivate(host))
                            continue;
                        lock (found)
                        {
                            if (!found.Contains(location)) found.Add(location);
                            // Once a gateway has answered, the rest of the wait is cut to 150 ms
                            // for any further answers; each gateway answer starts that 150 ms
                            // again.
                            if (gateways.Contains(host)) limit.CancelAfter(TimeSpan.FromMilliseconds(150));
                        }
                    }
                }
                catch (Exception e) when (e is OperationCanceledException or SocketException or ObjectDisposedException)
                {
                    // The wait is over.
                }
            }).ToArray();
            await Task.WhenAll(listeners).ConfigureAwait(false);
        }
        finally
        {
            foreach (var socket in sockets) socket.Dispose();
        }
        // Caller cancellation ends the listeners the same as the time limit; this is where it is
        // told apart and thrown.
        cancel.ThrowIfCancellationRequested();
        // Gateways are read again in case the routes changed during the wait.
        var routers = NatAddresses.Gateways();
        return found
            .OrderByDescending(location => IPAddress.TryParse(location.Host, out var address) && routers.Contains(address))
            .ToList();
    }

    private static readonly IPEndPoint Group = new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900);

    /// <summary>Where the search goes: the SSDP multicast group, or the address $SETTLINGS_SSDP names
    /// (host:port), which points it at this machine.</summary>
    private static readonly IPEndPoint Multicast = Environment.GetEnvironmentVariable("SETTLINGS_SSDP") is { Length: > 0 } pointed
        ? IPEndPoint.Parse(pointed) : Group;

    private static bool Pointed => Multicast != Group;

    private static readonly string[] Targets =
    {
        "urn:schemas-upnp-org:device:InternetGatewayDevice:1",
        "urn:schemas-upnp-org:device:InternetGatewayDevice:2",
        "urn:schemas-upnp-org:service:WANIPConnection:1",
        "urn:schemas-upnp-org:service:WANIPConnection:2",
        "urn:schemas-upnp-org:service:WANPPPConnection:1",
    };
}
