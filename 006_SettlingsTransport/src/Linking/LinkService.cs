using System.IO;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Settlings.Transport.Linking;

/// <summary>
/// The public talk between a game and the Sollarix link service: lists a game under its
/// code, refreshes that listing, takes it down, and reads one back. Purely who-talks-to-whom,
/// so it has no idea what a game is and reports every miss as a reason a person can act on.
/// </summary>
public sealed class LinkService : IDisposable
{
    /// <summary>Where the service lives when nothing says otherwise: the hosted one.</summary>
    public const string DefaultAddress = "https://link.sollarix.example";

    private readonly HttpClient _http;

    /// <summary>The configured address: $SOLLARIX_LINK when set, else <see cref="DefaultAddress"/>.</summary>
    public static Uri Address =>
        new(Environment.GetEnvironmentVariable("SOLLARIX_LINK") is { Length: > 0 } value ? value : DefaultAddress);

    /// <param name="address">The service root, e.g. "http://127.0.0.1:5223/".</param>
    /// <param name="handler">Tests' transport. Real callers leave it null: IPv4 only, so
    /// no time is lost racing a dead IPv6 route.</param>
    public LinkService(Uri? address = null, HttpMessageHandler? handler = null, TimeSpan? timeout = null)
    {
        // HttpClient disposes the handler along with itself, including one passed in by tests. The
        // timeout covers sending and reading the reply body.
        _http = new HttpClient(handler ?? Ipv4Only())
        {
            BaseAddress = address ?? Address,
            Timeout = timeout ?? TimeSpan.FromSeconds(6),
        };
    }

    /// <summary>
    /// Connects over IPv4 sockets only. A socket made for InterNetwork can only reach IPv4
    /// addresses, so the host name resolves to those alone.
    /// </summary>
    static SocketsHttpHandler Ipv4Only() => new()
    {
        ConnectCallback = static async (context, cancel) =>
        {
            // NoDelay sends each small request at once instead of holding it back to batch with
            // later writes.
            Socket socket = new(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
            {
                NoDelay = true,
            };

            try
            {
                await socket
                    .ConnectAsync(context.DnsEndPoint.Host, context.DnsEndPoint.Port, cancel)
                    .ConfigureAwait(false);

                // ownsSocket lets HttpClient close the socket by disposing the stream.
                return new NetworkStream(socket, ownsSocket: true);
            }
            catch
            {
                // On a failed or cancelled connect nothing else holds the socket, so it is closed
                // here before the error goes on.
                socket.Dispose();
                throw;
            }
        },
    };

    /// <summary>
    /// Lists this game under a code. The reply also carries the key that later renews
    /// and removes the listing, so keep that half to yourself: it's the only thing
    /// that lets someone take the game list entry down.
    /// </summary>
    public async Task<Listed> Announce(
        int port,
        string transport = "udp",
        string version = "",
        string? pin = null,
        string? host = null,
        string? name = null,
        CancellationToken cancel = default)
    {
        using MemoryStream body = new();

        using (Utf8JsonWriter w = new(body))
        {
            w.WriteStartObject();
            w.WriteNumber("port", port);
            w.WriteString("transport", transport);
            // Keeps only the part before the first '+' and cuts it to 32 characters, e.g.
            // "1.4.2+a1b2c3" becomes "1.4.2".
            w.WriteString("version", version.Split('+')[0].Length > 32 ? version.Split('+')[0][..32] : version.Split('+')[0]);
            // Blank pin, host and name are left out entirely. Pin and host are trimmed; name is
            // only cut to 32 characters.
            if (!string.IsNullOrWhiteSpace(pin)) w.WriteString("pin", pin.Trim());
            if (!string.IsNullOrWhiteSpace(host)) w.WriteString("host", host.Trim());
            if (!string.IsNullOrWhiteSpace(name)) w.WriteString("name", name.Length > 32 ? name[..32] : name);
            w.WriteEndObject();
        }

        using HttpRequestMessage request = new(HttpMethod.Post, "v1/games")
        {
            Content = new ByteArrayContent(body.ToArray())
            {
                Headers = { ContentType = new MediaTypeHeaderValue("application/json") },
            },
        };

        using JsonDocument json = await Send(request, cancel).ConfigureAwait(false);
        JsonElement root = json.RootElement;

        // Fields missing from the reply become "", and a missing or bad ttl becomes 180 seconds.
        return new Listed(
            Code: Text(root, "code"),
            Secret: Text(root, "secret"),
            Address: Text(root, "address"),
            Lifetime: Lifetime(root));
    }

    /// <summary>Refreshes the listing. False when the service no longer has it (it ran out of
    /// time and expired), which the holder treats as "list again".</summary>
    public async Task<bool> Renew(Listed game, CancellationToken cancel = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Put, "v1/games/" + game.Code);
        // Only the secret from Announce authorizes a renewal.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", game.Secret);

        try
        {
            (await Send(request, cancel).ConfigureAwait(false)).Dispose();
            return true;
        }
        catch (LinkException ex) when (ex.Data["status"] is HttpStatusCode status && status == HttpStatusCode.NotFound)
        {
            // Only a 404 means expired. Any other refusal, and an unreachable service, still
            // throws.
            return false;
        }
    }

