/*
 * Checks that ParametrizedSql turns SQL Server statements that differ only in literal values,
 * spacing, select-list order and aliases into one text, with the literals collected as @VARn
 * parameters. Normalize runs the steps in order: parse, replace literals, reparse the prepared
 * text with the column metadata callback, and put the reparsed statement back. It then renames
 * table aliases to T0, T1 and so on, and upper-cases the pretty text.
 */
using System.Collections.Generic;
using gudusoft.gsqlparser;
using ParametrizedQuery;
using Xunit;

namespace WorkloadTests
{
    public class ParametrizedSqlTests
    {
        /// <summary>
        /// Runs once before any test, filling the shared TableDict so the columns of Orders and
        /// Customers are known when a statement is reparsed.
        /// </summary>
        static ParametrizedSqlTests()
        {
            ParametrizedSql.TableDict.AddTableWithColumns("Orders", new List<string> { "id", "name", "total", "customer_id" });
            ParametrizedSql.TableDict.AddTableWithColumns("Customers", new List<string> { "id", "name" });
        }

        /// <summary>
        /// Drives ParametrizedSql as PG_WorkLoad does, with the tables' columns already known.
        /// </summary>
        static ParametrizedSql Normalize(string sql, out string text)
        {
            TGSqlParser parser = new TGSqlParser(TDbVendor.DbVMssql);
            parser.SqlText.Text = sql;
            Assert.Equal(0, parser.Parse());
            List<string> tables = new List<string>();
            ParametrizedSql statement = new ParametrizedSql(parser.SqlStatements[0]);
            statement.MakeSqlParametrized(ref tables);
            TGSqlParser converter = new TGSqlParser(TDbVendor.DbVMssql);
            converter.SqlText.Text = statement.SqlStmtParametrized.PreparedSqlText;
            converter.OnMetaDatabaseTableColumn += new TOnMetaDatabaseTableColumn(statement.metadataTableColumn);
            Assert.Equal(0, converter.Parse());
            statement.SqlStmtParametrized = converter.SqlStatements[0];
            statement.MakeTableAliasNormalized();
            text = statement.SqlStmtParametrized.PrettySql.ToUpper();
            return statement;
        }

        [Fact]
        public void SameStatementWithOtherValuesSpacingAndAliasGivesOneText()
        {
            ParametrizedSql first = Normalize("select b, a from Orders o where o.id = 5 and o.name = 'x'", out string firstText);
            ParametrizedSql second = Normalize("SELECT a,b FROM   Orders x\nWHERE x.id=7 AND x.name='y'", out string secondText);

            // The select list is reordered, so b, a becomes A, B. The @VAR numbers and Parameters
            // keep the order of the literals in the source.
            Assert.Equal("SELECT T0.A, T0.B FROM ORDERS T0 WHERE T0.ID = @VAR1 AND T0.NAME = @VAR2", firstText);
            Assert.Equal(firstText, secondText);
            Assert.Equal(new[] { "5", "'x'" }, first.Parameters);
            Assert.Equal(new[] { "7", "'y'" }, second.Parameters);
            Assert.Equal("dql", first.SqlType);
        }

        [Fact]
        public void UnqualifiedColumnsGoToTheTableThatHasThem()
        {
            Normalize("SELECT name, total FROM Customers JOIN Orders ON Customers.id = Orders.customer_id WHERE total > 100", out string text);

            // name exists in both tables and is bound to T0, which is Customers, the first table
            // in FROM. total exists only in Orders, so it goes to T1.
            Assert.Equal("SELECT T0.NAME, T1.TOTAL FROM CUSTOMERS T0 JOIN ORDERS T1 ON T0.ID = T1.CUSTOMER_ID WHERE T1.TOTAL > @VAR1", text);
        }

