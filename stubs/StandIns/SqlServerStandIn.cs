// SQL Server stand-in (mode "sqlserver"): stands in for Microsoft SQL Server. A TDS 7.4 server on 127.0.0.1
// that hands every request on to PostgreSQL through Npgsql, one PostgreSQL connection per client connection,
// the database being the login's (lower-cased). Each procedure is a PostgreSQL function of the same name.
using System.Net;
using System.Net.Sockets;

namespace StandIns;

/// <summary>Entry point of the SQL Server stand-in.</summary>
public static class SqlServerStandIn
{
    private static readonly object s_oLogLock = new();

    /// <summary>Runs the stand-in: <c>sqlserver [--port 14330] [--pg "Host=/var/run/postgresql;Username=root"]</c>.</summary>
    public static int Run(string[] args)
    {
        int iPort = 14330;
        string strPg = "Host=/var/run/postgresql;Username=root";
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--port" && i + 1 < args.Length) iPort = int.Parse(args[++i]);
            else if (args[i] == "--pg" && i + 1 < args.Length) strPg = args[++i];
            else
            {
                Console.Error.WriteLine("usage: StandIns sqlserver [--port 14330] [--pg \"Host=/var/run/postgresql;Username=root\"]");
                return 2;
            }
        }

        var oListener = new TcpListener(IPAddress.Loopback, iPort);
        try
        {
            oListener.Start();
        }
        catch (SocketException ex)
        {
            Console.Error.WriteLine($"sqlserver: cannot listen on 127.0.0.1:{iPort}: {ex.Message}");
            return 1;
        }
        Log(0, $"listening on 127.0.0.1:{iPort}, PostgreSQL '{strPg}'");
        for (int iSession = 1; ; iSession++)
        {
            TcpClient oClient = oListener.AcceptTcpClient();
            var oSession = new SqlServerSession(oClient, strPg, iSession);
            new Thread(oSession.Run) { IsBackground = true, Name = "tds-" + iSession }.Start();
        }
    }

    /// <summary>One line on stdout, prefixed with the session number.</summary>
    internal static void Log(int iSession, string strText)
    {
        lock (s_oLogLock)
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} sqlserver #{iSession} {strText}");
    }
}
