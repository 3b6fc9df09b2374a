//Trida LBO_Query funguje jako vrcholova Bussines Object pro praci s tabulkou Query

using System;
using System.Collections.Generic;
using System.Text;
using ParametrizedQuery;
using System.Data;

namespace TypicalWorkloadOnServer
{
    /// <summary>
    /// LBO_Query wraps one Query and handles the "already exists" check and the use counter before
    /// saving.
    /// </summary>
    public class LBO_Query
    {
        public Query query;

        /// <summary>
        /// Connection string of TypicalWorkloadDB from the application configuration, the database that Param reaches
        /// </summary>
        public static string ConnectionString
        {
            get { return Database.GetConnectionString(ConnectionStringType.TypicalWorkloadDB); }
        }

        public LBO_Query()
        {
            query = new Query();
        }

        /// <summary>
        /// Metoda pro provedeni save nebo update na celou strukturu dotazu i s parametrama (tedy v tabulkach TB_QUERY, TB_QUERYPARAM, TB_PARAM)
        /// </summary>
        /// <returns>Hlaseni o pripadnych chybach</returns>
        public StringBuilder SaveWithParams(bool fromImport=false)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sbTemp = null;

            //*** Nejdive si zjistim, zda je dany dotaz jiz ulozen nebo se jedna o novy
            sbTemp = Query.Load(out List<Query> queries, int.MinValue, query.Text);
            if (sbTemp.Length > 0)
            {
                sb.AppendLine(sbTemp.ToString());
            }

            // An existing row is reused only for non-import saves. An import always inserts a new
            // row, even when the same text is already stored.
            if(queries!= null && queries.Count > 0 && !fromImport)
            {
                // Pokud Load vrati neco jako exist, tak si nactu do Query stavajici dotaz z DB a provedu jeho update
                query.CopyFrom(queries[0]);
                // The counter is taken from the stored row, so a query used 3 times is saved with
                // 4; a count stored as NULL counts as 0.
                query.UsedCount = Math.Max(queries[0].UsedCount, 0)+1;
                sbTemp = query.SaveWithQueryParam();
                if (sbTemp.Length > 0)
                {
                    sb.AppendLine(sbTemp.ToString());
                }
            }
            else
            {
                //Pokud nevrati nic, tak zcela jednoduse proivedu novej insert
                if (!fromImport)
                {
                    // A new non-import query starts at 1. An import keeps whatever UsedCount was
                    // set on the object, and int.MinValue is stored as NULL.
                    query.UsedCount = 1;
                }
                sbTemp = query.SaveWithQueryParam();
                if (sbTemp.Length > 0)
                {
                    sb.AppendLine(sbTemp.ToString());
                }
            }

            return sb;
        }

        /// <summary>
        /// Metoda pro provedeni load dotazu do tabulek TB_Query, TB_QueryParam a TB_Param pro vsechny zaznamy
        /// </summary>
        /// <param name="dt">DataTable, sem se ulozi nactena data, direction je out</param>
        /// <returns>Hlaseni o pripadnych chybach</returns>
        public StringBuilder LoadQueryWithParamsAll(out DataTable dt)
        {
            return Query.LoadQueryWithParamsAll(out dt);
        }
    }
}
