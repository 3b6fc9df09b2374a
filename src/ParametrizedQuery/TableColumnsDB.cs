/*
 * Reads a table's column names from INFORMATION_SCHEMA.COLUMNS through Database, matching on
 * TABLE_NAME only, so same-named tables in different schemas or catalogs all contribute columns.
 * The names go to the out list, and the returned builder carries any error text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;

namespace ParametrizedQuery
{
    
    public class TableColumnsDB
    {
        private const String SQL_GET_SCHEMA = @"SELECT TABLE_CATALOG,TABLE_SCHEMA,TABLE_NAME, COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = @TableName";

        public TableColumnsDB()
        {
            
        }

        public StringBuilder GetTableColumns( String tableName, out List<string> columns )
        {
            StringBuilder exceptionMessage = new StringBuilder();
            // Created before the try, so the caller always gets a list, which is empty or partly
            // filled when the query fails; an empty returned builder means success.
            columns = new List<string>();

            try
            {
                SqlDataReader reader;

                using (Database db = new Database())
                {
                    db.Connect(ConnectionStringType.TableDefinitionDB);
                    SqlCommand cmd = db.CreateCommand(SQL_GET_SCHEMA);
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.Add(new SqlParameter("@TableName", System.Data.SqlDbType.VarChar, tableName.Length));
                    cmd.Parameters["@TableName"].Value = tableName;
               

                    reader = db.Select(cmd);

                    while (reader.Read())
                    {
                        // Index 3 is COLUMN_NAME, the fourth selected column.
                        columns.Add(reader.GetString(3));
                    }
                    reader.Close();
                    

                    return exceptionMessage;
                }
            }
            catch (Exception ex)
            {
                exceptionMessage.AppendLine(String.Format("Behem ziskavani schematu z databaze pro tabulku {0} doslo k neocekavane vyjimce. \n{1}", tableName, ex.Message));
            }
            return exceptionMessage;
        }

    }
}
