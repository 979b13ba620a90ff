// Stands in for SQL Server: listens on 127.0.0.1 and speaks enough of TDS 7.4 for SqlClient
// (PRELOGIN, LOGIN7, SQL batch, RPC, attention), handing each statement to PostgreSQL through Npgsql.
// The SQL text reaches PostgreSQL unchanged; the login's user, password and database pick the
// PostgreSQL login and database.
// Settings (environment): BRIDEREL_SQLSERVER_PORT (14330), BRIDEREL_PG_HOST (127.0.0.1), BRIDEREL_PG_PORT (5432).
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

class Program
{
    static string Setting(string name, string fallback)
    {
        return Environment.GetEnvironmentVariable(name) ?? fallback;
    }

    static void Main()
    {
        int port = int.Parse(Setting("BRIDEREL_SQLSERVER_PORT", "14330"));
        string pgServer = "Host=" + Setting("BRIDEREL_PG_HOST", "127.0.0.1") + ";Port=" + Setting("BRIDEREL_PG_PORT", "5432");
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + port + ", PostgreSQL at " + pgServer);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => new TdsSession(client.GetStream(), pgServer).Run());
        }
    }
}