        [Fact]
        public void OrConditionsAndSubqueriesAreOrderedInside()
        {
            Normalize("SELECT id FROM Orders WHERE total > (SELECT MAX(total) FROM Orders WHERE name = 'b' AND id = 1) OR name = 'a' AND id = 2", out string text);

            // @VAR numbers follow source order, with the subquery's literals first: 'b' is @VAR1
            // and 1 is @VAR2. Terms inside each AND and each OR are then reordered, and the
            // expected texts match alphabetical order of the terms, such as T0.ID before T0.TOTAL
            // and @VAR2 before @VAR5.
            Assert.Equal("SELECT T0.ID FROM ORDERS T0 WHERE T0.ID = @VAR4 AND T0.NAME = @VAR3 OR " +
                         "T0.TOTAL > (SELECT MAX (T1.TOTAL) FROM ORDERS T1 WHERE T1.ID = @VAR2 AND T1.NAME = @VAR1)", text);

            Normalize("SELECT id FROM Orders WHERE name = 'a' AND id = 1 OR total = 3 AND customer_id = 4 OR id = 9", out text);

            Assert.Equal("SELECT T0.ID FROM ORDERS T0 WHERE T0.CUSTOMER_ID = @VAR4 AND T0.TOTAL = @VAR3 OR " +
                         "T0.ID = @VAR2 AND T0.NAME = @VAR1 OR T0.ID = @VAR5", text);
        }

        [Fact]
        public void SyntaxErrorIsToldWithItsPlace()
        {
            TGSqlParser parser = new TGSqlParser(TDbVendor.DbVMssql);
            parser.SqlText.Text = "SELECT FROM WHERE";

            Assert.NotEqual(0, parser.Parse());
            // Column 8 is where FROM starts in "SELECT FROM WHERE", counting from 1.
            Assert.Contains("line 1, column 8", parser.ErrorMessages);
        }

        [Theory]
        [InlineData("SELECT id FROM Orders WHERE id IN (1, 2, 3)", "SELECT T0.ID FROM ORDERS T0 WHERE T0.ID IN (@VAR1)", "1,2,3", 1)]
        [InlineData("SELECT TOP 5 id FROM Orders", "SELECT TOP (@VAR1) T0.ID FROM ORDERS T0", "5", 1)]
        [InlineData("SELECT TOP (5) id FROM Orders", "SELECT TOP (@VAR1) T0.ID FROM ORDERS T0", "5", 1)]
        [InlineData("SELECT id FROM Orders WHERE total = -5", "SELECT T0.ID FROM ORDERS T0 WHERE T0.TOTAL = @VAR1", " -5", 1)]
        [InlineData("SELECT id FROM Orders WHERE total = 5 - 3", "SELECT T0.ID FROM ORDERS T0 WHERE T0.TOTAL = @VAR1 - @VAR2", "5|3", 2)]
        [InlineData("SELECT id FROM Orders WHERE (total - 5) - 3 > 0", "SELECT T0.ID FROM ORDERS T0 WHERE (T0.TOTAL - @VAR1) - @VAR2 > @VAR3", "5|3|0", 3)]
        [InlineData("SELECT id FROM Orders WHERE name = NULL AND id = 5", "SELECT T0.ID FROM ORDERS T0 WHERE T0.ID = @VAR2 AND T0.NAME = @VAR1", "NULL|5", 2)]
        [InlineData("SELECT id FROM Orders WHERE name IS NULL", "SELECT T0.ID FROM ORDERS T0 WHERE T0.NAME IS NULL", "", 0)]
        [InlineData("SELECT CAST(total AS varchar(10)) FROM Orders WHERE id = 1", "SELECT CAST (T0.TOTAL AS VARCHAR (10)) FROM ORDERS T0 WHERE T0.ID = @VAR1", "1", 1)]
        public void LiteralsBecomeParametersByTheRules(string sql, string expected, string parameters, int count)
        {
            ParametrizedSql statement = Normalize(sql, out string text);

            Assert.Equal(expected, text);
            Assert.Equal(parameters, string.Join("|", statement.Parameters));
            Assert.Equal(count, statement.RealParametersCount);
        }
    }
}