    /// <summary>Takes the listing down: the code stops working.</summary>
    public async Task End(Listed game, CancellationToken cancel = default)
    {
        using HttpRequestMessage request = new(HttpMethod.Delete, "v1/games/" + game.Code);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", game.Secret);

        try
        {
            (await Send(request, cancel).ConfigureAwait(false)).Dispose();
        }
        catch (LinkException ex) when (ex.Data["status"] is HttpStatusCode status && status == HttpStatusCode.NotFound)
        {
            // Already gone: nothing to take down.
        }
    }

    /// <summary>The game behind a code. Anyone may look: a code is meant to be spoken aloud.
    /// Throws <see cref="LinkException"/> with a sentence saying what's wrong.</summary>
    public async Task<LinkedGame> Lookup(string code, CancellationToken cancel = default)
    {
        // Only a code JoinCode.TryParse accepts goes out, in its cleaned form.
        if (!JoinCode.TryParse(code, out string? clean))
            throw new LinkException(
                $"\"{code}\" isn't a join code: codes are {JoinCode.Length} letters and digits.");

        using HttpRequestMessage request = new(HttpMethod.Get, "v1/games/" + clean);

        JsonDocument json;
        try
        {
            json = await Send(request, cancel).ConfigureAwait(false);
        }
        catch (LinkException ex) when (ex.Data["status"] is HttpStatusCode status && status == HttpStatusCode.NotFound)
        {
            // The 404 is reworded to name the code. The original stays as the inner exception.
            throw new LinkException(
                $"No open game has the code {clean}. Codes stop working when their game closes.", ex);
        }

        using (json)
        {
            JsonElement root = json.RootElement;

            // A missing or non-integer port becomes 0, which the range check below rejects.
            int port = root.TryGetProperty("port", out JsonElement value)
                && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int number)
                ? number
                : 0;
            string transport = Text(root, "transport");
            string address = Text(root, "address");

            // Version, pin and name may be empty; port, transport and address must not be.
            if (port is < 1 or > 65535 || transport is not ("udp" or "ws" or "wss") || address.Length == 0)
                throw new LinkException("The join-code service gave an answer this game doesn't understand.");

            return new LinkedGame(address, port, transport, Text(root, "version"), Text(root, "pin"), Text(root, "name"));
        }
    }

    async Task<JsonDocument> Send(HttpRequestMessage request, CancellationToken cancel)
    {
        HttpResponseMessage response;
        string body;

        try
        {
            response = await _http
                .SendAsync(request, cancel)
                .ConfigureAwait(false);

            // The body is read inside the try, so a connection that drops mid-reply is reported as
            // unreachable too.
            body = await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or SocketException)
        {
            // Only the caller's own cancellation passes through as is. An HttpClient timeout also
            // arrives as TaskCanceledException, but with cancel unset, so it becomes "can't be
            // reached".
            if (cancel.IsCancellationRequested) throw;

            throw new LinkException(
                $"The join-code service ({_http.BaseAddress!.Host}) can't be reached. Joining by address still works.", ex);
        }

        using (response)
        {
            JsonDocument? json = null;
            try
            {
                json = JsonDocument.Parse(body);
            }
            catch (JsonException)
            {
                // Handled below, with the status code still in hand.
            }

            // A 2xx reply still counts as a refusal unless its body is a JSON object. The caller
            // owns and disposes the returned document.
            if (response.IsSuccessStatusCode && json != null && json.RootElement.ValueKind == JsonValueKind.Object)
                return json;

            // Anything else is a refusal: surface the service's own sentence rather than
            // inventing one.
            string reason = json != null && json.RootElement.ValueKind == JsonValueKind.Object
                ? Text(json.RootElement, "error")
                : "";
            // The document is not returned on this path, so it is released here.
            json?.Dispose();

            // The status goes into Data["status"] so callers can catch a 404 with an exception
            // filter. A 429 gets its own sentence instead of the service's reason.
            throw new LinkException(
                response.StatusCode == HttpStatusCode.TooManyRequests
                    ? "The join-code service is being asked too often from here; wait a minute."
                    : $"The join-code service refused ({(int)response.StatusCode}" +
                      $"{(reason.Length > 0 ? ": " + reason : "")}).")
            {
                Data = { ["status"] = response.StatusCode },
            };
        }
    }

    /// <summary>
    /// Never returns null: a missing or non-string field reads as "".
    /// </summary>
    static string Text(JsonElement root, string name) =>
        root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString()!
            : "";

    /// <summary>
    /// ttl must be a positive integer. Otherwise 180 seconds, so "ttl": 0 or "ttl": "60" both give
    /// three minutes.
    /// </summary>
    static TimeSpan Lifetime(JsonElement root) =>
        TimeSpan.FromSeconds(root.TryGetProperty("ttl", out JsonElement value) &&
            value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out int seconds) && seconds > 0
                ? seconds
                : 180);

    public void Dispose() => _http.Dispose();

    /// <summary>What a successful announce hands back: the code to share, the secret for
    /// keeping it alive, where the service thinks to reach the game, and how long it lasts
    /// without a renewal.</summary>
    public sealed record Listed(string Code, string Secret, string Address, TimeSpan Lifetime);
}
