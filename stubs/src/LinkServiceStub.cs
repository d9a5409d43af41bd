// Stand-in for the link service (the hosted join-code service LinkService talks to), which can't
// be reached from here: the same HTTP calls on 127.0.0.1, listings kept in memory.
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Settlings.Transport.Linking;

namespace Settlings.Stubs;

/// <summary>POST v1/games lists a game under a new code; PUT and DELETE v1/games/{code} renew and
/// remove it with the secret as bearer token; GET v1/games/{code} reads it back. A listing not
/// renewed within its ttl is gone.</summary>
public sealed class LinkServiceStub : IDisposable
{
    private readonly WebApplication _app;
    private readonly Dictionary<string, Listing> _games = [];
    private readonly TimeSpan _ttl;

    public LinkServiceStub(int port = 0, TimeSpan? ttl = null)
    {
        _ttl = ttl ?? TimeSpan.FromSeconds(180);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
        _app = builder.Build();
        _app.MapPost("/v1/games", (Func<HttpContext, Task<IResult>>)Announce);
        _app.MapPut("/v1/games/{code}", (string code, HttpContext context) => Owned(code, context, game =>
        {
            game.Expires = DateTime.UtcNow + _ttl;
            return Results.Json(new { ttl = (int)_ttl.TotalSeconds });
        }));
        _app.MapDelete("/v1/games/{code}", (string code, HttpContext context) => Owned(code, context, game =>
        {
            _games.Remove(code);
            return Results.Json(new { });
        }));
        _app.MapGet("/v1/games/{code}", (string code) =>
        {
            lock (_games)
                return Find(code) is { } game
                    ? Results.Json(new { address = game.Address, port = game.Port, transport = game.Transport,
                                         version = game.Version, pin = game.Pin, name = game.Name })
                    : Results.Json(new { error = "no such game" }, statusCode: 404);
        });
        _app.StartAsync().GetAwaiter().GetResult();
        Address = new Uri(_app.Urls.First() + "/");
    }

    /// <summary>Fires on Ctrl+C or SIGTERM, which the host catches.</summary>
    public CancellationToken Stopping => _app.Lifetime.ApplicationStopping;

    /// <summary>The root to hand to LinkService, e.g. http://127.0.0.1:5223/.</summary>
    public Uri Address { get; }

    private async Task<IResult> Announce(HttpContext context)
    {
        var body = await JsonNode.ParseAsync(context.Request.Body) as JsonObject;
        if (body?["port"] is not JsonValue portValue || !portValue.TryGetValue(out int port))
            return Results.Json(new { error = "port missing" }, statusCode: 400);
        string Text(string name) => body[name] is JsonValue value && value.TryGetValue(out string? text) ? text : "";
        // The address is the host the game named, else the one the request came from.
        var host = Text("host");
        var game = new Listing
        {
            Secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
            Address = host.Length > 0 ? host : context.Connection.RemoteIpAddress!.MapToIPv4().ToString(),
            Port = port, Transport = Text("transport"), Version = Text("version"), Pin = Text("pin"), Name = Text("name"),
            Expires = DateTime.UtcNow + _ttl,
        };
        string code;
        lock (_games)
        {
            do code = RandomNumberGenerator.GetString(JoinCode.Alphabet, JoinCode.Length);
            while (Find(code) is not null);
            _games[code] = game;
        }
        return Results.Json(new { code, secret = game.Secret, address = game.Address, ttl = (int)_ttl.TotalSeconds });
    }

    private IResult Owned(string code, HttpContext context, Func<Listing, IResult> then)
    {
        lock (_games)
        {
            if (Find(code) is not { } game)
                return Results.Json(new { error = "no such game" }, statusCode: 404);
            if (context.Request.Headers.Authorization.ToString() != "Bearer " + game.Secret)
                return Results.Json(new { error = "wrong secret" }, statusCode: 403);
            return then(game);
        }
    }

    /// <summary>Under the lock: the listing, unless its time ran out.</summary>
    private Listing? Find(string code)
    {
        if (!_games.TryGetValue(code, out var game)) return null;
        if (game.Expires > DateTime.UtcNow) return game;
        _games.Remove(code);
        return null;
    }

    public void Dispose()
    {
        _app.StopAsync().GetAwaiter().GetResult();
        _app.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    private sealed class Listing
    {
        public required string Secret, Address, Transport, Version, Pin, Name;
        public required int Port;
        public DateTime Expires;
    }
}
