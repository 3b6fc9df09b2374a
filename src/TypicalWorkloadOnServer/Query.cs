using System;
using System.Data;
using System.Linq;
using System.Text;
using ParametrizedQuery;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace TypicalWorkloadOnServer
{
    /// <summary>
    /// Pomocna trida pro praci s tabulkou TB_Query
    /// </summary>
    public class Query
    {
        /// <summary>
        /// Starting with WHERE 1=1 lets each optional filter be appended as " AND ..." without
        /// tracking whether it is the first condition.
        /// </summary>
        private const string SQL_QUERY_SELECT = "SELECT QuerID,Text,UsedCount,Created,type,parametersCount FROM TB_Query WHERE 1=1 ";
        /// <summary>
        /// LEFT JOINs keep queries with no parameter groups and groups with no values, so those
        /// rows carry NULL in the QP and P columns. Sorting by query, group and then order puts
        /// each query's rows together with values in parameter order.
        /// </summary>
        private const string SQL_QUERY_SELECT_ALL = "SELECT Q.QuerID,Q.Text,Q.UsedCount,Q.Created as QuerCreated,Q.[type],Q.parametersCount,QP.QuerParID,QP.Created as QuerParCreated,P.ParID,P.Value,P.[Order] "
                                                    +"FROM TB_Query Q "
                                                    +"LEFT JOIN TB_QueryParam QP ON Q.QuerId=QP.QuerId "
                                                    +"LEFT JOIN TB_Param P ON QP.QuerParId=P.QuerParId "
                                                    + "order by q.querid,qp.querparid,p.[order]";
        private const string SQL_QUERY_INSERT = "INSERT INTO TB_Query(UsedCount,Created,Text,type,parametersCount) values(@UsedCount,@Created,@Text,@Type,@ParametersCount)  SET @QuerID = SCOPE_IDENTITY();";
        private const string SQL_QUERY_UPDATE = "UPDATE TB_Query SET UsedCount= @UsedCount,Created= @Created,Text= @Text,Type=@Type,ParametersCount=@ParametersCount WHERE QuerID=@QuerId";

        /// <summary>
        /// int.MinValue marks "not set" throughout: Save treats it as a new row to insert, Load
        /// ignores it as a filter, and Utils.SafeDBInt writes it as NULL.
        /// </summary>
        public int QuerID = int.MinValue;
        public string Text = null;
        public int UsedCount = int.MinValue;
        /// <summary>
        /// Created starts at DateTime.MinValue rather than null, so Load filters ignore it only
        /// when the caller passes null explicitly.
        /// </summary>
        public DateTime? Created = DateTime.MinValue;
        public List<QueryParam> QueryParams = new List<QueryParam>();
        public int ParametersCount = 0;
        public string Type = null;
        /// <summary>
        /// The constructor repeats the field initializers, so both must be changed together to keep
        /// the defaults consistent.
        /// </summary>
        public Query()
        {
            QuerID = int.MinValue;
            Text = null;
            UsedCount = int.MinValue;
            Created = DateTime.MinValue;
            QueryParams = new List<QueryParam>();
            ParametersCount = 0;
            Type = null;
        }

        /// <summary>
        /// Metoda pro provedeni LOAD dotazu do tabulky TB_Query pro konkretni parametry
        /// </summary>
        /// <param name="Queries">Seznam dotazu</param>
        /// <param name="QuerID">ID vlastniho dotazu</param>
        /// <param name="Text">Text dotazu</param>
        /// <param name="Created">Datum a cas vytvoreni</param>
        /// <param name="UsedCount">Uvadi, kolikrat byl dany dotaz jiz pouzit - je treba pro operace s Black list </param>
        /// <param name="Type">Uvada jaky typ dotazu se jedna - zda jde o LOAD_QUERY, IMPORT_QUERY, QUEST_QUERY, LOAD_QUERY_AFTER_CLICK_ON_RADIO_BTN, LOAD_QUERY_BY_CODE_FOR_SUBQUERY, LOAD_QUERY_BY_CODE_FOR_TABLE_DEFINITION, LOAD_QUERY_BY_CODE_FOR_LABORATORY, BTN_ACCEPT_NEW_QUERY_CHANGE_BY_USER, BTN_CANCEL_NEW_QUERY_CHANGE_BY_USER</param>
        /// <param name="ParametersCount">Udava pocet parametru v dotazu</param>
        /// <returns>Hlaseni o pripadnych chybach</returns>
        public static StringBuilder Load(out List<Query> Queries, int QuerID = int.MinValue, string Text=null,DateTime? Created=null, int UsedCount=int.MinValue, string Type=null, int ParametersCount=int.MinValue)
        {
            StringBuilder sb = new StringBuilder();
            // Queries stays null when the query fails, so callers can tell "error" (null) from "no
            // match" (empty list).
            Queries = null;
 
            string whereSql="";

            try
            {
                using (Database db = new Database())
                {
                    db.Connect(ConnectionStringType.TypicalWorkloadDB);
                    //*** Nastaveni parametru pro SELECT
                    SqlCommand cmd = db.CreateCommand("");
                    cmd.CommandType = System.Data.CommandType.Text;
                    // Each filter is added only when its argument differs from the "not set"
                    // value. With no filters set, every row of TB_Query is returned.
                    if (QuerID != int.MinValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@QuerID", System.Data.SqlDbType.Int));
                        cmd.Parameters["@QuerID"].Value = Utils.SafeDBInt(QuerID);
                        whereSql += " AND QuerID=@QuerID";
                    }

                    if (Text != null)
                    {
                        // The parameter size is the length of the search text, so a 5-character
                        // Text sends VarChar(5). Comparison uses equality, not a pattern match.
                        cmd.Parameters.Add(new SqlParameter("@Text", System.Data.SqlDbType.VarChar, Text.Length));
                        cmd.Parameters["@Text"].Value = Utils.SafeDBVarchar(Text);
                        whereSql += " AND Text=@Text";
                    }

                    if (Type != null)
                    {
                        cmd.Parameters.Add(new SqlParameter("@Type", System.Data.SqlDbType.VarChar, Type.Length));
                        cmd.Parameters["@Type"].Value = Utils.SafeDBVarchar(Type);
                        whereSql += " AND Type=@Type";
                    }

                    // Created is compared for exact equality at DateTime precision, so a value
                    // that differs by milliseconds finds no row.
                    if (Created.HasValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@Created", System.Data.SqlDbType.DateTime));
                        cmd.Parameters["@Created"].Value = Utils.SafeDBDateTime(Created);
                        whereSql += " AND Created=@Created";
                    }

                    if (UsedCount != int.MinValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@UsedCount", System.Data.SqlDbType.Int));
                        cmd.Parameters["@UsedCount"].Value = Utils.SafeDBInt(UsedCount);
                        whereSql += " AND UsedCount=@UsedCount";
                    }

                    if (ParametersCount != int.MinValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@ParametersCount", System.Data.SqlDbType.Int));
                        cmd.Parameters["@ParametersCount"].Value = Utils.SafeDBInt(ParametersCount);
                        whereSql += " AND ParametersCount=@ParametersCount";
                    }

                    cmd.CommandText = SQL_QUERY_SELECT+whereSql;
                    SqlDataReader reader = db.Select(cmd);

                    Queries = new List<Query>();
                    // Reading by ordinal depends on the column order in SQL_QUERY_SELECT. Text,
                    // Created and parametersCount are read without a DBNull check, so a NULL in any
                    // of them throws and the whole load is reported as an error. A NULL UsedCount
                    // reads back as int.MinValue, the "not set" value that Save writes as NULL.
                    while (reader.Read())
                    {
                        Query newItem = new Query();
                        newItem.QuerID = reader.GetInt32(0);
                        newItem.Text = reader.GetString(1);
                        newItem.UsedCount = Utils.SafeIntFromObj(reader.GetValue(2));
                        newItem.Created = reader.GetDateTime(3);
                        // Type becomes null when the column holds NULL.
                        newItem.Type = reader.GetValue(4)==DBNull.Value?null:reader.GetString(4);
                        newItem.ParametersCount = reader.GetInt32(5);
                        Queries.Add(newItem);
                    }
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                // The message contains the filter values as passed. Unset filters appear as
                // int.MinValue or as empty text.
                sb.AppendLine(string.Format("Behem volání SELECT dotazu do tabulky TB_Query doslo k neocekavane vyjimce. \n{0} \n Parametry: @QuerID: {1}, @UsedCount: {2}, @Text= {3}, @Type= {4}, @ParametersCount= {5}", ex.Message, QuerID, UsedCount, Text, Type, ParametersCount));
            }

            return sb;
        }

        /// <summary>
        /// Metoda pro provedeni LOAD dotazu do tabulky TB_Query a TB_QueryParam pro konkretni parametry
        /// </summary>
        /// <param name="Queries">Seznam dotazu, reference</param>
        /// <param name="QuerID">ID vlastniho dotazu</param>
        /// <param name="Text">Text dotazu</param>
        /// <param name="Created">Datum a cas vytvoreni</param>
        /// <param name="UsedCount">Uvadi, kolikrat byl dany dotaz jiz pouzit - je treba pro operace s Black list </param>
        /// <param name="Type">Uvada jaky typ dotazu se jedna - zda jde o LOAD_QUERY, IMPORT_QUERY, QUEST_QUERY, LOAD_QUERY_AFTER_CLICK_ON_RADIO_BTN, LOAD_QUERY_BY_CODE_FOR_SUBQUERY, LOAD_QUERY_BY_CODE_FOR_TABLE_DEFINITION, LOAD_QUERY_BY_CODE_FOR_LABORATORY, BTN_ACCEPT_NEW_QUERY_CHANGE_BY_USER, BTN_CANCEL_NEW_QUERY_CHANGE_BY_USER </param>
        /// <param name="ParametersCount">Udava pocet parametru v dotazu</param>
        /// <returns>Hlaseni o pripadnych chybach</returns>
        public static StringBuilder LoadWithQueryParam(out List<Query> Queries, int QuerID = int.MinValue, string Text = null, DateTime? Created = null, int UsedCount = int.MinValue, string Type = null, int ParametersCount = int.MinValue)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbTemp=null;

            // Query rows are loaded first. Their parameter groups are then loaded one query at a
            // time, which costs one extra database round trip per query, plus more inside for each
            // group's values.
            sbTemp=Load(out Queries, QuerID, Text, Created, UsedCount, Type, ParametersCount);
            if (sbTemp.Length > 0)
            {
                sb.AppendLine(sbTemp.ToString());
            }

            // When the first load fails, Queries is null, the loop is skipped, and only the first
            // error is returned.
            if (Queries != null)
            {
                foreach (Query q in Queries)
                {
                    // Passing int.MinValue as QuerParID loads every group belonging to this query.
                    // The out argument replaces q.QueryParams, and leaves it null if that load
                    // fails.
                    sbTemp = QueryParam.LoadByQueryWithParams(out q.QueryParams, int.MinValue, q.QuerID);
                    if (sbTemp.Length > 0)
                    {
                        sb.AppendLine(sbTemp.ToString());
                    }
                    // Clearing is optional, because the next call returns a new builder anyway.
                    sbTemp.Clear();
                }
            }

            return sb;
        }


        /// <summary>
        /// Metoda pro provedeni LOAD dotazu do tabulek TB_Query, TB_QueryParam a TB_Param pro vsechny zaznamy
        /// </summary>
        /// <param name="dt">DataTable, sem se ulozi nactena data</param>
        /// <returns>Hlaseni o pripadnych chybach</returns>
        public static StringBuilder LoadQueryWithParamsAll(out DataTable dt)
        {
            StringBuilder sb = new StringBuilder();

            // dt is created before the try, so callers always receive a table, even an empty one
            // when the fill fails.
            dt = new DataTable();

            try
            {
                using (Database db = new Database())
                {
                    db.Connect(ConnectionStringType.TypicalWorkloadDB);
                    //*** Nastaveni parametru pro SELECT
                    SqlCommand cmd = db.CreateCommand(SQL_QUERY_SELECT_ALL);
                    cmd.CommandType = CommandType.Text;
                    // The adapter uses the connection that is already open, so Fill does not open
                    // or close it. The table gets one row per query, group and value combination,
                    // with NULLs where a level is missing.
                    SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                    adapter.Fill(dt);
                    db.Close();
                    
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine(string.Format("Behem získávání dat z databáze doslo k neocekavane vyjimce. \n{0} ", ex.Message));
            }

            return sb;
        }

        /// <summary>
        /// Metoda pro provedeni UPDATE nebo INSERT dotazu do tabulky TB_Query na zaklade parametru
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
                    //*** Nastaveni parametru pro INSERT nebo UPDATE dle toho, zda jiz existuje QuerId
                    SqlCommand cmd = db.CreateCommand("");
                    cmd.CommandType = System.Data.CommandType.Text;

                    // A set QuerID selects UPDATE of that row. int.MinValue selects INSERT, after
                    // which the new identity is read back.
                    if (QuerID != int.MinValue)
                    {
                        cmd.CommandText = SQL_QUERY_UPDATE;
                        cmd.Parameters.Add(new SqlParameter("@QuerID", System.Data.SqlDbType.Int));
                        cmd.Parameters["@QuerID"].Value = Utils.SafeDBInt(QuerID);
                    }
                    else
                    {
                        cmd.CommandText = SQL_QUERY_INSERT;
                        cmd.Parameters.Add(new SqlParameter("@QuerID", System.Data.SqlDbType.Int) { Direction = ParameterDirection.Output });
                    }
                    
                    cmd.Parameters.Add(new SqlParameter("@Created", System.Data.SqlDbType.DateTime));
                    // On update the stored Created is written back as the object's value. On
                    // insert it is always set to the current time, and any value set on the object
                    // is ignored.
                    cmd.Parameters["@Created"].Value = Utils.SafeDBDateTime(QuerID != int.MinValue ? Created : DateTime.Now);
                    cmd.Parameters.Add(new SqlParameter("@UsedCount", System.Data.SqlDbType.Int));
                    cmd.Parameters["@UsedCount"].Value = Utils.SafeDBInt(UsedCount);

                    // Text is required: a null Text throws at Text.Length here, which is caught
                    // and reported as an error message.
                    cmd.Parameters.Add(new SqlParameter("@Text", System.Data.SqlDbType.VarChar, Text.Length));
                    cmd.Parameters["@Text"].Value = Utils.SafeDBVarchar(Text);

                    // Size 1 for a null Type only avoids a zero-length declaration, because the
                    // value itself is sent as DBNull.
                    cmd.Parameters.Add(new SqlParameter("@Type", System.Data.SqlDbType.VarChar, Type == null ? 1 : Type.Length));
                    cmd.Parameters["@Type"].Value = Utils.SafeDBVarchar(Type);

                    cmd.Parameters.Add(new SqlParameter("@ParametersCount", System.Data.SqlDbType.Int));
                    cmd.Parameters["@ParametersCount"].Value = Utils.SafeDBInt(ParametersCount);

                    db.ExecuteNonQuery(cmd);
                    // Only after an INSERT is the output parameter copied back, so later calls on
                    // this object perform UPDATEs.
                    if (QuerID == int.MinValue)
                    {
                        QuerID = Utils.SafeIntFromObj(cmd.Parameters["@QuerID"].Value);
                    }

                    db.Close();
                }
            }
            catch (Exception ex)
            {
                // The INSERT/UPDATE label is based on QuerID at the time of the error. An insert
                // that failed after the identity was read back would be reported as UPDATE.
                sb.AppendLine(string.Format("Behem volání {4} do tabulky TB_Query doslo k neocekavane vyjimce. \n{0} \n Parametry: @QuerID: {1}, @UsedCount: {2}, @Text= {3}, @Type= {5}, @ParametersCount= {6}", ex.Message, QuerID, UsedCount, Text, ((QuerID == int.MinValue) ? "INSERT" : "UPDATE"), Type, ParametersCount));
            }

            return sb;
        }

        /// <summary>
        /// Metoda pro ulozeni a update tabulky TB_Query, ale vcetne veskerych navazujich zaznamu ohledne parametru, tj., TB_QueryParam a TB_Param
        /// </summary>
        /// <returns>Hlaseni o pripadnych chybach</returns>
        public StringBuilder SaveWithQueryParam()
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbTemp = null;

            // The query must be saved first so that QuerID holds the new identity before it is
            // copied to each group.
            sbTemp = Save();
            if (sbTemp.Length > 0)
            {
                sb.AppendLine(sbTemp.ToString());
            }

            // The groups are saved only once the query has its ID, so an insert that failed
            // leaves no group without its query.
            if (QueryParams != null && QuerID != int.MinValue)
            {
                foreach (QueryParam qp in QueryParams)
                {
                    // Every group is pointed at this query's ID before saving.
                    qp.QuerID = QuerID;
                    sbTemp = qp.SaveWithParams();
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
        /// Metoda pro zkopirovani vlastnosti tridy
        /// </summary>
        /// <param name="q">TB_Query</param>
        /// <param name="withParams">Prepinac, zda se maji prekopirovat take parametry</param>
        public void CopyFrom(Query q, bool withParams=false)
        {
            // QuerID is copied as well, so a later Save on this object updates the source row
            // instead of inserting a new one.
            QuerID = q.QuerID;
            Created = q.Created;
            Text = q.Text;
            UsedCount = q.UsedCount;
            ParametersCount = q.ParametersCount;
            Type = q.Type;

            if (withParams)
            {
                // The parameter list is shared by reference, not duplicated. Without withParams
                // the object's own QueryParams are kept unchanged.
                QueryParams = q.QueryParams;
            }
        }
    }
}
