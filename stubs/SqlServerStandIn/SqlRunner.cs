// Part of the SQL Server stand-in: runs T-SQL batches on one SQLite catalog. ScriptDom parts a batch
// into statements; each is run on SQLite with these changes of T-SQL: variables match without
// regard to case, SET @v = expression assigns, SCOPE_IDENTITY() is last_insert_rowid(),
// INFORMATION_SCHEMA.COLUMNS lists the catalog's tables, and CREATE TABLE's INT IDENTITY becomes
// SQLite's INTEGER row id, (MAX) is dropped and character columns compare without case.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using Sd = Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlServerStandIn
{
    /// <summary>
    /// Each SqlRunner keeps one open SQLite connection for one catalog. A batch can use only the
    /// variables the client sent as RPC parameters, because DECLARE has no branch of its own and
    /// goes to SQLite as plain text.
    /// </summary>
    public sealed class SqlRunner : IDisposable
    {
        public class Variable
        {
            public string Name;
            public bool Output;
            public ColumnKind Kind;
            public object Value;
        }

        /// <summary>
        /// Gives only five columns and puts every table in schema dbo, whereas SQL Server's
        /// INFORMATION_SCHEMA.COLUMNS also lists each column's type, length and nullability.
        /// </summary>
        const string InformationSchemaColumns =
            "(SELECT db_name() AS TABLE_CATALOG, 'dbo' AS TABLE_SCHEMA, m.name COLLATE NOCASE AS TABLE_NAME, " +
            "p.name COLLATE NOCASE AS COLUMN_NAME, p.cid + 1 AS ORDINAL_POSITION " +
            "FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type = 'table')";
        static readonly string[] CharacterTypes = { "CHAR", "VARCHAR", "NCHAR", "NVARCHAR" };
        readonly SqliteConnection mConnection;
        bool mInTransaction;

        public static string FileOf(string folder, string catalog)
        {
            return Path.Combine(folder, catalog + ".db");
        }

        public SqlRunner(string folder, string catalog)
        {
            mConnection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = FileOf(folder, catalog) }.ToString());
            mConnection.Open();
            mConnection.CreateFunction("db_name", () => catalog);
            Execute("PRAGMA journal_mode = WAL; PRAGMA foreign_keys = ON;");
        }

        void Execute(string sql)
        {
            using (SqliteCommand command = mConnection.CreateCommand())
            {
                command.CommandText = sql;
                command.ExecuteNonQuery();
            }
        }

        public void Begin()
        {
            Execute("BEGIN");
            mInTransaction = true;
        }

        public void Commit()
        {
            Execute("COMMIT");
            mInTransaction = false;
        }

        public void Rollback()
        {
            if (mInTransaction)
            {
                Execute("ROLLBACK");
                mInTransaction = false;
            }
        }

        public void Dispose()
        {
            mConnection.Dispose();
        }

        /// <summary>
        /// Runs the batch and writes its results, each statement closed by DONE (DONEINPROC inside
        /// a procedure). A batch ends with a final DONE; a procedure's caller ends it. An error
        /// stops the batch and is written as a SQL Server error; then the result is false.
        /// </summary>
        public bool Run(string sql, Dictionary<string, Variable> variables, TokenWriter response, bool inProcedure)
        {
            byte done = inProcedure ? (byte)0xFF : (byte)0xFD;
            try
            {
                Sd.TSqlFragment script = new Sd.TSql160Parser(true).Parse(new StringReader(sql), out IList<Sd.ParseError> errors);
                if (errors.Count > 0)
                {
                    throw new InvalidOperationException(string.Format("Incorrect syntax at line {0}, column {1}: {2}", errors[0].Line, errors[0].Column, errors[0].Message));
                }
                foreach (Sd.TSqlStatement statement in ((Sd.TSqlScript)script).Batches.SelectMany(b => b.Statements))
                {
                    response.Done(done, 0x11, Statement(statement, script.ScriptTokenStream, variables, response), statement is Sd.SelectStatement ? 0xC1 : 0xC3);
                }
                if (!inProcedure)
                {
                    response.Done(0xFD, 0, 0);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any error, including one SQLite raises partway through, ends the batch here,
                // while SQL Server carries on after statement-level errors such as a constraint
                // violation.
                response.Error(ex.Message);
                response.Done(inProcedure ? (byte)0xFE : (byte)0xFD, 0x02, 0);
                return false;
            }
        }

        long Statement(Sd.TSqlStatement statement, IList<Sd.TSqlParserToken> tokens, Dictionary<string, Variable> variables, TokenWriter response)
        {
            if (statement is Sd.SetVariableStatement set)
            {
                if (!variables.TryGetValue(set.Variable.Name, out Variable variable))
                {
                    throw new InvalidOperationException("Must declare the scalar variable \"" + set.Variable.Name + "\".");
                }
                using (SqliteCommand command = Command("SELECT " + Translate(tokens, set.Expression.FirstTokenIndex, set.Expression.LastTokenIndex, false), variables))
                {
                    variable.Value = command.ExecuteScalar() ?? DBNull.Value;
                }
                return 0;
            }
            using (SqliteCommand command = Command(Translate(tokens, statement.FirstTokenIndex, statement.LastTokenIndex, statement is Sd.CreateTableStatement), variables))
            using (SqliteDataReader reader = command.ExecuteReader())
            {
                if (reader.FieldCount == 0)
                {
                    return Math.Max(reader.RecordsAffected, 0);
                }
                List<object[]> rows = new List<object[]>();
                while (reader.Read())
                {
                    object[] row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                ColumnKind[] kinds = new ColumnKind[reader.FieldCount];
                string[] names = new string[reader.FieldCount];
                for (int i = 0; i < kinds.Length; i++)
                {
                    names[i] = reader.GetName(i);
                    kinds[i] = KindOf(DeclaredType(reader, i), rows, i);
                }
                response.ColumnMetadata(names, kinds);
                foreach (object[] row in rows)
                {
                    response.Row(row, kinds);
                }
                return rows.Count;
            }
        }

        SqliteCommand Command(string sql, Dictionary<string, Variable> variables)
        {
            SqliteCommand command = mConnection.CreateCommand();
            command.CommandText = sql;
            foreach (Variable variable in variables.Values)
            {
                command.Parameters.AddWithValue("@" + variable.Name.TrimStart('@').ToLowerInvariant(), variable.Value ?? DBNull.Value);
            }
            return command;
        }

        static string DeclaredType(SqliteDataReader reader, int ordinal)
        {
            try
            {
                return reader.GetDataTypeName(ordinal).ToUpperInvariant();
            }
            catch (InvalidOperationException)
            {
                return "";
            }
        }

        /// <summary>
        /// The column's declared type decides; a column with none, as an expression, is typed by
        /// its values. Date columns hold text, which goes out as DATETIME.
        /// </summary>
        static ColumnKind KindOf(string declared, List<object[]> rows, int ordinal)
        {
            List<object> values = rows.Select(r => r[ordinal]).Where(v => !(v is DBNull)).ToList();
            if (declared.Contains("DATE") || declared.Contains("TIME"))
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    if (rows[i][ordinal] is string text)
                    {
                        rows[i][ordinal] = DateTime.Parse(text, CultureInfo.InvariantCulture);
                    }
                }
                return ColumnKind.DateTime;
            }
            if (declared.Contains("INT") || (!declared.Contains("CHAR") && !declared.Contains("TEXT") && values.Count > 0 && values.All(v => v is long)))
            {
                return declared.Contains("BIGINT") || values.Any(v => Convert.ToInt64(v) > int.MaxValue || Convert.ToInt64(v) < int.MinValue)
                    ? ColumnKind.BigInt : ColumnKind.Int;
            }
            if (declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB") || (values.Count > 0 && values.All(v => v is double)))
            {
                return ColumnKind.Float;
            }
            if (values.Count > 0 && values.All(v => v is byte[]))
            {
                return ColumnKind.Binary;
            }
            return values.Any(v => v.ToString().Length > 4000) ? ColumnKind.LongString : ColumnKind.String;
        }

        /// <summary>
        /// The statement's text for SQLite, token by token.
        /// </summary>
        static string Translate(IList<Sd.TSqlParserToken> tokens, int first, int last, bool createTable)
        {
            StringBuilder sql = new StringBuilder();
            for (int i = first; i <= last; i++)
            {
                string text = tokens[i].Text;
                string upper = text.ToUpperInvariant();
                int next = NextToken(tokens, i, last);
                int afterNext = next > 0 ? NextToken(tokens, next, last) : -1;
                if (tokens[i].TokenType == Sd.TSqlTokenType.Variable)
                {
                    sql.Append(text.ToLowerInvariant());
                }
                else if (upper == "SCOPE_IDENTITY")
                {
                    // SQLite's last_insert_rowid is per connection and gives 0 when no row was
                    // inserted, while SCOPE_IDENTITY is limited to the current scope and gives
                    // NULL in that case.
                    sql.Append("last_insert_rowid");
                }
                else if (upper == "INFORMATION_SCHEMA" && next > 0 && tokens[next].Text == "." && afterNext > 0 &&
                         tokens[afterNext].Text.Equals("COLUMNS", StringComparison.OrdinalIgnoreCase))
                {
                    sql.Append(InformationSchemaColumns);
                    i = afterNext;
                }
                else if (createTable && upper == "INT" && next > 0 && tokens[next].Text.Equals("IDENTITY", StringComparison.OrdinalIgnoreCase))
                {
                    sql.Append("INTEGER");
                    // IDENTITY and any seed and increment are dropped. The column becomes SQLite's
                    // row id only when it is also declared PRIMARY KEY; otherwise it is a plain
                    // integer that SQLite leaves NULL on insert.
                    i = afterNext > 0 && tokens[afterNext].TokenType == Sd.TSqlTokenType.LeftParenthesis ? Closing(tokens, next, last) : next;
                }
                else if (createTable && CharacterTypes.Contains(upper))
                {
                    int end = next > 0 && tokens[next].TokenType == Sd.TSqlTokenType.LeftParenthesis ? Closing(tokens, i, last) : i;
                    bool max = end > i && tokens.Skip(i).Take(end - i).Any(t => t.Text.Equals("MAX", StringComparison.OrdinalIgnoreCase));
                    for (int j = i; j <= (max ? i : end); j++)
                    {
                        sql.Append(tokens[j].Text);
                    }
                    // SQLite's NOCASE folds only ASCII letters, so other letters still compare
                    // case-sensitively, unlike under SQL_Latin1_General_CP1_CI_AS.
                    sql.Append(" COLLATE NOCASE");
                    i = end;
                }
                else
                {
                    sql.Append(text);
                }
            }
            return sql.ToString();
        }

        static int NextToken(IList<Sd.TSqlParserToken> tokens, int i, int last)
        {
            for (int j = i + 1; j <= last; j++)
            {
                if (tokens[j].TokenType != Sd.TSqlTokenType.WhiteSpace)
                {
                    return j;
                }
            }
            return -1;
        }

        static int Closing(IList<Sd.TSqlParserToken> tokens, int i, int last)
        {
            int j = i;
            while (j < last && tokens[j].TokenType != Sd.TSqlTokenType.RightParenthesis)
            {
                j++;
            }
            return j;
        }
    }
}
