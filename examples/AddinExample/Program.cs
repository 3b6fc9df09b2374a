// Example of the add-in's data layer: saves a query with one group of two values, saves it again
// after a change, loads it back and puts the loaded values into an XmlQueryRecord.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using TypicalWorkloadOnServer;
using WorkLoadAddin;

namespace AddinExample
{
    /// <summary>
    /// Walks one query through a save, a load, a second save and two more kinds of load, and prints
    /// the error text of each data call through Report. The QuerID read after the first save is the
    /// key for the next two loads, and the original query's text is the key for the load with
    /// values, so the steps must run in this order. Exit code 1 means the first load found nothing,
    /// and 0 means the walk reached the end.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // ParametersCount 2 agrees with the two values added to the group below.
            WorkLoadAddin.Query query = new WorkLoadAddin.Query { Text = "SELECT T0.ID FROM ORDERS T0 WHERE T0.ID = @VAR1 AND T0.NAME = @VAR2", UsedCount = 1, ParametersCount = 2, Type = "dql" };
            WorkLoadAddin.QueryParam group = new WorkLoadAddin.QueryParam();
            group.Params.Add(new Param { Value = "5", Order = 1 });
            group.Params.Add(new Param { Value = "'x'", Order = 2 });
            query.QueryParams.Add(group);
            Report("save", query.SaveWithQueryParam());
            Console.WriteLine("saved QuerID {0}", query.QuerID);

            Report("load", WorkLoadAddin.Query.Load(out List<WorkLoadAddin.Query> loaded, query.QuerID));
            if (loaded == null || loaded.Count == 0)
            {
                return 1;
            }
            WorkLoadAddin.Query stored = loaded[0];
            // The raised count, 2 after the first save's 1, is the change the second save carries.
            stored.UsedCount++;
            Report("save again", stored.SaveWithQueryParam());

            Report("load", WorkLoadAddin.Query.Load(out loaded, query.QuerID));
            foreach (WorkLoadAddin.Query q in loaded)
            {
                Console.WriteLine("loaded {0}: {1} used {2}, {3} parameters, {4}", q.QuerID, q.Text, q.UsedCount, q.ParametersCount, q.Type);
            }

            Report("load with values", WorkLoadAddin.Query.LoadWithQueryParam(out loaded, Text: query.Text));
            XmlQueryRecord record = null;
            foreach (WorkLoadAddin.Query q in loaded)
            {
                record = new XmlQueryRecord(q.QuerID, q.Text, q.UsedCount, q.ParametersCount, q.Type);
                Console.WriteLine("query {0} with its values:", q.QuerID);
                foreach (WorkLoadAddin.QueryParam qp in q.QueryParams)
                {
                    // Sorting by Order gives the values in parameter order however the load
                    // returned them, so this group prints 5 then 'x'.
                    List<string> values = qp.Params.OrderBy(p => p.Order).Select(p => p.Value).ToList();
                    Console.WriteLine("  group {0}: {1}", qp.QuerParID, string.Join(", ", values));
                    record.Parameters.Add(values);
                }
            }
            // The first list is the group saved at the start, and the second matches no value
            // saved here.
            Console.WriteLine("values 5, 'x' recorded: {0}", record.IsListOfValExists(new List<string> { "5", "'x'" }));
            Console.WriteLine("values 6, 'y' recorded: {0}", record.IsListOfValExists(new List<string> { "6", "'y'" }));

            Report("load all", WorkLoadAddin.Query.LoadQueryWithParamsAll(out DataTable all));
            foreach (DataRow row in all.Rows)
            {
                Console.WriteLine("  row: {0}", string.Join(" | ", row.ItemArray));
            }
            return 0;
        }

        /// <summary>
        /// An empty builder means the step reported no error text.
        /// </summary>
        static void Report(string step, System.Text.StringBuilder errors)
        {
            Console.WriteLine(errors.Length == 0 ? step + ": ok" : step + ": " + errors);
        }
    }
}
