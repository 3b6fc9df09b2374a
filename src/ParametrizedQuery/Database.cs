using System;
using System.Data.SqlClient;
using System.Data;



namespace ParametrizedQuery
{
	/// <summary>
	/// Database access: connection, transactions and command execution
	/// </summary>
	public partial class Database : IDisposable
	{
        string mLanguage = "en";

		/// <summary>
		/// Creates a new, not yet connected database object
		/// </summary>
		public Database()
		{
			connection = new SqlConnection();
		}/* Database.Database() */

		/// <summary>
        /// Connect the library to the database
		/// </summary>
		/// <param name="conString">connection string ADO.NET</param>
		public bool Connect(string conString)
		{
			if (connection.State != ConnectionState.Open)
			{
                connection.ConnectionString = conString;
                connection.Open();
            }

            return true;
		}


		/// <summary>
		/// End transaction (and close connection)
		/// </summary>
		public void EndTransaction()
		{
			transaction.Commit();
			transaction = null;
			Close();
		}/* Database.EndTransaction() */

		/// <summary>
		/// Cancel transaction
		/// </summary>
		public void Rollback()
		{
			transaction.Rollback();
			transaction = null;
		}/* Database.Rollback() */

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
			finally
			{
				Close();
			}
			return retValue;

		}/* Database.ExecuteInsert() */ 

		/// <summary>
        /// current language of database and error messages
		/// </summary>
		public string Language
		{
			get { return mLanguage; }
			set { mLanguage = value; }
		}/* Database.Language (p) */

	}
}
