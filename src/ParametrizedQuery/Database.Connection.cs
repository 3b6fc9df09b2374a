using System;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;

namespace ParametrizedQuery
{
    /// <summary>
    /// The enum member names are used as the connectionStrings keys in the application
    /// configuration.
    /// </summary>
    public enum ConnectionStringType { TypicalWorkloadDB, TableDefinitionDB };

    public enum EEditMode
    {
        IN_MODE = 0,
        NORMAL_MODE = 1,
        BLACK_LIST_MODE = 2,
        TOP_MODE = 3
    };

    /// <summary>
    /// Blok kodu obsahuje obsluhu Pripojovani k DB a obecne metody pro praci s daty.
    /// Tedy dokud je kod spojen s priklady dat a dotazu, jde pouze o helper.
    /// </summary>
    public partial class Database : IDisposable
    {
        string connectionString = null;
        SqlConnection connection = null;
        SqlTransaction transaction = null;

        /// <summary>
        /// This method allows to add transaction support. To end begined transaction use method EndTransaction.
        /// </summary>
        /// <returns>Reference to SQL transaction object.</returns>
        public SqlTransaction BeginTransaction()
        {
            // Connect must be called before this, or the connection is not open and the call throws.
            transaction = connection.BeginTransaction();
            return transaction;
        }

        /// <summary>
        /// This method ends transaction support. Use rollback to rollback transaction an commit to commit transaction.
        /// </summary>
        /// <param name="rollback">Set to <b>true</b> to rollback transaction, otherwise <b>false</b> to commit transaction.</param>
        public void EndTransaction(bool rollback)
        {
            // BeginTransaction must have been called first, because transaction is otherwise null.
            if (rollback)
            {
                transaction.Rollback();
            }
            else
            {
                transaction.Commit();
            }
            transaction = null;
        }

        /// <summary>
        /// This method returns initialised SqlCommand.
        /// </summary>
        /// <param name="commandText">Command text - can be command to execute stored procedure or sql query.</param>
        /// <returns>SqlCommand object</returns>
        public SqlCommand CreateCommand(string commandText)
        {
            SqlCommand command = new SqlCommand(commandText, connection);
             // Commands created after BeginTransaction, until it ends, are enlisted in the
             // transaction. SqlClient requires this for commands run on a connection that has an
             // open transaction.
             if(transaction != null) command.Transaction = transaction;
            return command;
        }

        /// <summary>
        /// This method returns initialised SqlCommand for spesific ConnectonStringType.
        /// </summary>
        /// <param name="commandType">Value determines which connectionstring will be used for command creation.</param>
        /// <param name="commandText">Command text - can be command to execute stored procedure or sql query.</param>
        /// <returns>SqlCommand object</returns>
        public SqlCommand CreateCommand(ConnectionStringType commandType,string commandText)
        {
            // This overload ignores the open connection and any transaction. It returns a command
            // with a new connection that has not been opened, and the caller owns and must open
            // and dispose that connection.
            return new SqlCommand(commandText,new SqlConnection(GetConnectionString(commandType)));
        }

        /// <summary>
        /// This method returns connection string.
        /// </summary>
        /// <param name="type">Connection string type.</param>
        /// <returns>String value with chosen connection string.</returns>
        public static string GetConnectionString(ConnectionStringType type)
        {
            // A name missing from configuration makes the indexer return null, and this line
            // throws a NullReferenceException.
            return ConfigurationManager.ConnectionStrings[type.ToString()].ConnectionString;
        }

        /// <summary>
        /// This method takes the connection string with a help of the ConnectionStringType value and connects to the database.
        /// </summary>
        /// <param name="type">Connection string type.</param>
        public void Connect(ConnectionStringType type)
        {
            // Reconnecting closes any previous open connection first, so one instance holds at
            // most one open connection.
            if (connection != null)
                if(connection.State == System.Data.ConnectionState.Open) connection.Close(); 
            connectionString = GetConnectionString(type);
            connection = new SqlConnection(connectionString);
            connection.Open();
        }

        /// <summary>
        /// This method closes the connection to database. By using interface IDisposable, database connection is closed automatically but use this method if it is necessary to close connection before garbage collector will close it.
        /// </summary>
        public void Close()
        {
            // Setting connection to null makes Dispose skip it afterwards, but calling Close twice
            // throws.
            connection.Close();
            connection = null;
        }

        /// <summary>
        /// This method exacutes SQL query and returns row count of affected rows.
        /// </summary>
        /// <param name="command">Command text containing SQL query.</param>
        /// <returns>Number of affected rows.</returns>
        public int ExecuteNonQuery(SqlCommand command)
        {
            return command.ExecuteNonQuery();
        }

        /// <summary>
        /// This method executes SQL select query and returns reader for reading retrieved records.
        /// </summary>
        /// <param name="command">Command text containing SQL select query.</param>
        /// <returns>Reader with all records returned by query.</returns>
        public SqlDataReader Select(SqlCommand command)
        {
            return command.ExecuteReader();
        }

        /// <summary>
        /// This method executes SQL select query and returns reader for reading retrieved records. It has option to set ExecuteReader properties by setting proper CommandBehavior parameter.
        /// </summary>
        /// <param name="command">Command text containing SQL select query.</param>
        /// <param name="behavior">CommandBehavior flags to set properties of returned SqlDataReader.</param>
        /// <returns>Reader with all records returned by query.</returns>
        public SqlDataReader Select(SqlCommand command, CommandBehavior behavior)
        {
            return command.ExecuteReader(behavior);
        }

        /// <summary>
        /// Object cleanup method (usually use by GC). This method is enclosed in interface IDisposable.
        /// </summary>
        public void Dispose()
        {
            GC.SuppressFinalize(this);
            // Dispose only closes an open connection. It does not dispose the transaction or any
            // readers left open.
            if (connection != null && connection.State == System.Data.ConnectionState.Open) 
                connection.Close();
        }
    }
}
