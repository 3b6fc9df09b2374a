using ParametrizedQuery;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using TypicalWorkloadOnServer;

namespace WorkLoadAddin {
    

    // @desc Třída reprezentuje tabulkou TB_Query v datové struktuře řádek tabulky jako objekt
    public class Query {

        // @desc Klíč v tabulce
        public int QuerID;

        // @desc Text selectu
        public string Text;

        // @desc celkový počet volání
        public int UsedCount;

        // @desc Datum vytvoření záznamu v tabulce
        public DateTime? Created;

        // @desc Předávané parametry
        public List<QueryParam> QueryParams;

        // @desc Celkový počet parametrů dotazu
        public int ParametersCount;

        // @desc Typ dotazu
        public string Type;

        // @desc SQL dotaz pro načtení v databázi
        const string SQL_QUERY_SELECT = "SELECT QuerID,Text,UsedCount,Created,type,parametersCount FROM TB_Query WHERE 1=1 ";

        // @desc SQL dotaz pro načtení v databázi
        const string SQL_QUERY_SELECT_ALL = "SELECT Q.QuerID,Q.Text,Q.UsedCount,Q.Created as QuerCreated,Q.[type],Q.parametersCount,QP.QuerParID,QP.Created as QuerParCreated,P.ParID,P.Value,P.[Order] FROM TB_Query Q LEFT JOIN TB_QueryParam QP ON Q.QuerId=QP.QuerId LEFT JOIN TB_Param P ON QP.QuerParId=P.QuerParId order by q.querid,qp.querparid,p.[order]";

        // @desc SQL dotaz pro vložení v databázi
        const string SQL_QUERY_INSERT = "INSERT INTO TB_Query(UsedCount,Created,Text,type,parametersCount) values(@UsedCount,@Created,@Text,@Type,@ParametersCount)  SET @QuerID = SCOPE_IDENTITY();";

        // @desc SQL dotaz pro update v databázi
        const string SQL_QUERY_UPDATE = "UPDATE TB_Query SET UsedCount= @UsedCount,Created= @Created,Text= @Text,Type=@Type,ParametersCount=@ParametersCount WHERE QuerID=@QuerId";

        /// <summary>
        /// Int32.MinValue marks "not set": Save treats a QuerID of that value as new and inserts,
        /// and SafeDBInt turns it into NULL. UsedCount starts the same way, so an unchanged object
        /// saves NULL as its count.
        /// </summary>
        public Query() {

            // @desc Při inicizalizaci objektu se všechny proměnné nastaví na výchozí hodnotu
            QuerID = Int32.MinValue;
            Text = null;
            UsedCount = Int32.MinValue;
            Created = DateTime.MinValue;
            QueryParams = new List<QueryParam>();
            ParametersCount = 0;
            Type = null;


        }


