// Stand-in for the maker's update web script, which can't be had here: run it to try RollSmith's updates locally.
namespace UpdateServer;

internal static class Program
{
    private static int Main(string[] args)
    {
        // Without a port it is the downloaded "installer" (the data file serves this exe as one): it installs nothing.
        if (args.Length == 0 || !int.TryParse(args[0], out int port))
        {
            Console.WriteLine("Stand-in update server: UpdateServer.exe <port> [data file]. Started without a port, as the stand-in installer, it does nothing.");
            return 0;
        }
        string dataFile = args.Length > 1 ? Path.GetFullPath(args[1]) : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updates.json");
        using var server = new StandInServer(port, dataFile);
        Console.WriteLine($"Stand-in update server on http://localhost:{port}/ with {dataFile}; Ctrl+C stops it.");
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
