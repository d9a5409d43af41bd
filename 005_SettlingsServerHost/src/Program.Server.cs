/*
 * Runs a game server from parsed command-line options, either as a lobby that waits for players or
 * as a match that starts at once from the options or from a recorded replay. HostContext carries
 * the options, port, version text and a cancellation source that Main fills in before calling
 * RunLobby or RunGame. Both runs read the match through ReadSettings, open UDP plus optional
 * secure and plain WebSocket listeners through OpenTransports, and optionally forward the port and
 * announce the server. They then wait or loop until Ctrl+C or SIGTERM cancels. RunGame reports
 * each tick through ReportTick, which needs server to be assigned first.
 */
namespace Settlings.Server.Host;

using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Settlings.Client.Core;
using Settlings.Client.Core.Bots;
using Settlings.Server;
using Settlings.Shared.Game;
using Settlings.Sim;
using Settlings.Sim.Replays;
using Settlings.Hosting;
using Settlings.Transport;
using Settlings.Transport.Linking;
using Settlings.Transport.Nat;
using Settlings.Transport.WebSockets;

public partial class Program
{
    /// <summary>
    /// Only RunGame and its signal handlers use stop; RunLobby makes its own local source.
    /// </summary>
    private sealed class HostContext
    {
        public Dictionary<string, string> options;
        public int port;
        public string version;
        public CancellationTokenSource stop;
        /// <summary>
        /// BytesSent as of the previous report, so each report's rate covers only its own interval.
        /// </summary>
        public long lastBytes;
        public GameServer? server;
        /// <summary>
        /// Keeps the replay-finished message to a single log line.
        /// </summary>
        public bool announcedEnd;
        /// <summary>
        /// A missing option gives the fallback, so no --width gives 512; a value that is not an
        /// integer makes int.Parse throw a FormatException, which nothing here catches.
        /// </summary>
        public int IntOption(string name, int fallback) => options.TryGetValue(name, out var v) ? int.Parse(v) : fallback;
        public LinkAnnouncement? Announce(PortForward? router)
        {
            // Either --announce or --announce-as turns announcing on; the null result is accepted
            // by the using statements in both runs.
            if (!options.ContainsKey("announce") && !options.ContainsKey("announce-as")) {
                return null;
            }

            var port = this.port;
            var protocol = "udp";
            var version = this.version;
            var announceAs = options.GetValueOrDefault("announce-as");
            // The link service is optional, and a malformed URL makes the Uri constructor throw.
            var linkService = options.TryGetValue("link-service", out var url) ? new LinkService(new Uri(url), null, null) : null;
            Action<string> log = Program.Log;
            // Settled is only available when UPnP forwarding was requested; otherwise the
            // announcement gets null.
            var settled = router?.Settled;
            return new LinkAnnouncement(port, protocol, version, null, announceAs, null, linkService, log, null, settled);
        }
        public PortForward? ForwardPort()
        {
            // Forwarding happens only with the --upnp flag, and the null result passes through
            // using unchanged.
            if (!this.options.ContainsKey("upnp")) {
                return null;
            }

            return new PortForward(this.port, "Waywrights server", Program.Log, null);
        }
        public void OnCancelKeyPress(object c, ConsoleCancelEventArgs e)
        {
            // Cancelling the default action keeps the process alive, so the server loop can end
            // and the cleanup after it can run.
            e.Cancel = true;
            this.stop.Cancel();
        }
        public void OnTerminate(PosixSignalContext context)
        {
            // SIGTERM is handled like Ctrl+C, so the default termination is cancelled and shutdown
            // goes through the token.
            context.Cancel = true;
            this.stop.Cancel();
        }
        public void ReportTick(TickStats stats)
        {
            // The interval length comes from the tick count, not from a clock. If those ticks
            // covered 2 seconds and 500,000 bytes went out since the last report, kbps is
            // 500000*8/1000/2 = 2000. Math.Max stops a report with zero ticks from dividing by
            // zero.
            var seconds = stats.Ticks / (double)Rules.TicksPerSecond;
            var kbps = ((stats.BytesSent - this.lastBytes) * 8) / 1000.0 / Math.Max(seconds, 0.001);
            this.lastBytes = stats.BytesSent;
            // The server! dereferences rely on RunGame assigning server before ServerLoop.Run
            // calls this method.
            Program.Log(
                $"tick {stats.Tick}, {stats.Sessions} connections, {this.server!.World.SettlerCount} settlers, " +
                $"tick avg {stats.Average.TotalMilliseconds:F2} ms max {stats.Max.TotalMilliseconds:F2} ms, " +
                $"dropped {stats.DroppedTicks}, sending {kbps:F0} kbps"
            );
            if (this.server!.ReplayFinished && !this.announcedEnd) {
                this.announcedEnd = true;
                Program.Log("Replay finished; holding the last tick.");
            }
        }
        /// <summary>The match the options describe, or null after saying what is wrong with them.</summary>
        public GameSettings? ReadSettings()
        {
            // With no --mode, the match is conquest.
            if (!MatchRules.TryParse(this.options.GetValueOrDefault("mode", "conquest"), out var rules)) {
                Console.Error.WriteLine("--mode must be free, conquest or economy[:GOOD[:COUNT]].");
                return null;
            }

            var aiLevels = new List<AiLevel>();
            // RemoveEmptyEntries lets a missing --ai give no AI seats and lets "easy,,hard" give
            // two.
            foreach (var value in this.options.GetValueOrDefault("ai", "").Split(',', StringSplitOptions.RemoveEmptyEntries)) {
                // IsDefined rejects numeric strings such as "7", which Enum.TryParse would
                // otherwise accept.
                if (!Enum.TryParse(value, true, out AiLevel level) || !Enum.IsDefined(level)) {
                    Console.Error.WriteLine("--ai takes a comma-separated list of easy, normal and hard.");
                    return null;
                }

                aiLevels.Add(level);
            }

            var width = this.IntOption("width", 512);
            var height = this.IntOption("height", 384);
            var seed = this.IntOption("seed", 1);
            var match = rules;
            var slots = new List<Slot>();
            // Open seats come first and AI seats follow them, so --players 2 with two AIs fills
            // seats 0-1 open and 2-3 AI.
            slots.AddRange(Enumerable.Repeat(Slot.Open, this.IntOption("players", 2)));
            // AI number i takes the faction at (i + 1) modulo the faction count. With four
            // factions, AIs 0 to 3 would get factions 1, 2, 3 and 0.
            slots.AddRange(aiLevels.Select((l, i) => Slot.Ai(l, FactionRules.All[(i + 1) % FactionRules.All.Count])));
            var settings = new GameSettings(width, height, (ulong)seed, match, [.. slots], false, MapKind.Open);
            if (!settings.IsValid) {
                Console.Error.WriteLine("Those settings won't make a match (sides 96-1024, at most 8 seats).");
                return null;
            }

            return settings;
        }
        public int RunLobby()
        {
            // Exit code 2 marks unusable input, as in RunGame and VerifyReplay.
            if (this.ReadSettings() is not { } settings) {
                return 2;
            }

            // Room for twice the seats plus eight, so four slots allow 16 connections.
            var opened = this.OpenTransports(settings.Slots.Length * 2 + 8);
            var transport = opened.Transport;
            var address = opened.Address;
            string? recordTo = this.options.GetValueOrDefault("record");
            // A recorder is made only with --record, and it is built from the scenario the lobby
            // passes in.
            var server = LocalServer.Lobby(settings, null, null, [transport], recordTo is null ? null : scenario => ReplayRecorder.Create(recordTo, scenario), Program.Log, false);
            try {
                Console.WriteLine($"Waywrights server {this.version}: {address}, lobby open: {settings.Players} seats ({settings.Slots.Count(s => s.Kind == SlotKind.Ai)} AI), {settings.Width}x{settings.Height}, {settings.Match}. Ctrl+C to stop.");
                // The lobby uses this local source rather than the context's stop.
                using var stop = new CancellationTokenSource();
                Console.CancelKeyPress += (_, e) => {
                    e.Cancel = true;
                    stop.Cancel();
                };
                var registration = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => {
                    context.Cancel = true;
                    stop.Cancel();
                });
                try {
                    using var router = ForwardPort();
                    using var announcement = Announce(router);
                    server.Start();
                    var inGame = false;
                    // Wakes every 10 seconds to check on the server; WaitOne returns true once
                    // stop is cancelled, which ends the loop.
                    while (!stop.Token.WaitHandle.WaitOne(TimeSpan.FromSeconds(10))) {
                        // A server fault ends the run with exit code 1.
                        if (server.Fault is { } fault) {
                            Console.Error.WriteLine($"The server stopped: {fault}");
                            return 1;
                        }
                        else if (!server.InLobby) {
                            // inGame keeps the "match has started" line to a single log.
                            if (!inGame) {
                                Program.Log($"The match has started.");
                            }

                            inGame = true;
                            Program.Log($"tick {server.Tick}, last tick {server.LastTickMs:F2} ms");
                        }
                    }

                    server.Stop();
                    Console.WriteLine("Stopped.");
                    return 0;
                }
                finally {
                    registration.Dispose();
                }
            }
            finally {
                // Runs on every exit path, including the early return on a fault.
                server.Dispose();
            }
        }
        /// <summary>
        /// Serves a recorded match (--replay) or a match generated from the options at once, until
        /// Ctrl+C or SIGTERM.
        /// </summary>
        public int RunGame()
        {
            ReplayPlayer? replay = null;
            Scenario? scenario = null;
            ReplayRecorder? recorder = null;
            GameSettings? settings = null;
            // --replay takes precedence over any match options.
            if (this.options.TryGetValue("replay", out var replayPath)) {
                if (Program.LoadReplay(replayPath) is not { } loaded) {
                    return 2;
                }

                replay = new ReplayPlayer(loaded);
            }
            else if ((settings = this.ReadSettings()) is not null) {
                scenario = Scenarios.Generate(ScenarioSpec.From(settings));
                if (this.options.TryGetValue("record", out var recordTo)) {
                    recorder = ReplayRecorder.Create(recordTo, scenario);
                }
            }
            else {
                return 2;
            }

            // scenario is non-null on this branch because every path that left it null has already
            // returned.
            var spec = replay?.Replay.Spec ?? scenario!.Spec;
            var opened = this.OpenTransports(spec.Players * 2 + 8);
            var loopback = new LoopbackServer();
            // The loopback sits beside the network transports so in-process bots reach the same
            // server without a socket.
            var transport = new MultiServerTransport(loopback, opened.Transport);
            this.server = replay is null ? new GameServer(scenario!, transport, null, recorder) : new GameServer(replay, transport);
            this.server.Log = Program.Log;
            // AI seats keep the names the lobby gives them, and their bots play on the loopback,
            // polled before each tick as the lobby's are.
            var bots = new List<(GameClient Client, IBot Bot)>();
            for (var slot = 0; slot < (settings?.Slots.Length ?? 0); slot++) {
                if (settings!.Slots[slot] is { Kind: SlotKind.Ai, Level: var level }) {
                    var name = LobbyServer.AiName(slot, level);
                    // The seat is reserved under the bot's name before its client connects over
                    // the loopback.
                    this.server.Reserve(settings.PlayerOf(slot), name);
                    var client = new GameClient(loopback.Connect(), name);
                    bots.Add((client, Bots.Create(client, level)));
                }
            }

            Console.WriteLine($"Settlings server {this.version}: {opened.Address}, {(replay is null ? "" : "replay of ")}{Describe(spec)}. Ctrl+C to stop.");
            Console.CancelKeyPress += this.OnCancelKeyPress;
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, this.OnTerminate))
            using (var router = this.ForwardPort())
            using (this.Announce(router)) {
                // The loop runs until stop is cancelled by Ctrl+C or SIGTERM, after which the
                // using blocks release the signal handler, forwarding and announcement.
                ServerLoop.Run(this.server, this.stop.Token, this.ReportTick, null, () => bots.ForEach(b => {
                    b.Client.Poll();
                    b.Bot.Update();
                }));
            }

            // The recorder gets the final world before it is disposed.
            recorder?.Finish(this.server.World);
            recorder?.Dispose();
            bots.ForEach(b => b.Client.Dispose());
            // Disposing the combined transport covers the loopback and the network listeners
            // together.
            transport.Dispose();
            Console.WriteLine("Stopped.");
            return 0;
        }
        public (IServerTransport Transport, string Address) OpenTransports(int maxConnections)
        {
            // UDP is always opened; the WebSocket listeners are added only when their port options
            // are present.
            var udp = new LiteNetServer(this.port, new LiteNetOptions() {
                MaxConnections = maxConnections
            });
            var transports = new List<IServerTransport>
            {
                udp
            };
            var addresses = new List<string>
            {
                $"UDP port {udp.LocalPort}"
            };
            X509Certificate2? identity;
            string? certPath;
            WebSocketServer secure;
            if (this.options.ContainsKey("wss-port")) {
                // A PKCS#12 file from --cert, with an optional --cert-password, or else a
                // self-signed certificate for this host name.
                identity = this.options.TryGetValue("cert", out certPath) ? X509CertificateLoader.LoadPkcs12FromFile(certPath, this.options.GetValueOrDefault("cert-password")) : SelfSignedCertificate.Create([Dns.GetHostName()]);
                secure = new WebSocketServer(new WebSocketServerOptions() {
                    Port = this.IntOption("wss-port", 7443),
                    Certificate = identity,
                    MaxConnections = maxConnections
                });
                transports.Add(secure);
                addresses.Add($"wss://<host>:{secure.Port}/play");
                if (!this.options.ContainsKey("cert")) {
                    // The fingerprint is printed only for the self-signed case, because clients
                    // need it to pin that certificate.
                    Console.WriteLine("Self-signed certificate; clients pin this fingerprint: " + SelfSignedCertificate.Fingerprint(identity));
                }
            }

            WebSocketServer plain;
            if (this.options.ContainsKey("ws-port")) {
                plain = new WebSocketServer(new WebSocketServerOptions() {
                    Port = this.IntOption("ws-port", 8080),
                    MaxConnections = maxConnections
                });
                transports.Add(plain);
                addresses.Add($"ws://<host>:{plain.Port}/play");
            }

            IServerTransport combined;
            // Wraps only when a WebSocket listener was added; UDP alone is returned directly.
            if (transports.Count != 1) {
                combined = new MultiServerTransport([.. transports]);
            }
            else {
                combined = udp;
            }

            return (combined, string.Join(", ", addresses));
        }
    }
}
