/*
 * Tests the server-side data layer against the fixture's TypicalWorkloadDB and TableDefinitionDB.
 * It covers saving and loading queries with their groups, counting repeated texts through
 * LBO_Query, deleting a parameter, reading table columns, passing null text, committing or rolling
 * back a transaction, and reporting a missing table. Rows stay in the database between tests, so
 * each test uses its own query text, and the Assert.Single checks depend on that.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using ParametrizedQuery;
using TypicalWorkloadOnServer;
using Xunit;

namespace WorkloadTests
{
    [Collection("stand-in")]
    public class DataLayerTests
    {
        /// <summary>
        /// Builds a dql query with one group, numbering Order from 1 in argument order.
        /// ParametersCount is set to the number of values, so NewQuery(t, "5", "'x'") gives ("5",
        /// 1) and ("'x'", 2).
        /// </summary>
        static Query NewQuery(string text, params string[] values)
        {
            Query query = new Query { Text = text, ParametersCount = values.Length, Type = "dql" };
            QueryParam group = new QueryParam();
            for (int i = 0; i < values.Length; i++)
            {
                group.Params.Add(new Param { Value = values[i], Order = i + 1 });
            }
            query.QueryParams.Add(group);
            return query;
        }

        [Fact]
        public void QuerySavedWithItsValuesLoadsBackInOrder()
        {
            Query query = NewQuery("SELECT T0.A FROM SAVE_AND_LOAD T0 WHERE T0.A = @VAR1 AND T0.B = @VAR2", "5", "'x'");
            query.UsedCount = 1;
            Assert.Equal("", query.SaveWithQueryParam().ToString());

            Assert.Equal("", Query.LoadWithQueryParam(out List<Query> loaded, Text: query.Text).ToString());
            Query back = Assert.Single(loaded);
            Assert.Equal(query.QuerID, back.QuerID);
            Assert.Equal(2, back.ParametersCount);
            Assert.Equal(new[] { "5", "'x'" }, Assert.Single(back.QueryParams).Params.Select(p => p.Value));
            // The values and their Order numbers must both come back in the order they were saved.
            Assert.Equal(new[] { 1, 2 }, back.QueryParams[0].Params.Select(p => p.Order));
        }

        [Fact]
        public void QueryWhoseInsertFailsSavesNoGroup()
        {
            object before = StandInFixture.Scalar("SELECT COUNT(*) FROM TB_QueryParam");

            // A null Text makes the insert fail with a message naming INSERT. The unchanged
            // TB_QueryParam count shows that no group was written for it.
            Assert.Contains("INSERT", NewQuery(null, "1").SaveWithQueryParam().ToString());

            Assert.Equal(before, StandInFixture.Scalar("SELECT COUNT(*) FROM TB_QueryParam"));
        }

        [Fact]
        public void SavingOneTextTwiceCountsItAndImportAddsARow()
        {
            const string text = "SELECT T0.A FROM COUNTED T0 WHERE T0.A = @VAR1";
            LBO_Query first = new LBO_Query { query = NewQuery(text, "1") };
            LBO_Query second = new LBO_Query { query = NewQuery(text, "2") };
            // Two LBO_Query saves of one text are expected to share one row with UsedCount 2. Each
            // save's values are kept as a separate group, in save order.
            Assert.Equal("", first.SaveWithParams().ToString());
            Assert.Equal("", second.SaveWithParams().ToString());

            Query.LoadWithQueryParam(out List<Query> loaded, Text: text);
            Query row = Assert.Single(loaded);
            Assert.Equal(2, row.UsedCount);
            Assert.Equal(new[] { "1", "2" }, row.QueryParams.Select(g => g.Params.Single().Value));

            LBO_Query imported = new LBO_Query { query = NewQuery(text, "3") };
            imported.query.UsedCount = 7;
            // Passing true stores the imported query as a new row that keeps its own UsedCount of
            // 7, so the text now has counts 2 and 7.
            Assert.Equal("", imported.SaveWithParams(true).ToString());
            Query.Load(out loaded, Text: text);
            Assert.Equal(new[] { 2, 7 }, loaded.Select(q => q.UsedCount));

            // One DataTable row per parameter group is expected: two groups from the counted row
            // plus one from the imported row make 3. The filter expression is built by
            // concatenation and relies on the text holding no single quote.
            Assert.Equal("", new LBO_Query().LoadQueryWithParamsAll(out DataTable all).ToString());
            Assert.Equal(3, all.Select("Text = '" + text + "'").Length);
        }

        [Fact]
        public void DeletedParamIsGone()
        {
            Query query = NewQuery("SELECT T0.A FROM DELETED T0 WHERE T0.A = @VAR1", "9");
            query.UsedCount = 1;
            query.SaveWithQueryParam();
            Param param = query.QueryParams[0].Params[0];

            Assert.Equal("", param.Delete().ToString());
            Param.LoadByQueryParam(out List<Param> left, param.ParID);
            Assert.Empty(left);
        }

        [Fact]
        public void TableColumnsComeFromTableDefinitionDB()
        {
            // Columns come back in the order TableDefinitionDB lists them. An unknown table gives
            // an empty list together with an empty message, not an error.
            Assert.Equal("", new TableColumnsDB().GetTableColumns("Orders", out List<string> columns).ToString());
            Assert.Equal(new[] { "id", "name", "total", "customer_id" }, columns);

            Assert.Equal("", new TableColumnsDB().GetTableColumns("NoSuchTable", out columns).ToString());
            Assert.Empty(columns);
        }

        [Fact]
        public void NullTextSurvivesARoundTrip()
        {
            // A null passed through SafeDBVarchar is sent as a parameter and selected back, and
            // both Utils classes must turn the result into null again.
            object back = StandInFixture.Scalar("SELECT @Text", ("@Text", Utils.SafeDBVarchar(null)));

            Assert.Null(Utils.SafeStringFromObj(back));
            Assert.Null(WorkLoadAddin.Utils.SafeStringFromObj(back));
        }

        static int Insert(Database db, string text)
        {
            SqlCommand command = db.CreateCommand("INSERT INTO TB_Query(Text, UsedCount) VALUES(@Text, 1)");
            command.Parameters.Add(new SqlParameter("@Text", SqlDbType.VarChar, text.Length) { Value = text });
            return db.ExecuteNonQuery(command);
        }

        [Fact]
        public void TransactionKeepsOrDropsItsInserts()
        {
            // Each Database has its own connection and transaction. The first ends with
            // EndTransaction and the second with Rollback, so both KEPT rows stay and neither
            // DROPPED row does. Convert.ToInt64 keeps the check independent of the integer type
            // COUNT(*) returns.
            using (Database db = new Database())
            {
                db.Connect(ConnectionStringType.TypicalWorkloadDB);
                db.BeginTransaction();
                Insert(db, "KEPT");
                Insert(db, "KEPT");
                db.EndTransaction();
            }
            using (Database db = new Database())
            {
                db.Connect(ConnectionStringType.TypicalWorkloadDB);
                db.BeginTransaction();
                Insert(db, "DROPPED");
                Insert(db, "DROPPED");
                db.Rollback();
            }

            Assert.Equal(2L, Convert.ToInt64(StandInFixture.Scalar("SELECT COUNT(*) FROM TB_Query WHERE Text = 'KEPT'")));
            Assert.Equal(0L, Convert.ToInt64(StandInFixture.Scalar("SELECT COUNT(*) FROM TB_Query WHERE Text = 'DROPPED'")));
        }

        [Fact]
        public void MissingTableIsReportedNotThrown()
        {
            // Both Load methods must return a null list and a message containing "no such table",
            // and the server one must also name TB_Query. The finally block reruns the schema
            // script so later tests in the collection find the tables again.
            StandInFixture.Scalar("DROP TABLE TB_Param; DROP TABLE TB_QueryParam; DROP TABLE TB_Query;");
            try
            {
                StringBuilder server = Query.Load(out List<Query> queries, Text: "X");
                StringBuilder addin = WorkLoadAddin.Query.Load(out List<WorkLoadAddin.Query> addinQueries, Text: "X");

                Assert.Null(queries);
                Assert.Contains("TB_Query", server.ToString());
                Assert.Contains("no such table", server.ToString());
                Assert.Null(addinQueries);
                Assert.Contains("no such table", addin.ToString());
            }
            finally
            {
                StandInFixture.Scalar(StandInFixture.Schema);
            }
        }
    }
}
