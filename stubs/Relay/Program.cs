// Stand-in for the maker's relay, licence and entitlement service: console host that serves the
// in-memory relay on the given HttpListener prefix until the process is killed; not the real service.
namespace ZenlaNex.Relay;

internal static class Program
{
    private static int Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
        using var server = new RelayServer(prefix);
        server.Start();
        Console.WriteLine("Relay listening on " + server.Prefix);
        // Blocks on a wait handle, not stdin, so the host runs fine in the background; Ctrl+C stops it.
        using var stop = new ManualResetEvent(false);
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        stop.WaitOne();
        return 0;
    }
}
