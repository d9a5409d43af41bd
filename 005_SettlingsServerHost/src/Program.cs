/*
 * Entry point that turns the arguments into an option dictionary, builds the HostContext with the
 * build version and a cancellation source, and then either opens a lobby, verifies a replay or
 * serves a match directly. The exit code is the chosen run's: 0 on success, 1 on a fault or
 * divergence, 2 on unusable input.
 */
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Settlings.Server;
using Settlings.Shared.Game;
using Settlings.Sim;
using Settlings.Sim.Replays;
using Settlings.Hosting;
using Settlings.Transport;
using Settlings.Transport.Linking;
using Settlings.Transport.Nat;

namespace Settlings.Server.Host;

public partial class Program
{
    /// <summary>
    /// Prefixes each line with the local time of day.
    /// </summary>
    private static void Log(string message) => Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {message}");

    private static string Describe(ScenarioSpec spec) =>
        $"{spec.Players} players, {spec.Width}x{spec.Height} map, seed {spec.Seed}, {spec.Match}";

    public static int Main(string[] args)
    {
        // The version is empty when the assembly carries no informational version attribute.
        var context = new HostContext {
            options = ParseOptions(args),
            version = typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "",
            stop = new CancellationTokenSource()
        };
        context.port = context.IntOption("port", 7777);
        // --lobby is checked first, so it wins over --verify-replay and --replay.
        if (context.options.ContainsKey("lobby")) {
            return context.RunLobby();
        }
        if (context.options.TryGetValue("verify-replay", out var path)) {
            return VerifyReplay(path);
        }
        return context.RunGame();
    }

    /// <summary>Re-simulates a recorded match; 0 when every checkpoint held, 1 where it diverged, 2 when it won't load.</summary>
    private static int VerifyReplay(string path)
    {
        if (LoadReplay(path) is not { } loaded) {
            return 2;
        }

        var replay = ReplayPlayer.Verify(loaded);
        if (replay.DivergedAt is { } tick) {
            Console.WriteLine($"Replay diverged at tick {tick} after {replay.CheckpointsPassed} checkpoints passed.");
            return 1;
        }
        Console.WriteLine($"Replay verified: {replay.CheckpointsPassed} checkpoints passed over {replay.World.Tick} ticks.");
        return 0;
    }

    /// <summary>The recorded match at the path, or null after saying why it won't load.</summary>
    private static Replay? LoadReplay(string path)
    {
        try {
            return Replay.Load(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ReplayFormatException) {
            Console.Error.WriteLine($"Can't read the replay: {error.Message}");
            return null;
        }
    }

    private static Dictionary<string, string> ParseOptions(string[] args)
    {
        var known = new[] { "port", "players", "width", "height", "seed", "mode", "lobby", "ai", "record", "replay", "verify-replay", "wss-port", "ws-port", "cert", "cert-password", "announce", "announce-as", "link-service", "upnp" };
        var flags = new[] { "lobby", "announce", "upnp" };
        var options = new Dictionary<string, string>();
        // Each step normally consumes a name and its value.
        for (var i = 0; i < args.Length; i += 2)
        {
            // An argument without "--" becomes "", which matches neither list and falls to the
            // error.
            var name = args[i].StartsWith("--") ? args[i][2..] : "";
            if (flags.Contains(name))
            {
                options[name] = "true";
                // Flags take no value, so i-- offsets the step of two. With "--lobby --port 9000",
                // i goes 0 to -1 to 1, and port takes 9000.
                i--;
            }
            else if (known.Contains(name) && i + 1 < args.Length)
            {
                // A repeated option keeps its last value.
                options[name] = args[i + 1];
            }
            else
            {
                Console.Error.WriteLine($"Bad argument '{args[i]}'. Options: {string.Join(", ", known.Select(k => "--" + k))}.");
                // Ends the process at once with code 2, so Main never sees a bad command line.
                Environment.Exit(2);
            }
        }
        return options;
    }
}
