/*
 * Runs the add-in's Query model against TypicalWorkloadDB through the shared fixture. A query with
 * one parameter group is saved, loaded by its QuerID, changed and saved again, and then found by
 * text along with its values. The tests expect each save or load to return an empty StringBuilder
 * on success and the error text on failure.
 */
using System.Collections.Generic;
using System.Linq;
using TypicalWorkloadOnServer;
using Xunit;

namespace WorkloadTests
{
    [Collection("stand-in")]
    public class AddinTests
    {
        [Fact]
        public void AddinQuerySavesUpdatesAndLoadsBack()
        {
            WorkLoadAddin.Query query = new WorkLoadAddin.Query { Text = "SELECT T0.A FROM ADDIN T0 WHERE T0.A = @VAR1 AND T0.B = @VAR2", UsedCount = 1, ParametersCount = 2, Type = "dql" };
            WorkLoadAddin.QueryParam group = new WorkLoadAddin.QueryParam();
            group.Params.Add(new Param { Value = "5", Order = 1 });
            group.Params.Add(new Param { Value = "'x'", Order = 2 });
            query.QueryParams.Add(group);
            Assert.Equal("", query.SaveWithQueryParam().ToString());

            // The QuerID read after the first save is the key for this load. Saving the loaded
            // copy with UsedCount 3 is expected to update that same row, because the text lookup
            // below finds a single row.
            WorkLoadAddin.Query.Load(out List<WorkLoadAddin.Query> loaded, query.QuerID);
            loaded[0].UsedCount = 3;
            Assert.Equal("", loaded[0].SaveWithQueryParam().ToString());

            Assert.Equal("", WorkLoadAddin.Query.LoadWithQueryParam(out loaded, Text: query.Text).ToString());
            WorkLoadAddin.Query back = Assert.Single(loaded);
            Assert.Equal((query.QuerID, 3), (back.QuerID, back.UsedCount));
            Assert.Equal(new[] { "5", "'x'" }, Assert.Single(back.QueryParams).Params.Select(p => p.Value));
        }

        [Fact]
        public void QuerySavedWithoutCountLoadsAndCountsOnServer()
        {
            WorkLoadAddin.Query query = new WorkLoadAddin.Query { Text = "SELECT T0.A FROM UNCOUNTED T0" };
            Assert.Equal("", query.Save().ToString());

            Assert.Equal("", WorkLoadAddin.Query.Load(out List<WorkLoadAddin.Query> loaded, query.QuerID).ToString());
            // A query saved without setting UsedCount comes back with int.MinValue. The
            // server-side LBO_Query save of the same text then leaves the stored count at 1.
            Assert.Equal(int.MinValue, Assert.Single(loaded).UsedCount);
            Assert.Equal("", new LBO_Query { query = new Query { Text = query.Text } }.SaveWithParams().ToString());
            Query.Load(out List<Query> counted, query.QuerID);
            Assert.Equal(1, Assert.Single(counted).UsedCount);
        }

        [Fact]
        public void AddinQueryWhoseInsertFailsSavesNoGroup()
        {
            WorkLoadAddin.Query query = new WorkLoadAddin.Query();
            query.QueryParams.Add(new WorkLoadAddin.QueryParam());
            // The TB_QueryParam count is taken first. A query with no Text fails its insert with a
            // message naming INSERT, and the unchanged count shows that no parameter group was
            // written for it.
            object before = StandInFixture.Scalar("SELECT COUNT(*) FROM TB_QueryParam");

            Assert.Contains("INSERT", query.SaveWithQueryParam().ToString());

            Assert.Equal(before, StandInFixture.Scalar("SELECT COUNT(*) FROM TB_QueryParam"));
        }
    }
}
