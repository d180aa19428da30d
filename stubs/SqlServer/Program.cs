// Stand-in for Microsoft SQL Server, used by esmDLibM's /importFromSql and /exportToSql tests.
// In-memory databases, a TDS 7.4 subset (no TLS), listening on loopback only.
using System;
using System.IO;
using System.Threading;

namespace SqlServerStub
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 1 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine("Usage: SqlServerStub <port> [script.sql ...]");
                return 2;
            }
            TdsServer server = new TdsServer(port);
            for (int i = 1; i < args.Length; i++)
            {
                server.RunScript(File.ReadAllText(args[i]));
            }
            server.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
