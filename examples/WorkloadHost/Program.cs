// Host example: does SQL Server's part of calling the CLR routines in UserDefinedCalls, with the
// arguments of its command line, and prints what comes back.
//   WorkloadHost workload "<statement>"   PG_WorkLoad, prints its error text
//   WorkloadHost exists <path>            FN_IsFileExists, prints True or False
//   WorkloadHost delete <path pattern>    PG_DeleteFile
using System;
using TypicalWorkloadOnServer;

namespace WorkloadHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            switch (args.Length == 2 ? args[0] : "")
            {
                case "workload":
                    UserDefinedCalls.PG_WorkLoad(args[1], out string error);
                    Console.WriteLine(error);
                    return 0;
                case "exists":
                    Console.WriteLine(UserDefinedCalls.FN_IsFileExists(args[1]));
                    return 0;
                case "delete":
                    UserDefinedCalls.PG_DeleteFile(args[1]);
                    return 0;
                default:
                    Console.Error.WriteLine("usage: WorkloadHost workload <statement> | exists <path> | delete <path pattern>");
                    return 2;
            }
        }
    }
}
