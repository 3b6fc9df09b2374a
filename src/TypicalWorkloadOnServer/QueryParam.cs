//Trida QueryParam je stavebnim kamenem tridy Query
//Spolecne vystupuje trida LBO_Query, ktera se v dalsich vrstvach pouziva

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using ParametrizedQuery;

namespace TypicalWorkloadOnServer
{
    /// <summary>
    /// Pomocna trida pro praci s tabulkou TB_QueryParam
    /// </summary>
    public class QueryParam
    {
        /// <summary>
        /// WHERE 1=1 allows optional " AND ..." filters to be appended unconditionally.
        /// </summary>
        private const string SQL_QUERY_PARAM_SELECT = "SELECT QuerParID,QuerID,Created FROM TB_QueryParam WHERE 1=1 ";

        //*** Insert dotaz vraci @QuerParId, coz je id pridaneho zaznamu
        private const string SQL_QUERY_PARAM_INSERT = "INSERT INTO TB_QueryParam (QuerID,Created) VALUES(@QuerID,@Created)  SET @QuerParID = SCOPE_IDENTITY();";
        private const string SQL_QUERY_PARAM_UPDATE = "UPDATE TB_QueryParam SET QuerID=@QuerID,Created=@Created WHERE QuerParID=@QuerParId";

        /// <summary>
        /// int.MinValue means "not set". Save inserts when QuerParID has that value and updates
        /// otherwise.
        /// </summary>
        public int QuerParID = int.MinValue;
        public int QuerID = int.MinValue;
        public DateTime Created = DateTime.MinValue;
        public List<Param> Params = new List<Param>();
        public QueryParam()
        {
            QuerParID = int.MinValue;
            QuerID = int.MinValue;
            Created = DateTime.MinValue;
            Params = new List<Param>();
        }

        /// <summary>
        /// Metoda pro provedeni SELECT dotazu do tabulky TB_QueryParam pro konkretni parametry
        /// </summary>
        /// <param name="queryParams">Promenna, kam se ulozi zjistene query params</param>
        /// <param name="QuerParID">ID prislusneho QueryParam</param>
        /// <param name="QuerID">ID zaznamu Query, do ktereho QueryParam pojde</param>
        /// <param name="Created">Datum a cas vytvoreni zaznamu</param>
        /// <returns>Hlaseni o pripadnych chybach</returns>
        public static StringBuilder LoadByQuery (out List<QueryParam> queryParams, int QuerParID=int.MinValue, int QuerID= int.MinValue, DateTime? Created=null)
        {
            StringBuilder sb = new StringBuilder();
            // queryParams stays null if the select fails, which the caller uses to skip loading
            // parameter values.
            queryParams=null;
            string whereSql = "";

            try
            {
                using (Database db = new Database())
                {
                    db.Connect(ConnectionStringType.TypicalWorkloadDB);
                    //*** Nastaveni parametru pro SELECT
                    SqlCommand cmd = db.CreateCommand(SQL_QUERY_PARAM_SELECT);
                    cmd.CommandType = System.Data.CommandType.Text;
                    // Filters are added only for arguments that differ from their "not set"
                    // defaults. With none set, every group is returned.
                    if (QuerParID != int.MinValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@QuerParID", System.Data.SqlDbType.Int));
                        cmd.Parameters["@QuerParID"].Value = Utils.SafeDBInt(QuerParID);
                        whereSql += " AND QuerParID=@QuerParID";
                    }

                    if (QuerID != int.MinValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@QuerID", System.Data.SqlDbType.Int));
                        cmd.Parameters["@QuerID"].Value = Utils.SafeDBInt(QuerID);
                        whereSql += " AND QuerID=@QuerID";
                    }

                    if (Created.HasValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@Created", System.Data.SqlDbType.DateTime));
                        cmd.Parameters["@Created"].Value = Utils.SafeDBDateTime(Created);
                        whereSql += " AND Created=@Created";
                    }

                    // Columns are read by ordinal, so their order must match
                    // SQL_QUERY_PARAM_SELECT. A NULL QuerID or Created throws.
                    cmd.CommandText = SQL_QUERY_PARAM_SELECT+ whereSql;
                    SqlDataReader reader = db.Select(cmd);

                    queryParams = new List<QueryParam>();
                    while (reader.Read() )
                    {
                        QueryParam newItem = new QueryParam();
                        newItem.QuerParID=reader.GetInt32(0);
                        newItem.QuerID = reader.GetInt32(1);
                        newItem.Created = reader.GetDateTime(2);
                        
                        queryParams.Add(newItem);
                    }


                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine(string.Format("Behem volání SELECT do tabulky TB_QueryParam doslo k neocekavane vyjimce. \n{0} \n Parametry: @QuerParID: {1},@QuerID: {2}, @Created: {3}", ex.Message, QuerParID, QuerID, Created));
            }

            return sb;
        }


        /// <summary>
        /// Metoda pro provedeni LOAD dotazu do tabulky TB_QueryParam pro konkretni parametry vcetne parametru
        /// </summary>
        /// <param name="queryParams">Promenna, kam se ulozi zjistene query params</param>
        /// <param name="QuerParID">ID prislusneho QueryParam</param>
        /// <param name="QuerID">ID zaznamu Query, do ktereho QueryParam pojde</param>
        /// <param name="Created">Datum a cas vytvoreni zaznamu</param>
        /// <returns>Hlaseni o pripadnych chybach</returns>
        public static StringBuilder LoadByQueryWithParams(out List<QueryParam> queryParams, int QuerParID = int.MinValue, int QuerID = int.MinValue, DateTime? Created = null)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbTemp=null;
            // Groups are loaded first, then each group's values in a separate call, which adds one
            // round trip per group.
            sbTemp=LoadByQuery(out queryParams, QuerParID, QuerID, Created);
            if (sbTemp.Length > 0)
            {
                sb.AppendLine(sbTemp.ToString());
            }

            if (queryParams != null)
            {
                foreach (QueryParam qp in queryParams)
                {
                    // int.MinValue for ParID loads every value of this group. The out argument
                    // replaces qp.Params, and leaves it null if that load fails.
                    sbTemp=Param.LoadByQueryParam(out qp.Params, int.MinValue, qp.QuerParID);
                    if (sbTemp.Length > 0)
                    {
                        sb.AppendLine(sbTemp.ToString());
                    }
                    sbTemp.Clear();
                }
            }

            return sb;
        }

