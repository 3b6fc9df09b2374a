// Stand-in for the gudusoft.gsqlparser API, which can't be had here. It holds only the members that
// ParametrizedSql, UserDefinedCalls and ExpresionToken use, and hands the parsing on to
// Microsoft.SqlServer.TransactSql.ScriptDom: its tokens become the statement's TSourceTokens, and
// its statement tree gives the tables, the column references, the select list and the WHERE
// expressions. Every text is rendered from the tokens, so a rewrite shows in every text above it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Sd = Microsoft.SqlServer.TransactSql.ScriptDom;

namespace gudusoft.gsqlparser
{
    public enum TDbVendor { DbVMssql }

    public enum TSqlStatementType
    {
        sstUnknown, sstSelect, sstDelete, sstUpdate, sstInsert, sstMerge, sstCreateTable, sstCreateView,
        sstCreateIndex, sstCreateSequence, sstCreateSchema, sstDropTable, sstDropView, sstDropIndex,
        sstDropSchema, sstAlterSequence, sstTruncateTable, sstAltertable, sstExec, sstExecmysql
    }

    public enum TTokenType
    {
        ttother, ttblank, ttcomment, ttidentifier, ttkeyword, ttnumber, ttsingleQuotedString, ttlexnull,
        ttsubtraction, ttleftparenthesis, ttrightparenthesis, ttcomma, ttinsert, ttremoved
    }

    public enum TDBObjType { ttObjNone, ttObjTable }

    public enum TLzOpType { loOther = 0, loParenthesis = 0x0F, loAnd = 0x10, loOr = 0x11, loNot = 0x16 }

    /// <summary>
    /// Asked whether pColumn is a column of pTable, to place a column that names no table.
    /// </summary>
    public delegate bool TOnMetaDatabaseTableColumn(object sender, string pServer, string pDatabase, string pSchema, string pTable, string pColumn);

    public class TSqlText
    {
        public string Text { get; set; }
    }

    public class TGSqlParser
    {
        public TSqlText SqlText { get; } = new TSqlText();
        public List<TCustomSqlStatement> SqlStatements { get; } = new List<TCustomSqlStatement>();
        public string ErrorMessages { get; private set; } = "";
        public event TOnMetaDatabaseTableColumn OnMetaDatabaseTableColumn;

        public TGSqlParser(TDbVendor vendor)
        {
        }

        /// <summary>
        /// Returns 0, or the number of syntax errors, each told in ErrorMessages.
        /// </summary>
        public int Parse()
        {
            SqlStatements.Clear();
            Sd.TSqlParser parser = new Sd.TSql160Parser(true);
            Sd.TSqlFragment script = parser.Parse(new StringReader(SqlText.Text ?? ""), out IList<Sd.ParseError> errors);
            ErrorMessages = string.Join(Environment.NewLine, errors.Select(e =>
                string.Format("Syntax error {0} at line {1}, column {2}: {3}", e.Number, e.Line, e.Column, e.Message)));
            if (errors.Count > 0)
            {
                return errors.Count;
            }
            foreach (Sd.TSqlBatch batch in ((Sd.TSqlScript)script).Batches)
            {
                foreach (Sd.TSqlStatement statement in batch.Statements)
                {
                    SqlStatements.Add(StatementBuilder.Build(statement, script.ScriptTokenStream, this));
                }
            }
            return 0;
        }

        internal static bool Ask(TOnMetaDatabaseTableColumn handlers, object sender, TLzTable table, string column)
        {
            return handlers != null && handlers.GetInvocationList().Cast<TOnMetaDatabaseTableColumn>()
                .Any(h => h(sender, table.Server, table.Database, table.Schema, table.Name, column));
        }

        internal bool AskMetadata(object sender, TLzTable table, string column)
        {
            return Ask(OnMetaDatabaseTableColumn, sender, table, column);
        }
    }

    public class TSourceToken
    {
        public string AsText { get; set; }
        public TTokenType TokenType { get; set; }
        public TDBObjType DBObjType { get; set; }
    }

    public class TSourceTokenList : List<TSourceToken>
    {
    }

    /// <summary>
    /// The tokens of one statement and the rewrites laid over ranges of them. A rewrite of a range
    /// replaces its text; a rewrite of a larger kind over the same range wins, and renders the
    /// smaller kinds below it (a select list over its only column).
    /// </summary>
    internal class TokenText
    {
        internal const int KindColumn = 0, KindAlias = 1, KindWhere = 2, KindFields = 3;
        internal readonly TSourceTokenList Tokens = new TSourceTokenList();
        readonly Dictionary<int, List<(int Last, int Kind, Func<string> Render)>> mOverrides = new Dictionary<int, List<(int, int, Func<string>)>>();

