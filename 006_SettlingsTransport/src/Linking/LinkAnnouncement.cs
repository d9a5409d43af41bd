namespace Settlings.Transport.Linking;

/// <summary>Somebody hosting wants a code to give out. This takes one, keeps it renewed for as long
/// as the game runs, and takes it back when the game ends — so the code stops working the moment it
/// stops being the right address, instead of when the lifetime runs out.</summary>
public sealed class LinkAnnouncement : IDisposable
{
    private readonly LinkService _service;
    private readonly bool _ownsService;
    private readonly Func<CancellationToken, Task<LinkService.Listed>> _announce;
    private readonly Action<string>? _log;
    private readonly TimeSpan _every;
    private readonly CancellationTokenSource _stop = new();
    private readonly Task _run;
    private volatile LinkService.Listed? _listed;
    private volatile string? _problem;

    public string? Code => _listed?.Code;
    public string? Address => _listed?.Address;
    public string? Problem => _problem;

    /// <param name="port">The port the game is on inside this machine. When
    /// <paramref name="mapped"/> is given, the port it gives is announced instead — the address
    /// the service remembers is the one a stranger connects to, which behind a router is not the port
    /// the socket bound to.</param>
    public LinkAnnouncement(int port, string transport = "udp", string version = "", string? pin = null,
                            string? host = null, string? name = null, LinkService? service = null,
                            Action<string>? onStatus = null, TimeSpan? every = null,
                            Task<int>? mapped = null)
    {
        _ownsService = service is null;
        _service = service ?? new LinkService();
        _announce = async cancel =>
        {
            // The public port is awaited inside each announce, so a slow port mapping holds back
            // the first code and caller stop cancels the wait.
            int advertised = mapped is null ? port : await mapped.WaitAsync(cancel).ConfigureAwait(false);
            return await _service.Announce(advertised, transport, version, pin, host, name, cancel).ConfigureAwait(false);
        };
        _log = onStatus;
        _every = every ?? TimeSpan.FromMinutes(1);
        _run = Task.Run(Run);
    }

    private async Task Run()
    {
        var cancel = _stop.Token;
        while (!cancel.IsCancellationRequested)
        {
            try
            {
                // A code the service no longer renews is dropped, and a new one is asked for.
                if (_listed is { } current && !await _service.Renew(current, cancel).ConfigureAwait(false))
                    _listed = null;
                if (_listed is null)
                {
                    var listed = await _announce(cancel).ConfigureAwait(false);
                    _listed = listed;
                    _log?.Invoke($"Join code {listed.Code} (players are sent to {listed.Address}).");
                }
                // Cleared only after a pass that renews or lists without error.
                _problem = null;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                // Each distinct failure is logged once; the same message every minute stays quiet
                // until something else happens.
                if (_problem != e.Message) _log?.Invoke(_listed is null
                    ? "No join code: " + e.Message
                    : "Couldn't renew the join code: " + e.Message);
                _problem = e.Message;
            }
            try
            {
                await Task.Delay(_every, cancel).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
        }
    }

    public void Dispose()
    {
        // Dispose twice is a no-op.
        if (_stop.IsCancellationRequested) return;
        _stop.Cancel();
        try
        {
            // The loop is given two seconds to stop so _listed is settled before the code is given
            // up; past that, End goes ahead anyway.
            _run.Wait(TimeSpan.FromSeconds(2));
            if (_listed is { } listed)
            {
                using var done = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                // Both the request and the wait are bounded at two seconds, so closing the game
                // never hangs on the service.
                _service.End(listed, done.Token).Wait(TimeSpan.FromSeconds(2));
            }
        }
        catch (Exception)
        {
            // Nothing to clean up with: the code expires on its own.
        }
        // A service passed in stays the caller's to dispose.
        if (_ownsService) _service.Dispose();
        _stop.Dispose();
    }
}
