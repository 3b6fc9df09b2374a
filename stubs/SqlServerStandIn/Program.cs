// Stand-in for SQL Server, which can't be had here: a small server that speaks TDS to the real
// System.Data.SqlClient on 127.0.0.1 and runs the SQL on SQLite through Microsoft.Data.Sqlite.
// Usage: SqlServerStandIn --port 14333 --data <folder> [--script <Catalog>=<file.sql>]...
// Each catalog is a SQLite file <folder>/<Catalog>.db; a catalog given a script is made anew from it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int port = 14333;
            string folder = "data";
            List<string[]> scripts = new List<string[]>();
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--data": folder = args[i + 1]; break;
                    case "--script": scripts.Add(args[i + 1].Split('=', 2)); break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
                }
            }
            TdsServer server = new TdsServer(port, folder);
            foreach (string[] script in scripts)
            {
                server.CreateCatalog(script[0], File.ReadAllText(script[1]));
            }
            server.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, catalogs in {1}", port, Path.GetFullPath(folder));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
