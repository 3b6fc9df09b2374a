using ParametrizedQuery;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using TypicalWorkloadOnServer;


namespace WorkLoadAddin {
    // @desc Třída reprezentuje tabulkou TB_QueryParam v datové struktuře řádek tabulky jako objekt
    public class QueryParam {

        // @desc Klíč v tabulce
        public int QuerParID;

        // @desc Klíč z tabulky TB_Query
        public int QuerID;

        // @desc Datum vytvoření záznamu v tabulce
        public DateTime Created;

        // @desc Hodnoty parametrů z tabulkyTB_Param 
        public List<Param> Params;

        // @desc SQL dotaz pro načtení v databázi
        const string SQL_QUERY_PARAM_SELECT = "SELECT QuerParID,QuerID,Created FROM TB_QueryParam WHERE 1=1 ";

        // @desc SQL dotaz pro vložení v databázi
        const string SQL_QUERY_PARAM_INSERT = "INSERT INTO TB_QueryParam (QuerID,Created) VALUES(@QuerID,@Created)  SET @QuerParID = SCOPE_IDENTITY();";

        // @desc SQL dotaz pro update v databázi
        const string SQL_QUERY_PARAM_UPDATE = "UPDATE TB_QueryParam SET QuerID=@QuerID,Created=@Created WHERE QuerParID=@QuerParId";


        public QueryParam() {

            // @desc Při inicizalizaci objektu se všechny proměnné nastaví na výchozí hodnotu
            QuerParID = Int32.MinValue;
            QuerID  = Int32.MinValue;
            Created = DateTime.MinValue;
            Params = new List<Param>();

        }


        // @desc Načtení hodnot z tabulky TB_QueryParam podle QuerID
        //       Všechny paramatery jsou nepovinné, v dotazu jsou přítomné pouze parametry,
        //       které byli nastaveny na hodnotu jinou než výchozí 
        // @out queryParams
        public static StringBuilder LoadByQuery(out List<QueryParam> queryParams, int QuerParID = Int32.MinValue, int QuerID = Int32.MinValue, DateTime? Created = null) {
            StringBuilder chyba = new StringBuilder();

            // queryParams stays null only when the load fails. No matching rows gives an empty
            // list.
            queryParams = null;
            
            string where = "";

            try {
                using (Database db = new Database()) {

                    // Connect k databázi
                    db.Connect(LBO_Query.ConnectionString);

                    // @desc Vytvoření objektu ze SQL dotazu
                    SqlCommand cmd = db.CreateCommand(SQL_QUERY_PARAM_SELECT);
                    cmd.CommandType = CommandType.Text;


                    if(QuerParID != Int32.MinValue) {
                        cmd.Parameters.Add(new SqlParameter("@QuerParID", SqlDbType.Int));
                        cmd.Parameters["@QuerParID"].Value = Utils.SafeDBInt(QuerParID);
                        where += " AND QuerParID=@QuerParID";
                    }
                    if (QuerID != Int32.MinValue) {
                        cmd.Parameters.Add(new SqlParameter("@QuerID", SqlDbType.Int));
                        cmd.Parameters["@QuerID"].Value = Utils.SafeDBInt(QuerID);
                        where += " AND QuerID=@QuerID";
                    }
                    if (Created != null) {
                        cmd.Parameters.Add(new SqlParameter("@Created", SqlDbType.DateTime));
                        cmd.Parameters["@Created"].Value = Utils.SafeDBDateTime(Created);
                        where += " AND Created=@Created";
                    }


                    // The command is created with the base SELECT, but the text is replaced here
                    // with the base plus the optional clauses.
                    cmd.CommandText = SQL_QUERY_PARAM_SELECT + where;
                    SqlDataReader rdr = db.Select(cmd);

                    queryParams = new List<QueryParam>();

                    // čtení záznamu
                    while (rdr.Read()) {
                        QueryParam qp = new QueryParam();
                        qp.QuerParID = rdr.GetInt32(0);
                        qp.QuerID = rdr.GetInt32(1);
                        // A NULL Created column throws here, because this Created field is not
                        // nullable.
                        qp.Created = rdr.GetDateTime(2);
                        queryParams.Add(qp);
                    }

                    rdr.Close();

                }
            }
            catch (Exception exception) {
                
                chyba.AppendLine(string.Format("Behem volání SELECT do tabulky TB_QueryParam doslo k neocekavane vyjimce. \n{0} \n Parametry: @QuerParID: {1},@QuerID: {2}, @Created: {3}",
                    exception.Message,
                    QuerParID,
                    QuerID,
                    Created));
                
            }

            return chyba;
        }

