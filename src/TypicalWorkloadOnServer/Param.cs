/*
 * Reads, inserts and deletes rows of TB_Param, the individual values that belong to one
 * TB_QueryParam group, which QueryParam.LoadByQueryWithParams and QueryParam.SaveWithParams call
 * for each group. Each method opens its own TypicalWorkloadDB connection through Database and
 * builds a parameterized SqlCommand. Exceptions are caught and returned as text in the
 * StringBuilder, so an empty builder means success. int.MinValue and null stand for "not set":
 * Utils sends them to the database as NULL, and in LoadByQueryParam they leave that column out of
 * the filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using ParametrizedQuery;

namespace TypicalWorkloadOnServer
{
    /// <summary>
    /// Pomocna trida pro praci s tabulkou TB_Param
    /// </summary>
    public class Param
    {
        /// <summary>
        /// WHERE 1=1 lets each filter be appended as " AND ..." without checking whether it is the
        /// first. The reader below reads columns by ordinal, so their order here must stay in step
        /// with it.
        /// </summary>
        private const string SQL_PARAM_SELECT = "SELECT ParID,QuerParID,Value,[Order] FROM TB_Param WHERE 1=1 ";
        private const string SQL_PARAM_INSERT = "INSERT INTO TB_Param( QuerParID,Value,[Order]) VALUES(@QuerParID,@Value,@Order) SET @ParID = SCOPE_IDENTITY();";
        private const string SQL_PARAM_DELETE = "DELETE FROM TB_Param WHERE ParId=@ParID ";


        /// <summary>
        /// int.MinValue marks a field as unset; Utils.SafeDBInt writes it as NULL.
        /// </summary>
        public int ParID = int.MinValue;
        public int QuerParID = int.MinValue;
        public string Value = null;
        public int Order = int.MinValue;

        public Param()
        {
            ParID = int.MinValue;
            QuerParID = int.MinValue;
            Value = null;
            Order = int.MinValue;
        }

        /// <summary>
        /// Metoda pro provedeni SELECT dotazu do tabulky TB_Param pro konkretni parametry
        /// </summary>
        /// <param name="parameters">Konkretni parametry</param>
        /// <param name="ParID">Id konkretniho Param</param>
        /// <param name="QuerParID">Id zaznamu QueryParam</param>
        /// <param name="Value">Hodnota parametru</param>
        /// <param name="Order">Poradi parametru ve vstupnim dataove poli</param>
        /// <returns>Hlaseni o pripadnych chybach</returns>
        public static StringBuilder LoadByQueryParam(out List<Param> parameters, int ParID = int.MinValue, int QuerParID = int.MinValue, string Value = null, int Order = int.MinValue)
        {
            StringBuilder sb = new StringBuilder();
            // parameters stays null when the connection or query fails before reading starts, so a
            // caller can tell a failed load from one that found no rows (an empty list).
            parameters = null;
            string whereSql = "";

            try
            {
                using (Database db = new Database())
                {
                    db.Connect(ConnectionStringType.TypicalWorkloadDB);
                    //*** Nastaveni parametru pro SELECT
                    SqlCommand cmd = db.CreateCommand("");
                    cmd.CommandType = System.Data.CommandType.Text;
                    // Each argument left at its default adds no filter, so with all four defaults
                    // every row of TB_Param is returned. For example, QuerParID=5 alone gives "...
                    // WHERE 1=1  AND QuerParID=@QuerParID".
                    if (ParID != int.MinValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@ParID", System.Data.SqlDbType.Int));
                        cmd.Parameters["@ParID"].Value = Utils.SafeDBInt(ParID);
                        whereSql += " AND ParID=@ParID";
                    }

                    if (QuerParID != int.MinValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@QuerParID", System.Data.SqlDbType.Int));
                        cmd.Parameters["@QuerParID"].Value = Utils.SafeDBInt(QuerParID);
                        whereSql += " AND QuerParID=@QuerParID";
                    }

                    if (Value != null)
                    {
                        // The VarChar size is the length of the searched value, so "abc" gives a
                        // size of 3.
                        cmd.Parameters.Add(new SqlParameter("@Value", System.Data.SqlDbType.VarChar, Value.Length));
                        cmd.Parameters["@Value"].Value = Utils.SafeDBVarchar(Value);
                        whereSql += " AND Value = @Value";
                    }

                    if (Order != int.MinValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@Order", System.Data.SqlDbType.Int));
                        cmd.Parameters["@Order"].Value = Utils.SafeDBInt(Order);
                        whereSql += " AND [Order] = @Order";
                    }


                    cmd.CommandText = SQL_PARAM_SELECT + whereSql;
                    SqlDataReader reader = db.Select(cmd);

                    parameters = new List<Param>();
                    while (reader.Read())
                    {
                        Param newItem = new Param();
                        // GetInt32 and GetString throw on a NULL column, which sends control to
                        // the catch; rows already added stay in the returned list.
                        newItem.ParID = reader.GetInt32(0);
                        newItem.QuerParID = reader.GetInt32(1);
                        newItem.Value = reader.GetString(2);
                        newItem.Order = reader.GetInt32(3);
                        parameters.Add(newItem);
                    }

                    // Dispose at the end of the using closes the connection after the reader.
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                // The message includes every filter value so a failed select can be traced.
                sb.AppendLine(string.Format("Behem volání SELECT dotazu do tabulky TB_Param doslo k neocekavane vyjimce. \n{0} \n Parametry: @ParID: {1},@QuerParID: {2}, @Order: {3}, @Value= {4}", ex.Message, ParID, QuerParID, Order, Value));
            }

            return sb;
        }

        /// <summary>
        /// Metoda pro ulozeni zaznamu do tabulky TB_Param
        /// </summary>
        /// <returns>Hlaseni o pripadnych chybach</returns>
        public StringBuilder Save()
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                using (Database db = new Database())
                {
                    db.Connect(ConnectionStringType.TypicalWorkloadDB);
                    //*** Nastaveni parametru pro INSERT 
                    SqlCommand cmd = db.CreateCommand(SQL_PARAM_INSERT);
                    cmd.CommandType = System.Data.CommandType.Text;

                    // @ParID has no input value; it only carries back the new identity.
                    cmd.Parameters.Add(new SqlParameter("@ParID", System.Data.SqlDbType.Int) { Direction = ParameterDirection.Output });
                    cmd.Parameters.Add(new SqlParameter("@QuerParID", System.Data.SqlDbType.Int));
                    cmd.Parameters["@QuerParID"].Value = Utils.SafeDBInt(QuerParID);
                    // Value.Length sizes the parameter, so Save needs a non-null Value; a null one
                    // ends in the catch and returns an error message.
                    cmd.Parameters.Add(new SqlParameter("@Value", System.Data.SqlDbType.VarChar, Value.Length));
                    cmd.Parameters["@Value"].Value = Utils.SafeDBVarchar(Value);
                    cmd.Parameters.Add(new SqlParameter("@Order", System.Data.SqlDbType.Int));
                    cmd.Parameters["@Order"].Value = Utils.SafeDBInt(Order);

                    // Save always inserts. Calling it twice on the same object adds two rows, and
                    // ParID keeps the second ID.
                    db.ExecuteNonQuery(cmd);
                    // SafeIntFromObj turns a DBNull output into int.MinValue.
                    ParID = Utils.SafeIntFromObj(cmd.Parameters["@ParID"].Value);

                    // Close sets the connection to null, and Dispose checks for null, so closing
                    // here before the using ends does not throw.
                    db.Close();
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine(string.Format("Behem ukládání záznamu do tabulky TB_Param doslo k neocekavane vyjimce. \n{0} \n Parametry: @ParID: {1},@QuerParID: {2}, @Order: {3}, @Value= {4}", ex.Message, ParID, QuerParID, Order, Value));
            }

            return sb;
        }

        /// <summary>
        /// Metoda pro smazani zaznamu z tabulky TB_Param
        /// </summary>
        /// <returns>Hlaseni o pripadnych chybach</returns>
        public StringBuilder Delete()
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                using (Database db = new Database())
                {
                    db.Connect(ConnectionStringType.TypicalWorkloadDB);
                    // Only ParID selects the row to delete; the object's other fields are not
                    // used.
                    SqlCommand cmd = db.CreateCommand(SQL_PARAM_DELETE);
                    cmd.CommandType = System.Data.CommandType.Text;
                    cmd.Parameters.Add(new SqlParameter("@ParID", System.Data.SqlDbType.Int));
                    cmd.Parameters["@ParID"].Value = Utils.SafeDBInt(ParID);
                    db.ExecuteNonQuery(cmd);



                    db.Close();
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine(string.Format("Behem mazání záznamu z tabulky TB_Param doslo k neocekavane vyjimce. \n{0} \n Parametry: @ParID: {1}", ex.Message, ParID ));
            }

            return sb;
        }
    }
}