        internal void SetOverride(int first, int last, int kind, Func<string> render)
        {
            if (!mOverrides.TryGetValue(first, out var list))
            {
                mOverrides[first] = list = new List<(int, int, Func<string>)>();
            }
            list.RemoveAll(o => o.Last == last && o.Kind == kind);
            list.Add((last, kind, render));
        }

        internal string Render(int first, int last, int below = int.MaxValue)
        {
            if (mOverrides.TryGetValue(first, out var exact))
            {
                var own = exact.Where(o => o.Last == last && o.Kind < below).OrderByDescending(o => o.Kind).ToList();
                if (own.Count > 0)
                {
                    return own[0].Render();
                }
            }
            StringBuilder sb = new StringBuilder();
            int i = first;
            while (i <= last)
            {
                int end = -1;
                if (mOverrides.TryGetValue(i, out var starting))
                {
                    end = starting.Where(o => o.Last <= last && !(i == first && o.Last == last)).Select(o => o.Last).DefaultIfEmpty(-1).Max();
                }
                if (end >= 0)
                {
                    sb.Append(Render(i, end));
                    i = end + 1;
                }
                else
                {
                    sb.Append(Tokens[i].AsText);
                    i++;
                }
            }
            return sb.ToString();
        }
    }

    public class TCustomSqlStatement
    {
        /// <summary>
        /// Every token of the statement, blanks included; nested statements share it with theirs.
        /// </summary>
        public TSourceTokenList SourceTokenList;
        public TSqlStatementType SqlStatementType { get; internal set; }
        public List<TCustomSqlStatement> ChildNodes { get; } = new List<TCustomSqlStatement>();
        public event TOnMetaDatabaseTableColumn OnMetaDatabaseTableColumn;

        internal TokenText Text;
        internal int First, Last;
        internal TCustomSqlStatement Root;
        internal TGSqlParser Parser;
        internal readonly List<TLzTable> mTables = new List<TLzTable>();
        internal readonly List<TLzField> mColumns = new List<TLzField>();
        bool mBound;

        /// <summary>
        /// The tables of this statement; the first call places every column reference of the
        /// statement and its nested statements on its table.
        /// </summary>
        public List<TLzTable> Tables
        {
            get
            {
                Root.BindColumns();
                return mTables;
            }
        }

        public string PreparedSqlText
        {
            get { return Text.Render(First, Last); }
        }

        /// <summary>
        /// The current text in one layout: tokens parted by single blanks, none around a dot, after
        /// an opening parenthesis or before a comma, closing parenthesis or semicolon.
        /// </summary>
        public string PrettySql
        {
            get
            {
                Sd.TSqlParser parser = new Sd.TSql160Parser(true);
                IList<Sd.TSqlParserToken> tokens = parser.GetTokenStream(new StringReader(PreparedSqlText), out _);
                StringBuilder sb = new StringBuilder();
                string previous = null;
                foreach (Sd.TSqlParserToken token in tokens)
                {
                    if (token.TokenType == Sd.TSqlTokenType.WhiteSpace || token.TokenType == Sd.TSqlTokenType.EndOfFile ||
                        token.TokenType == Sd.TSqlTokenType.SingleLineComment || token.TokenType == Sd.TSqlTokenType.MultilineComment)
                    {
                        continue;
                    }
                    if (previous != null && previous != "." && previous != "(" && !new[] { ".", ",", ")", ";" }.Contains(token.Text))
                    {
                        sb.Append(' ');
                    }
                    sb.Append(token.Text);
                    previous = token.Text;
                }
                return sb.ToString();
            }
        }

        internal bool AskMetadata(TLzTable table, string column)
        {
            return TGSqlParser.Ask(Root.OnMetaDatabaseTableColumn, Root, table, column) || Root.Parser.AskMetadata(Root, table, column);
        }

        void BindColumns()
        {
            if (!mBound)
            {
                mBound = true;
                Bind(new List<TCustomSqlStatement>());
            }
        }