        // @desc Načtení záznamu a k němu přilušenýk parametrům 
        // @return Chybová hláška v případě chyby
        public static StringBuilder LoadByQueryWithParams(out List<QueryParam> queryParams, int QuerParID = Int32.MinValue, int QuerID = Int32.MinValue, DateTime? Created = null) {
            StringBuilder chyba = new StringBuilder();

            StringBuilder res = QueryParam.LoadByQuery(out queryParams,QuerParID,QuerID,Created);

            if (res.Length > 0)
                chyba.AppendLine(res.ToString());

            if (queryParams == null)
                return chyba;

            // načte se parametry vyhledaných dotazů
            foreach (QueryParam qp in queryParams) {
                // Parameter values are loaded per set, one query for each QuerParID.
                res = Param.LoadByQueryParam(out qp.Params, Int32.MinValue, qp.QuerParID);
                if (res.Length > 0)
                    chyba.AppendLine(res.ToString());
                res.Clear();
            }

            return chyba;
        }

        // @desc ULoží záznam do tabulky v databází. Pokud je hodnota proměnné QuerParID Int32.MIN, provede se insert, v opačem případě update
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

                    // An update sends Created back, so it keeps the time of the first save; an
                    // insert keeps the time it stamps in Created.
                    if (QuerParID != Int32.MinValue) {
                        cmd.CommandText = SQL_QUERY_PARAM_UPDATE;

                        cmd.Parameters.Add(new SqlParameter("@QuerParID", SqlDbType.Int));
                        cmd.Parameters["@QuerParID"].Value = Utils.SafeDBInt(QuerParID);
                        cmd.Parameters.Add(new SqlParameter("@QuerID", SqlDbType.Int));
                        cmd.Parameters["@QuerID"].Value = Utils.SafeDBInt(QuerID);
                        cmd.Parameters.Add(new SqlParameter("@Created", SqlDbType.DateTime));
                        cmd.Parameters["@Created"].Value = Utils.SafeDBDateTime(Created);

                        db.ExecuteNonQuery(cmd);
                    }
                    else {
                        cmd.CommandText = SQL_QUERY_PARAM_INSERT;

                        cmd.Parameters.Add(new SqlParameter("@QuerParID", SqlDbType.Int));
                        cmd.Parameters["@QuerParID"].Direction = ParameterDirection.Output; 
                        cmd.Parameters.Add(new SqlParameter("@QuerID", SqlDbType.Int));
                        cmd.Parameters["@QuerID"].Value = Utils.SafeDBInt(QuerID);
                        cmd.Parameters.Add(new SqlParameter("@Created", SqlDbType.DateTime));
                        Created = DateTime.Now;
                        cmd.Parameters["@Created"].Value = Utils.SafeDBDateTime(Created);

                        db.ExecuteNonQuery(cmd);

                        // The new key must be set before SaveWithParams copies it into each Param.
                        // A NULL identity comes back as Int32.MinValue.
                        QuerParID = Utils.SafeIntFromObj(cmd.Parameters["@QuerParID"].Value);
                    }

                    db.Close();

                }

            }
            catch (Exception exception) {
                chyba.AppendLine(string.Format("Behem volání {3} do tabulky TB_QueryParam doslo k neocekavane vyjimce. \n{0} \n Parametry: @QuerParID: {1},@QuerID: {2}",
                        exception.Message,
                        QuerParID,
                        QuerID,
                        (QuerParID == Int32.MinValue) ? "INSERT" : "UPDATE"
                     ));
            }

            return chyba;
        }

        // @desc ULoží záznam a k němu parametry do tabulky v databází. Pokud je hodnota proměnné QuerParID Int32.MIN, provede se insert, v opačem případě update
        // @return Chybová hláška v případě chyby
        public StringBuilder SaveWithParams() {
            StringBuilder chyba = new StringBuilder();
            
            // Params are saved only once this record has its key, each relinked to that QuerParID.
            StringBuilder res = Save();
            if (res.Length > 0)
                chyba.AppendLine(res.ToString());

            if (Params != null && QuerParID != Int32.MinValue) {
                foreach (Param p in Params) {
                    p.QuerParID = QuerParID;
                    res = p.Save();
                    if (res.Length > 0)
                        chyba.AppendLine(res.ToString());
                    res.Clear();
                }
            }


            return chyba;
        }


    }
}
