using System.Net;

namespace Settlings.Transport.Nat;

/// <summary>Keeps one UDP port forwarded on the router for as long as the game runs: finds the
/// router, asks for the port with a lease, renews the lease before it runs out, and gives the port
/// back on Dispose.</summary>
public sealed class PortForward : IDisposable
{
    /// <summary>How long the router is asked to keep the forward; it is renewed at half that.</summary>
    private static readonly TimeSpan Lease = TimeSpan.FromHours(1);

    private readonly int _port;
    private readonly string _name;
    private readonly Action<string>? _onStatus;
    private readonly CancellationTokenSource _stop = new();
    private readonly TaskCompletionSource<int> _settled = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly Task _run;
    private IPortMapper? _mapper;
    private volatile bool _mapped;

    public PortState State { get; private set; } = PortState.Trying;
    /// <summary>Why the port isn't open, as a sentence ending in a full stop.</summary>
    public string? Problem { get; private set; }
    /// <summary>The router's address from outside, when it said.</summary>
    public IPAddress? PublicAddress { get; private set; }
    public int PublicPort { get; private set; }
    /// <summary>The router's outside address is itself private or shared by the provider (100.64/10),
    /// so strangers still can't reach it.</summary>
    public bool SharedAddress { get; private set; }
    /// <summary>The way the port was asked for, e.g. "UPnP".</summary>
    public string? Method => _mapper?.Name;
    /// <summary>Ends with the public port once mapped, or with the local port when mapping
    /// failed or was given up.</summary>
    public Task<int> Settled => _settled.Task;

    /// <param name="mapper">Null looks for a router on the network.</param>
    public PortForward(int port, string name, Action<string>? onStatus, IPortMapper? mapper = null)
    {
        _port = port;
        _name = name;
        _onStatus = onStatus;
        _mapper = mapper;
        PublicPort = port;
        _run = Task.Run(Run);
    }

    private async Task Run()
    {
        var cancel = _stop.Token;
        try
        {
            _mapper ??= await Upnp.Find(cancel).ConfigureAwait(false)
                ?? throw new PortForwardException("no router on this network answered over UPnP.");
            while (true)
            {
                var mapping = await _mapper.Map(_port, _name, Lease, cancel).ConfigureAwait(false);
                _mapped = true;
                bool first = State != PortState.Open;
                PublicAddress = mapping.Address;
                PublicPort = mapping.Port;
                SharedAddress = mapping.Address is { } address && (NatAddresses.IsPrivate(address) || IsShared(address));
                Problem = null;
                State = PortState.Open;
                if (first) _onStatus?.Invoke($"UDP port {_port} is open on the router ({Method})"
                    + (mapping.Address is null ? "" : $" at {mapping.Address}:{mapping.Port}") + ".");
                _settled.TrySetResult(mapping.Port);
                // A lease of zero is for good and needs no renewal.
                if (mapping.Lease <= TimeSpan.Zero) return;
                await Task.Delay(mapping.Lease / 2, cancel).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
        }
        catch (Exception e)
        {
            // A failed renewal ends the same way: the forward runs out, and the port counts as closed.
            Problem = e.Message;
            State = PortState.Failed;
            _onStatus?.Invoke($"UDP port {_port} wasn't opened on the router: {e.Message}");
        }
        _settled.TrySetResult(_port);
    }

    private static bool IsShared(IPAddress address)
    {
        var bytes = address.MapToIPv4().GetAddressBytes();
        return bytes[0] == 100 && (bytes[1] & 0xC0) == 64;
    }

    public void Dispose()
    {
        // Dispose twice is a no-op.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        try
        {
            // The search or request under way is given two seconds to stop, and the unmap two more,
            // so closing the game never hangs on the router.
            _run.Wait(TimeSpan.FromSeconds(2));
            if (_mapped && _mapper is { } mapper)
            {
                using var done = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                mapper.Unmap(_port, done.Token).Wait(TimeSpan.FromSeconds(2));
            }
        }
        catch (Exception)
        {
            // The forward runs out on its own when its lease ends.
        }
        _stop.Dispose();
    }
}