        /// <summary>
        /// A column goes to the table its prefix names (alias or name, here or in an enclosing
        /// statement), else to the only table, else to the first table the metadata claims it for.
        /// </summary>
        void Bind(List<TCustomSqlStatement> outer)
        {
            foreach (TLzField column in mColumns)
            {
                TLzTable table = null;
                if (!string.IsNullOrEmpty(column.FieldPrefix))
                {
                    foreach (TCustomSqlStatement scope in new[] { this }.Concat(Enumerable.Reverse(outer)))
                    {
                        table = scope.mTables.FirstOrDefault(t => Same(t.Alias, column.FieldPrefix)) ??
                                scope.mTables.FirstOrDefault(t => Same(t.Name, column.FieldPrefix));
                        if (table != null)
                        {
                            break;
                        }
                    }
                }
                else if (mTables.Count == 1)
                {
                    table = mTables[0];
                }
                else
                {
                    table = mTables.FirstOrDefault(t => t.Name != null && AskMetadata(t, column.fieldAttrName));
                }
                table?.linkedColumns.Add(column);
            }
            List<TCustomSqlStatement> scopes = outer.Concat(new[] { this }).ToList();
            foreach (TCustomSqlStatement child in ChildNodes)
            {
                child.Bind(scopes);
            }
        }

        static bool Same(string a, string b)
        {
            return a != null && string.Equals(a.Trim('[', ']', '"'), b.Trim('[', ']', '"'), StringComparison.OrdinalIgnoreCase);
        }
    }

    public class TSelectSqlStatement : TCustomSqlStatement
    {
        public TLzFieldList Fields { get; internal set; } = new TLzFieldList();
        public TLzCustomExpression WhereClause { get; internal set; }

        /// <summary>
        /// The WHERE condition's text; setting it replaces the condition.
        /// </summary>
        public string WhereClauseText
        {
            get { return WhereClause == null ? "" : WhereClause.AsText; }
            set
            {
                string text = value;
                Text.SetOverride(WhereClause.First, WhereClause.Last, TokenText.KindWhere, () => text);
            }
        }
    }

    /// <summary>
    /// A select list. After Clear and Add, the list is written out in the order of the adds.
    /// </summary>
    public class TLzFieldList : IEnumerable<TLzField>
    {
        readonly List<TLzField> mItems = new List<TLzField>();
        internal TokenText Text;
        internal int First, Last;

        public int Count
        {
            get { return mItems.Count; }
        }

        public TLzField this[int index]
        {
            get { return mItems[index]; }
        }

        public void Clear()
        {
            mItems.Clear();
        }

        public void Add(TLzField field)
        {
            mItems.Add(field);
            if (Text != null)
            {
                Text.SetOverride(First, Last, TokenText.KindFields,
                    () => string.Join(", ", mItems.Select(f => Text.Render(f.First, f.Last, TokenText.KindFields))));
            }
        }

        public IEnumerator<TLzField> GetEnumerator()
        {
            return mItems.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>
    /// A select list item or a column reference.
    /// </summary>
    public class TLzField
    {
        internal TokenText Text;
        internal int First, Last;

        public string FieldFullname
        {
            get { return Text.Render(First, Last); }
        }

        public string fieldAttrName { get; internal set; }
        public string FieldPrefix { get; internal set; }
        public TLzFieldText FieldAttr { get; internal set; }
        public TLzFieldText ColumnName { get; internal set; }
    }

    /// <summary>
    /// The text of a column reference; setting it rewrites the reference.
    /// </summary>
    public class TLzFieldText
    {
        internal TokenText Text;
        internal int First, Last;

        public string AsText
        {
            get { return Text.Render(First, Last); }
            set
            {
                string text = value;
                Text.SetOverride(First, Last, TokenText.KindColumn, () => text);
            }
        }
    }

    public class TLzTable
    {
        internal TokenText Text;
        internal int NameFirst, NameLast, AliasToken = -1;
        internal string Server, Database, Schema, Name, Alias;
        string mAlias;

        public List<TLzField> linkedColumns { get; } = new List<TLzField>();

        /// <summary>
        /// Setting it renames the table's alias, or writes one after the table's name.
        /// </summary>
        public string TableAlias
        {
            get { return mAlias ?? Alias; }
            set
            {
                mAlias = value;
                if (AliasToken >= 0)
                {
                    Text.Tokens[AliasToken].AsText = value;
                }
                else
                {
                    Text.SetOverride(NameFirst, NameLast, TokenText.KindAlias,
                        () => Text.Render(NameFirst, NameLast, TokenText.KindAlias) + " " + mAlias);
                }
            }
        }
    }

    public class TLzCustomExpression
    {
        internal TokenText Text;
        internal int First, Last;

        public int Tag { get; set; }
        public TLzOpType oper { get; internal set; }
        public TLzCustomExpression lexpr { get; set; }
        public TLzCustomExpression rexpr { get; set; }
        public TLzCustomExpression ParentExpr { get; internal set; }

        public string AsText
        {
            get { return Text.Render(First, Last); }
        }
    }
}
