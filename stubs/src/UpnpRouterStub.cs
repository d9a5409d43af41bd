// Stand-in for a UPnP internet gateway (the router Upnp asks to forward a port), which this machine
// hasn't got: its device description and the three SOAP actions Upnp sends, on 127.0.0.1.
using System.Net;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Settlings.Stubs;

/// <summary>Keeps the mappings asked for, answers the external address it was given, and answers
/// faults the way routers do: 725 when it only takes permanent mappings and a lease was asked for,
/// 718 when the port is mapped to another machine, 714 when a mapping to delete isn't there.</summary>
public sealed class UpnpRouterStub : IDisposable
{
    private const string Service = "urn:schemas-upnp-org:service:WANIPConnection:1";
    private readonly WebApplication _app;
    private readonly IPAddress _external;

    public UpnpRouterStub(int port = 0, IPAddress? external = null, bool permanentOnly = false)
    {
        _external = external ?? IPAddress.Parse("203.0.113.5");
        PermanentOnly = permanentOnly;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        _app = builder.Build();
        _app.MapGet("/rootDesc.xml", () => Results.Content(
            "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>"
            + "<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><serviceList><service>"
            + $"<serviceType>{Service}</serviceType><controlURL>/ctl/IPConn</controlURL>"
            + "</service></serviceList></device></root>", "text/xml"));
        _app.MapPost("/ctl/IPConn", (Func<HttpContext, Task<IResult>>)Control);
        _app.StartAsync().GetAwaiter().GetResult();
        Description = new Uri(_app.Urls.First() + "/rootDesc.xml");
    }

    /// <summary>Fires on Ctrl+C or SIGTERM, which the host catches.</summary>
    public CancellationToken Stopping => _app.Lifetime.ApplicationStopping;

    /// <summary>Where the device description is, for Upnp.FromDescription.</summary>
    public Uri Description { get; }

    public bool PermanentOnly { get; set; }

    /// <summary>The UDP forwards now held: external port to internal client and lease seconds.</summary>
    public Dictionary<int, (string Client, int Lease)> Mappings { get; } = [];

    private async Task<IResult> Control(HttpContext context)
    {
        var action = context.Request.Headers["SOAPAction"].ToString().Trim('"').Split('#').Last();
        var body = await XDocument.LoadAsync(context.Request.Body, LoadOptions.None, context.RequestAborted);
        string Argument(string name) => body.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value ?? "";
        lock (Mappings)
        {
            switch (action)
            {
                case "AddPortMapping":
                    int port = int.Parse(Argument("NewExternalPort")), lease = int.Parse(Argument("NewLeaseDuration"));
                    var client = Argument("NewInternalClient");
                    if (PermanentOnly && lease != 0) return Fault(725, "OnlyPermanentLeasesSupported");
                    if (Mappings.TryGetValue(port, out var held) && held.Client != client) return Fault(718, "ConflictInMappingEntry");
                    Mappings[port] = (client, lease);
                    return Answer(action, "");
                case "GetExternalIPAddress":
                    return Answer(action, $"<NewExternalIPAddress>{_external}</NewExternalIPAddress>");
                case "DeletePortMapping":
                    return Mappings.Remove(int.Parse(Argument("NewExternalPort")))
                        ? Answer(action, "")
                        : Fault(714, "NoSuchEntryInArray");
                default:
                    return Fault(401, "Invalid Action");
            }
        }
    }

    private static IResult Answer(string action, string content) => Results.Content(Envelope(
        $"<u:{action}Response xmlns:u=\"{Service}\">{content}</u:{action}Response>"), "text/xml");

    private static IResult Fault(int code, string description) => Results.Content(Envelope(
        "<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>"
        + $"<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>{code}</errorCode>"
        + $"<errorDescription>{description}</errorDescription></UPnPError></detail></s:Fault>"), "text/xml", statusCode: 500);

    private static string Envelope(string body) =>
        "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" "
        + $"s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\"><s:Body>{body}</s:Body></s:Envelope>";

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }
}
