// Stand-in: the command line for the local stand-in servers (instead of Microsoft, Nextcloud, the update host).
// dotnet run --project stubs/SyncServers -- <server> [port]    e.g.  -- onedrive 5001
namespace VelmeVan.Stubs.SyncServers;

public static class Program
{
    public static int Main(string[] args)
    {
        int port = args.Length > 1 ? int.Parse(args[1]) : 0;
        // One line per server; each server starts on 127.0.0.1 and prints how to point the program at it.
        using IDisposable? server = (args.Length > 0 ? args[0].ToLowerInvariant() : "") switch
        {
            "onedrive" => OneDriveServer.StartFromCommandLine(port),
            "nextcloud" => NextcloudStandIn.StartFromCommandLine(port),
            "updates" => UpdateFeedServer.StartFromCommandLine(port, args.Length > 2 ? args[2] : "."),
            _ => null,
        };
        if (server is null)
        {
            Console.Error.WriteLine("usage: SyncServers onedrive|nextcloud [port] | updates [port] [folder]");
            return 2;
        }
        Console.WriteLine("Strg+C beendet.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