        /// <summary>
        /// Metoda pro provedeni INSERT nebo UPDATE dotazu do tabulky TB_QueryParam na zaklade parametru
        /// </summary>
        /// <returns>Hlseni o pripadnych chybach</returns>
        public StringBuilder Save()
        {
            StringBuilder sb = new StringBuilder();

            try
            {
                using (Database db = new Database())
                {
                    db.Connect(ConnectionStringType.TypicalWorkloadDB);
                    //*** Nastaveni parametru pro INSERT nebo UPDATE dle toho, zda jiz existuje QuerParID
                    SqlCommand cmd = db.CreateCommand("");
                    cmd.CommandType = System.Data.CommandType.Text;

                    if (QuerParID != int.MinValue)
                    {
                        cmd.CommandText = SQL_QUERY_PARAM_UPDATE;
                        cmd.Parameters.Add(new SqlParameter("@QuerParID", System.Data.SqlDbType.Int));
                        cmd.Parameters["@QuerParID"].Value = Utils.SafeDBInt(QuerParID);
                        cmd.Parameters.Add(new SqlParameter("@QuerID", System.Data.SqlDbType.Int));
                        cmd.Parameters["@QuerID"].Value = Utils.SafeDBInt(QuerID);
                        cmd.Parameters.Add(new SqlParameter("@Created", System.Data.SqlDbType.DateTime));
                        // On update the object's Created is sent back, so the creation time stays;
                        // an insert keeps the time it stamps in Created.
                        cmd.Parameters["@Created"].Value = Utils.SafeDBDateTime(Created);
                        db.ExecuteNonQuery(cmd);
                    }
                    else
                    {
                        cmd.CommandText = SQL_QUERY_PARAM_INSERT;
                        cmd.Parameters.Add(new SqlParameter("@QuerParID", System.Data.SqlDbType.Int) { Direction = ParameterDirection.Output });
                        cmd.Parameters.Add(new SqlParameter("@QuerID", System.Data.SqlDbType.Int));
                        cmd.Parameters["@QuerID"].Value = Utils.SafeDBInt(QuerID);
                        cmd.Parameters.Add(new SqlParameter("@Created", System.Data.SqlDbType.DateTime));
                        Created = DateTime.Now;
                        cmd.Parameters["@Created"].Value = Utils.SafeDBDateTime(Created);

                        db.ExecuteNonQuery(cmd);
                        // The new key is stored so that SaveWithParams can attach the values to
                        // it, and so that a repeated Save performs an update.
                        QuerParID = Utils.SafeIntFromObj(cmd.Parameters["@QuerParID"].Value);
                    }
                    db.Close();
                }
            }
            catch (Exception ex)
            {
                // The INSERT/UPDATE label is chosen from QuerParID at the time of the error.
                sb.AppendLine(string.Format("Behem volání {3} do tabulky TB_QueryParam doslo k neocekavane vyjimce. \n{0} \n Parametry: @QuerParID: {1},@QuerID: {2}", ex.Message, QuerParID, QuerID, (QuerParID == int.MinValue) ? "INSERT" : "UPDATE"));
            }

            return sb;
        }

        /// <summary>
        /// Metoda pro provedeni ulozeni zaznamu v tabulce TB_QueryParam vcetne veskerych podradrenech params
        /// </summary>
        /// <returns>Hlseni o pripadnych chybach</returns>
        public StringBuilder SaveWithParams()
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbTemp = null;

            // The group is saved first so its QuerParID exists before the child values refer to
            // it.
            sbTemp = Save();
            if (sbTemp.Length > 0)
            {
                sb.AppendLine(sbTemp.ToString());
            }

            // The values are saved only once the group has its ID, so an insert that failed
            // leaves no value without its group.
            if (Params != null && QuerParID != int.MinValue)
            {
                foreach (Param p in Params)
                {
                    // Param.Save always inserts, so saving the same group twice adds every value
                    // again instead of updating it.
                    p.QuerParID = QuerParID;
                    sbTemp = p.Save();
                    if (sbTemp.Length > 0)
                    {
                        sb.AppendLine(sbTemp.ToString());
                    }
                    sbTemp.Clear();
                }
            }

            return sb;
        }
    }
}