        // @desc Načtení hodnot z tabulky TB_Query odpovídajících daným parametrům
        //       Všechny paramatery jsou nepovinné, v dotazu jsou přítomné pouze parametry,
        //       které byli nastaveny na hodnotu jinou než výchozí 
        // @out Queries
        // @return Chybová hláška v případě chyby
        public static StringBuilder Load(out List<Query> Queries, int QuerID = Int32.MinValue, string Text = null, DateTime? Created = null, int UsedCount = Int32.MinValue, string Type = null, int ParametersCount = Int32.MinValue) {
            StringBuilder chyba = new StringBuilder();

            // Queries stays null when the connection or the SELECT throws, so callers can tell
            // "failed" from "no rows" (an empty list).
            Queries = null;
            string where = "";

            try {
                using (Database db = new Database()) {

                    // Connect k databázi
                    db.Connect(LBO_Query.ConnectionString);
                    

                    // @desc Vytvoření objektu ze SQL dotazu
                    SqlCommand cmd = db.CreateCommand("");
                    cmd.CommandType = CommandType.Text;


                    // Each filter is added only when it differs from its default, and every clause
                    // starts with " AND " so it can follow the "WHERE 1=1 " in the base query.
                    // With no filters the query returns every row.
                    if (QuerID != Int32.MinValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@QuerID", SqlDbType.Int));
                        cmd.Parameters["@QuerID"].Value = Utils.SafeDBInt(QuerID);
                        where += " AND QuerID=@QuerID";
                    }
                    if (Text != null)
                    {
                        // The VarChar size is the value's length, so a filter text of 12
                        // characters gives a parameter of size 12.
                        cmd.Parameters.Add(new SqlParameter("@Text", SqlDbType.VarChar, Text.Length));
                        cmd.Parameters["@Text"].Value = Utils.SafeDBVarchar(Text);
                        where += " AND Text=@Text";
                    }
                    if (Type != null)
                    {
                        cmd.Parameters.Add(new SqlParameter("@Type", SqlDbType.VarChar, Type.Length));
                        cmd.Parameters["@Type"].Value = Utils.SafeDBVarchar(Type);
                        where += " AND Type=@Type";
                    }
                    if (Created != null)
                    {
                        cmd.Parameters.Add(new SqlParameter("@Created", SqlDbType.DateTime));
                        cmd.Parameters["@Created"].Value = Utils.SafeDBDateTime(Created);
                        where += " AND Created=@Created";
                    }
                    if (UsedCount != Int32.MinValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@UsedCount", SqlDbType.Int));
                        cmd.Parameters["@UsedCount"].Value = Utils.SafeDBInt(UsedCount);
                        where += " AND UsedCount=@UsedCount";
                    }
                    if (ParametersCount != Int32.MinValue)
                    {
                        cmd.Parameters.Add(new SqlParameter("@ParametersCount", SqlDbType.Int));
                        cmd.Parameters["@ParametersCount"].Value = Utils.SafeDBInt(ParametersCount);
                        where += " AND ParametersCount=@ParametersCount";
                    }


                    // The clauses are appended in a fixed order, and only parameter names reach
                    // the SQL text. The values always travel as parameters.
                    cmd.CommandText = SQL_QUERY_SELECT + where;
                    SqlDataReader rdr = db.Select(cmd);

                    Queries = new List<Query>();

                    // čtení záznamu
                    while (rdr.Read()) {
                        Query q = new Query();
                        q.QuerID = rdr.GetInt32(0);
                        // GetString and GetDateTime throw on NULL, so Text and Created must never
                        // be NULL in TB_Query. A NULL UsedCount reads back as Int32.MinValue, and a
                        // NULL Type as null.
                        q.Text = rdr.GetString(1);
                        q.UsedCount = Utils.SafeIntFromObj(rdr.GetValue(2));
                        q.Created = rdr.GetDateTime(3);
                        q.Type = (rdr.GetValue(4) == DBNull.Value)?null:rdr.GetString(4);
                        q.ParametersCount = rdr.GetInt32(5);
                        Queries.Add(q);
                    }

                    rdr.Close();

                }
            }
            catch (Exception exception) {
                
                // The error message lists the filter values as they were passed, so unset filters
                // show up as Int32.MinValue or as empty.
                chyba.AppendLine(string.Format("Behem volání SELECT dotazu do tabulky TB_Query doslo k neocekavane vyjimce. \n{0} \n Parametry: @QuerID: {1}, @UsedCount: {2}, @Text= {3}, @Type= {4}, @ParametersCount= {5}",
                    exception.Message,
                    QuerID,
                    UsedCount,
                    Text,
                    Type,
                    ParametersCount));
                
            }

            return chyba;
        }

