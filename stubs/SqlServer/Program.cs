// Stand-in for Microsoft SQL Server, used by the tests and local runs of the updater's server mode.
// It speaks just enough TDS 7.4 for Microsoft.Data.SqlClient and runs only the updater's own
// statements, against tables kept in a SQLite file.
using System.Net;
using System.Net.Sockets;

namespace Gardatra.Updater.SqlServerStandIn;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 2 || !int.TryParse(args[0], out int port))
        {
            Console.Error.WriteLine("Usage: SqlServerStandIn <port> <data file (SQLite)>");
            return 2;
        }

        string dataFile = Path.GetFullPath(args[1]);
        TcpListener listener = new(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"Listening on 127.0.0.1:{port}, tables in {dataFile}");

        // Serves until the process is killed; each connection gets its own session and SQLite
        // connection.
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            _ = Task.Run(() => Serve(client, dataFile));
        }
    }

    private static void Serve(TcpClient client, string dataFile)
    {
        using (client)
        using (Store store = new(dataFile))
        {
            try
            {
                new TdsSession(client.GetStream(), store).Run();
            }
            catch (Exception e)
            {
                // A broken or unreadable message ends the connection, as a real server would.
                Console.Error.WriteLine("Connection closed: " + e.Message);
            }
        }
    }
}
