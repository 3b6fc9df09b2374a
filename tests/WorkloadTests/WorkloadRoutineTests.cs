/*
 * Runs PG_WorkLoad end to end against the fixture's database. Two forms of one statement are
 * stored as a single normalized query with UsedCount 2 and one parameter group each. A statement
 * with a syntax error is reported through the error text and stores nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TypicalWorkloadOnServer;
using Xunit;

namespace WorkloadTests
{
    [Collection("stand-in")]
    public class WorkloadRoutineTests
    {
        [Fact]
        public void WorkLoadStoresTheNormalizedStatementAndCountsRepeats()
        {
            // The error output holds "sucess" when the statement was stored.
            UserDefinedCalls.PG_WorkLoad("select b, a from Orders o where o.id = 5 and o.name = 'x' and o.total = 1", out string error);
            Assert.Equal("sucess", error);
            UserDefinedCalls.PG_WorkLoad("SELECT a,b FROM Orders x\nWHERE x.id=7 AND x.name='y' AND x.total=2", out error);
            Assert.Equal("sucess", error);

            Query.LoadWithQueryParam(out List<Query> queries, Text: "SELECT T0.A, T0.B FROM ORDERS T0 WHERE T0.ID = @VAR1 AND T0.NAME = @VAR2 AND T0.TOTAL = @VAR3");
            Query query = Assert.Single(queries);
            Assert.Equal(("dql", 3, 2), (query.Type, query.ParametersCount, query.UsedCount));
            // Values are sorted by Order so the check does not depend on the order Params come
            // back in.
            Assert.Equal(new[] { "5|'x'|1", "7|'y'|2" },
                query.QueryParams.Select(g => string.Join("|", g.Params.OrderBy(p => p.Order).Select(p => p.Value))));
        }

        [Fact]
        public void WorkLoadWithSyntaxErrorStoresNothing()
        {
            object before = StandInFixture.Scalar("SELECT COUNT(*) FROM TB_Query");

            UserDefinedCalls.PG_WorkLoad("SELECT FROM WHERE", out string error);

            Assert.Contains("Incorrect syntax near 'FROM'", error);
            Assert.Equal(before, StandInFixture.Scalar("SELECT COUNT(*) FROM TB_Query"));
        }
    }
}