        // @desc Načtení záznamu a k němu přilušenýk parametrům spojnících přes QuerParam
        // @return Chybová hláška v případě chyby
        public static StringBuilder LoadWithQueryParam(out List<Query> Queries, int QuerID = Int32.MinValue, string Text = null, DateTime? Created = null, int UsedCount = Int32.MinValue,string Type = null, int ParametersCount = Int32.MinValue) {
            StringBuilder chyba = new StringBuilder();

            // Errors from the load and from each parameter load are gathered into one text, and
            // one failing query does not stop the loop over the rest.
            StringBuilder res = Load(out Queries, QuerID,Text,Created,UsedCount,Type,ParametersCount);

            if (res.Length > 0)
                chyba.AppendLine(res.ToString());

            // Queries is null only when Load failed. In that case no parameters are loaded.
            if (Queries == null)
                return chyba;

            // načte se parametry vyhledaných dotazů
            foreach (Query q in Queries) {
                
                // Each query runs its own database round trip, so N queries cost N+1 connections
                // plus one more per parameter set.
                res = QueryParam.LoadByQueryWithParams(out q.QueryParams, Int32.MinValue, q.QuerID);
                if (res.Length > 0)
                    chyba.AppendLine(res.ToString());
                res.Clear();
            }

            return chyba;
        }


        // @desc Načtení všech dat z tabulek
        // @return Chybová hláška v případě chyby
        public static StringBuilder LoadQueryWithParamsAll(out DataTable dt) {
            // The ORDER BY in SQL_QUERY_SELECT_ALL groups the rows by query, then by parameter
            // set, then by parameter order. Rows from the LEFT JOINs can carry NULL parameter
            // columns.
            StringBuilder chyba = new StringBuilder();
            dt = new DataTable();
            try
            {
                using (Database db = new Database())
                {

                    // Connect k databázi
                    db.Connect(LBO_Query.ConnectionString);

                    // @desc Vytvoření objektu ze SQL dotazu
                    SqlCommand cmd = db.CreateCommand(SQL_QUERY_SELECT_ALL);
                    cmd.CommandType = CommandType.Text;

                    using (var da = new SqlDataAdapter(cmd))
                    {
                        da.Fill(dt);
                    }
                    db.Close();
                }
            }
            catch (Exception exception)
            {

                chyba.AppendLine(string.Format("Behem získávání dat z databáze doslo k neocekavane vyjimce. \n{0} ",
                    exception.Message));

            }

            return chyba;

        }

