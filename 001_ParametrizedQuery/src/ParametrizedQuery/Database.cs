using System;
using System.Data.SqlClient;
using System.Data;



namespace ParametrizedQuery
{
	/// <summary>
	/// Database access: connection, transactions and command execution
	/// </summary>
	public class Database : IDisposable
	{
		SqlConnection mConnection;
		SqlTransaction mSqlTransaction;
        string mLanguage = "en";

		/// <summary>
		/// Creates a new, not yet connected database object
		/// </summary>
		public Database()
		{
			mConnection = new SqlConnection();
		}/* Database.Database() */

		/// <summary>
        /// Connect the library to the database
		/// </summary>
		/// <param name="conString">connection string ADO.NET</param>
		public bool Connect(string conString)
		{
			if (mConnection.State != ConnectionState.Open)
			{
                mConnection.ConnectionString = conString;
                mConnection.Open();
            }

            return true;
		}

        public bool Connect(ConnectionStringType type)
		{
			bool retValue = true;
			if (mConnection.State != ConnectionState.Open)
			{
                retValue = Connect("context connection=true");
			}
            return retValue;
		}


		/// <summary>
		/// Close the connection to the database
		/// </summary>
		public void Close()
		{
			mConnection.Close();
		}/* Database.Close() */

		/// <summary>
		/// Start transaction
		/// </summary>
		public void BeginTransaction()
		{
			mSqlTransaction = mConnection.BeginTransaction(IsolationLevel.Serializable);
		}/* Database.BeginTransaction() */

		/// <summary>
		/// End transaction (and close connection)
		/// </summary>
		public void EndTransaction()
		{
			mSqlTransaction.Commit();
			Close();
		}/* Database.EndTransaction() */

		/// <summary>
		/// Cancel transaction
		/// </summary>
		public void Rollback()
		{
			mSqlTransaction.Rollback();
		}/* Database.Rollback() */

		/// <summary>
		/// Execute query to database with no result
		/// </summary>
		/// <param name="command">command to be executed (ADO.NET)</param>
		/// <returns></returns>
		public int ExecuteNonQuery(SqlCommand command)
		{
			int retValue = 0;

			try
			{
	            command.Prepare();
	            retValue = command.ExecuteNonQuery();
			}
			catch (Exception exc)
			{
				throw exc;
			}
			finally
			{
				Close();
			}
			return retValue;

		}/*Database.ExecuteNonQuery() */

		/// <summary>
		/// Execute insert query to database
		/// </summary>
		/// <param name="command">ADO.NET command</param>
		/// <returns></returns>
		public int ExecuteInsert(SqlCommand command)
		{
			int retValue = 0;

			try
			{
				retValue = (int)command.ExecuteScalar();
			}
			catch (Exception exc)
			{
				throw exc;
			}
			finally
			{
				Close();
			}
			return retValue;

		}/* Database.ExecuteInsert() */ 

		/// <summary>
		/// Create command object, which will be executed in library
		/// </summary>
		/// <param name="strCommand">command string</param>
		/// <returns></returns>
		public SqlCommand CreateCommand(string strCommand)
		{
			SqlCommand retValue = new SqlCommand(strCommand, mConnection);

			// Attach the transaction only if one was started
			if (mSqlTransaction != null)
			{
				retValue.Transaction = mSqlTransaction;
			}

			return retValue;
		}/* Database.CreateCommand() */

		/// <summary>
		/// Execute query and get a SELECT result in SqlDataReader variable
		/// </summary>
		/// <param name="command">ADO.NET command</param>
		/// <returns></returns>
		public SqlDataReader Select(SqlCommand command)
		{
            command.Prepare();
			SqlDataReader retValue = command.ExecuteReader();
			return retValue;
		}/* Database.Select() */

		/// <summary>
        /// current language of database and error messages
		/// </summary>
		public string Language
		{
			get { return mLanguage; }
			set { mLanguage = value; }
		}/* Database.Language (p) */

		/// <summary>
		/// Close the connection to the database (Dispose)
		/// </summary>
		public void Dispose()
		{
			mConnection.Close();
		}
	}
}
