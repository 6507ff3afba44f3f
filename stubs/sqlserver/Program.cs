// Stand-in for SQL Server, used because no SQL Server can be had here.
// Command line: dotnet run --project stubs/sqlserver -- <port> <data folder> <sa password>
// (port 0 picks a free port; the chosen port is printed as "port=<n>").
namespace SqlServerStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 3 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("usage: SqlServerStandIn <port> <data folder> <sa password>");
            return 2;
        }
        using var server = new SqlServer(port, args[1], args[2]) { LogToConsole = true };
        server.Start();
        Console.WriteLine($"port={server.Port}");
        Console.Out.Flush();
        var stop = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.Set();
        stop.Wait();
        return 0;
    }
}