        // @desc ULoží záznam do tabulky v databází. Pokud je hodnota proměnné QuerID Int32.MIN, provede se insert, v opačem případě update
        // @return Chybová hláška v případě chyby
        public StringBuilder Save() {
            StringBuilder chyba = new StringBuilder();

            

            try {
                // @desc Vytvoření objektu ze SQL dotazu
             using (Database db = new Database()) {

                    // Connect k databázi
                    db.Connect(LBO_Query.ConnectionString);


                    SqlCommand cmd = db.CreateCommand("");
                    cmd.CommandType = CommandType.Text;

                    

                    // Any QuerID other than Int32.MinValue is treated as an existing row, so an ID
                    // that is not in the table updates nothing and reports no error.
                    if (QuerID != Int32.MinValue) {
                        cmd.CommandText = SQL_QUERY_UPDATE;

                        cmd.Parameters.Add(new SqlParameter("@QuerID", SqlDbType.Int));
                        cmd.Parameters["@QuerID"].Value = Utils.SafeDBInt(QuerID);
                        cmd.Parameters.Add(new SqlParameter("@Created", SqlDbType.DateTime));
                        cmd.Parameters["@Created"].Value = Utils.SafeDBDateTime(Created);
                        cmd.Parameters.Add(new SqlParameter("@UsedCount", SqlDbType.Int));
                        cmd.Parameters["@UsedCount"].Value = Utils.SafeDBInt(UsedCount);
                        // Text.Length throws when Text is null. The catch block turns that into an
                        // error message and no row is written.
                        cmd.Parameters.Add(new SqlParameter("@Text", SqlDbType.VarChar, Text.Length));
                        cmd.Parameters["@Text"].Value = Utils.SafeDBVarchar(Text);
                        // Type may be null. A size of 1 keeps the parameter size valid, and
                        // SafeDBVarchar sends DBNull.
                        cmd.Parameters.Add(new SqlParameter("@Type", SqlDbType.VarChar, Type == null ? 1 : Type.Length));
                        cmd.Parameters["@Type"].Value = Utils.SafeDBVarchar(Type);
                        cmd.Parameters.Add(new SqlParameter("@ParametersCount", SqlDbType.Int));
                        cmd.Parameters["@ParametersCount"].Value = Utils.SafeDBInt(ParametersCount);

                        db.ExecuteNonQuery(cmd);
                    }
                    else {
                        cmd.CommandText = SQL_QUERY_INSERT;

                        cmd.Parameters.Add(new SqlParameter("@QuerID", SqlDbType.Int));
                        cmd.Parameters["@QuerID"].Direction = ParameterDirection.Output;
                        cmd.Parameters.Add(new SqlParameter("@Created", SqlDbType.DateTime));
                        // An insert always stamps the current time and ignores the Created field.
                        // The field itself is not updated after the insert.
                        cmd.Parameters["@Created"].Value = Utils.SafeDBDateTime(DateTime.Now);
                        cmd.Parameters.Add(new SqlParameter("@UsedCount", SqlDbType.Int));
                        cmd.Parameters["@UsedCount"].Value = Utils.SafeDBInt(UsedCount);
                        cmd.Parameters.Add(new SqlParameter("@Text", SqlDbType.VarChar, Text.Length));
                        cmd.Parameters["@Text"].Value = Utils.SafeDBVarchar(Text);
                        cmd.Parameters.Add(new SqlParameter("@Type", SqlDbType.VarChar, Type == null ? 1 : Type.Length));
                        cmd.Parameters["@Type"].Value = Utils.SafeDBVarchar(Type);
                        cmd.Parameters.Add(new SqlParameter("@ParametersCount", SqlDbType.Int));
                        cmd.Parameters["@ParametersCount"].Value = Utils.SafeDBInt(ParametersCount);

                        db.ExecuteNonQuery(cmd);
                        // SCOPE_IDENTITY fills the output parameter. The new key must be stored
                        // here before SaveWithQueryParam passes QuerID on to its children.
                        QuerID = Utils.SafeIntFromObj(cmd.Parameters["@QuerID"].Value);
                    }

                    

                    db.Close();

                }

            }
            catch (Exception exception) {
                // The INSERT or UPDATE label is decided from QuerID after the failure, so an
                // insert that failed after the key was assigned is reported as UPDATE.
                chyba.AppendLine(string.Format("Behem volání {4} do tabulky TB_Query doslo k neocekavane vyjimce. \n{0} \n Parametry: @QuerID: {1}, @UsedCount: {2}, @Text= {3}, @Type= {5}, @ParametersCount= {6}",
                        exception.Message,
                        QuerID,
                        UsedCount,
                        Text,
                        (QuerID == Int32.MinValue) ? "INSERT" : "UPDATE",
                    Type,
                    ParametersCount));
            }

            return chyba;
        }


        // @desc ULoží záznam dotazu a k němu parametry do tabulky v databází. Pokud je hodnota proměnné QuerID Int32.MIN, provede se insert, v opačem případě update
        // @return Chybová hláška v případě chyby
        public StringBuilder SaveWithQueryParam() {
            StringBuilder chyba = new StringBuilder();
            
            // Children are saved only once this query has its key, so a failed insert leaves no
            // child without its parent.
            StringBuilder res = Save();
            if (res.Length > 0)
                chyba.AppendLine(res.ToString());

            if (QueryParams != null && QuerID != Int32.MinValue) {
                foreach (QueryParam qp in QueryParams) {
                    // Every child is relinked to this query's key before it is saved, replacing
                    // whatever QuerID it held.
                    qp.QuerID = QuerID;
                    res = qp.SaveWithParams();
                    if (res.Length > 0)
                        chyba.AppendLine(res.ToString());
                    res.Clear();
                }
            }
            return chyba;
        }

        // @desc Načtení hodnot z jiného objektu Query
        // @in q
        public void CopyFrom(Query q,bool withParams = false) {
            QuerID = q.QuerID;
            Created = q.Created;
            Text = q.Text;
            UsedCount = q.UsedCount;
            ParametersCount = q.ParametersCount;
            Type = q.Type;
            if (withParams)
                QueryParams = q.QueryParams;
        }
    }
}
