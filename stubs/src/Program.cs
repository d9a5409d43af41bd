// The stand-ins as a program: `dotnet run --project stubs -- [--router] [--port N]` serves the link
// service (or, with --router, the UPnP router) on 127.0.0.1 until Ctrl+C or SIGTERM.
namespace Settlings.Stubs;

public static class Program
{
    public static void Main(string[] args)
    {
        int at = Array.IndexOf(args, "--port");
        int port = at >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : 5223;
        if (args.Contains("--router"))
        {
            using var router = new UpnpRouterStub(port);
            Console.WriteLine($"UPnP router stand-in: description at {router.Description}");
            router.Stopping.WaitHandle.WaitOne();
        }
        else
        {
            using var link = new LinkServiceStub(port);
            Console.WriteLine($"Link service stand-in at {link.Address} (for the variable LinkService.Address reads, or --link-service)");
            link.Stopping.WaitHandle.WaitOne();
        }
    }
}
