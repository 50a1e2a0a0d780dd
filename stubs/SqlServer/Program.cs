/* Stand-in for SQL Server: serves the schema of a T-SQL script over TDS on 127.0.0.1.
   Start: mono SqlServer.exe PORT SCRIPT.sql */
using System;
using System.IO;
using System.Threading;

namespace SqlServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: SqlServer.exe PORT SCRIPT.sql");
                return 2;
            }

            var server = new TdsServer(Schema.Parse(File.ReadAllText(args[1])), int.Parse(args[0]));
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
