using System;
using System.Data.SqlClient;
using System.IO;
using SqlServerStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkloadTests
{
    /// <summary>
    /// Starts the SQL Server stand-in at the port of App.config, with the TypicalWorkloadDB schema
    /// and the host example's sample tables in TableDefinitionDB.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        readonly TdsServer mServer;

        public StandInFixture()
        {
            mServer = new TdsServer(14351, Path.Combine(Path.GetTempPath(), "workload-tests-" + Guid.NewGuid().ToString("N")));
            mServer.CreateCatalog("TypicalWorkloadDB", Schema);
            mServer.CreateCatalog("TableDefinitionDB", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TableDefinitionDB.sql")));
            mServer.Start();
        }

        public static string Schema
        {
            get { return File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "TypicalWorkloadDB.sql")); }
        }

        /// <summary>
        /// Runs a batch on TypicalWorkloadDB and gives the first column of the first row.
        /// </summary>
        public static object Scalar(string sql, params (string Name, object Value)[] parameters)
        {
            using (SqlConnection connection = new SqlConnection(TypicalWorkloadOnServer.LBO_Query.ConnectionString))
            using (SqlCommand command = new SqlCommand(sql, connection))
            {
                foreach (var parameter in parameters)
                {
                    command.Parameters.AddWithValue(parameter.Name, parameter.Value);
                }
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public void Dispose()
        {
            SqlConnection.ClearAllPools();
            mServer.Dispose();
        }
    }

    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
