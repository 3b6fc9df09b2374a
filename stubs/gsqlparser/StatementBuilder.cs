// Part of the gsqlparser stand-in: builds a TCustomSqlStatement from one ScriptDom statement.
using System.Collections.Generic;
using System.Linq;
using Sd = Microsoft.SqlServer.TransactSql.ScriptDom;

namespace gudusoft.gsqlparser
{
    /// <summary>
    /// Walks one ScriptDom statement to build its TCustomSqlStatement: Build copies the statement's
    /// own tokens out of the script-wide stream, so Pos shifts each ScriptDom token index by the
    /// statement's first index. For a SELECT, the leftmost query specification under any UNION or
    /// parentheses fills the root itself, while each other query specification becomes a child
    /// select of the scope on top of the stack. That child stays pushed while its subtree is
    /// visited, so the tables and column references found inside are added to it. WHERE conditions
    /// become AND, OR, NOT and parenthesis nodes, and NULL literals are retyped ttlexnull.
    /// </summary>
    internal class StatementBuilder : Sd.TSqlFragmentVisitor
    {
        readonly TCustomSqlStatement mRoot;
        readonly Sd.QuerySpecification mRootQuery;
        readonly int mOffset;
        readonly Stack<TCustomSqlStatement> mScopes = new Stack<TCustomSqlStatement>();

        StatementBuilder(TCustomSqlStatement root, Sd.QuerySpecification rootQuery, int offset)
        {
            mRoot = root;
            mRootQuery = rootQuery;
            mOffset = offset;
            mScopes.Push(root);
        }

        internal static TCustomSqlStatement Build(Sd.TSqlStatement statement, IList<Sd.TSqlParserToken> stream, TGSqlParser parser)
        {
            TCustomSqlStatement root = statement is Sd.SelectStatement ? new TSelectSqlStatement() : new TCustomSqlStatement();
            root.Text = new TokenText();
            root.SourceTokenList = root.Text.Tokens;
            root.Root = root;
            root.Parser = parser;
            root.SqlStatementType = TypeOf(statement);
            root.Last = statement.LastTokenIndex - statement.FirstTokenIndex;
            for (int i = statement.FirstTokenIndex; i <= statement.LastTokenIndex; i++)
            {
                root.Text.Tokens.Add(new TSourceToken { AsText = stream[i].Text, TokenType = TokenTypeOf(stream[i]) });
            }
            Sd.QueryExpression query = (statement as Sd.SelectStatement)?.QueryExpression;
            while (query is Sd.BinaryQueryExpression || query is Sd.QueryParenthesisExpression)
            {
                query = query is Sd.BinaryQueryExpression binary ? binary.FirstQueryExpression : ((Sd.QueryParenthesisExpression)query).QueryExpression;
            }
            statement.Accept(new StatementBuilder(root, query as Sd.QuerySpecification, statement.FirstTokenIndex));
            return root;
        }

        static TSqlStatementType TypeOf(Sd.TSqlStatement statement)
        {
            switch (statement)
            {
                case Sd.SelectStatement _: return TSqlStatementType.sstSelect;
                case Sd.InsertStatement _: return TSqlStatementType.sstInsert;
                case Sd.UpdateStatement _: return TSqlStatementType.sstUpdate;
                case Sd.DeleteStatement _: return TSqlStatementType.sstDelete;
                case Sd.MergeStatement _: return TSqlStatementType.sstMerge;
                case Sd.CreateTableStatement _: return TSqlStatementType.sstCreateTable;
                case Sd.CreateViewStatement _: return TSqlStatementType.sstCreateView;
                case Sd.CreateIndexStatement _: return TSqlStatementType.sstCreateIndex;
                case Sd.CreateSequenceStatement _: return TSqlStatementType.sstCreateSequence;
                case Sd.CreateSchemaStatement _: return TSqlStatementType.sstCreateSchema;
                case Sd.DropTableStatement _: return TSqlStatementType.sstDropTable;
                case Sd.DropViewStatement _: return TSqlStatementType.sstDropView;
                case Sd.DropIndexStatement _: return TSqlStatementType.sstDropIndex;
                case Sd.DropSchemaStatement _: return TSqlStatementType.sstDropSchema;
                case Sd.AlterSequenceStatement _: return TSqlStatementType.sstAlterSequence;
                case Sd.TruncateTableStatement _: return TSqlStatementType.sstTruncateTable;
                case Sd.AlterTableStatement _: return TSqlStatementType.sstAltertable;
                case Sd.ExecuteStatement _: return TSqlStatementType.sstExec;
                default: return TSqlStatementType.sstUnknown;
            }
        }

        /// <summary>
        /// NULL is typed a keyword here; the NULLs that stand as values become ttlexnull when the
        /// tree is visited.
        /// </summary>
        static TTokenType TokenTypeOf(Sd.TSqlParserToken token)
        {
            switch (token.TokenType)
            {
                case Sd.TSqlTokenType.WhiteSpace: return TTokenType.ttblank;
                case Sd.TSqlTokenType.SingleLineComment:
                case Sd.TSqlTokenType.MultilineComment: return TTokenType.ttcomment;
                case Sd.TSqlTokenType.Integer:
                case Sd.TSqlTokenType.Numeric:
                case Sd.TSqlTokenType.Real:
                case Sd.TSqlTokenType.Money: return TTokenType.ttnumber;
                case Sd.TSqlTokenType.AsciiStringLiteral:
                case Sd.TSqlTokenType.UnicodeStringLiteral: return TTokenType.ttsingleQuotedString;
                case Sd.TSqlTokenType.Minus: return TTokenType.ttsubtraction;
                case Sd.TSqlTokenType.LeftParenthesis: return TTokenType.ttleftparenthesis;
                case Sd.TSqlTokenType.RightParenthesis: return TTokenType.ttrightparenthesis;
                case Sd.TSqlTokenType.Comma: return TTokenType.ttcomma;
                case Sd.TSqlTokenType.Identifier:
                case Sd.TSqlTokenType.QuotedIdentifier: return TTokenType.ttidentifier;
                default: return token.IsKeyword() ? TTokenType.ttkeyword : TTokenType.ttother;
            }
        }

        int Pos(int tokenIndex)
        {
            return tokenIndex - mOffset;
        }

        public override void ExplicitVisit(Sd.QuerySpecification node)
        {
            TSelectSqlStatement select;
            if (node == mRootQuery)
            {
                select = (TSelectSqlStatement)mRoot;
            }
            else
            {
                select = new TSelectSqlStatement
                {
                    Text = mRoot.Text, SourceTokenList = mRoot.SourceTokenList, Root = mRoot, Parser = mRoot.Parser,
                    SqlStatementType = TSqlStatementType.sstSelect, First = Pos(node.FirstTokenIndex), Last = Pos(node.LastTokenIndex)
                };
                mScopes.Peek().ChildNodes.Add(select);
            }
            foreach (Sd.SelectElement element in node.SelectElements)
            {
                select.Fields.Add(new TLzField { Text = mRoot.Text, First = Pos(element.FirstTokenIndex), Last = Pos(element.LastTokenIndex) });
            }
            select.Fields.Text = mRoot.Text;
            select.Fields.First = Pos(node.SelectElements.First().FirstTokenIndex);
            select.Fields.Last = Pos(node.SelectElements.Last().LastTokenIndex);
            if (node.WhereClause?.SearchCondition != null)
            {
                select.WhereClause = Expression(node.WhereClause.SearchCondition, null);
            }
            mScopes.Push(select);
            base.ExplicitVisit(node);
            mScopes.Pop();
        }

        /// <summary>
        /// AND and OR keep both sides, NOT and parentheses their operand in lexpr; any other
        /// condition is a leaf.
        /// </summary>
        TLzCustomExpression Expression(Sd.BooleanExpression node, TLzCustomExpression parent)
        {
            TLzCustomExpression expression = new TLzCustomExpression
            {
                Text = mRoot.Text, First = Pos(node.FirstTokenIndex), Last = Pos(node.LastTokenIndex), ParentExpr = parent, oper = TLzOpType.loOther
            };
            switch (node)
            {
                case Sd.BooleanBinaryExpression binary:
                    expression.oper = binary.BinaryExpressionType == Sd.BooleanBinaryExpressionType.And ? TLzOpType.loAnd : TLzOpType.loOr;
                    expression.lexpr = Expression(binary.FirstExpression, expression);
                    expression.rexpr = Expression(binary.SecondExpression, expression);
                    break;
                case Sd.BooleanNotExpression not:
                    expression.oper = TLzOpType.loNot;
                    expression.lexpr = Expression(not.Expression, expression);
                    break;
                case Sd.BooleanParenthesisExpression parenthesis:
                    expression.oper = TLzOpType.loParenthesis;
                    expression.lexpr = Expression(parenthesis.Expression, expression);
                    break;
            }
            return expression;
        }

        public override void Visit(Sd.NamedTableReference node)
        {
            Sd.SchemaObjectName name = node.SchemaObject;
            mRoot.Text.Tokens[Pos(name.BaseIdentifier.FirstTokenIndex)].DBObjType = TDBObjType.ttObjTable;
            mScopes.Peek().mTables.Add(new TLzTable
            {
                Text = mRoot.Text, NameFirst = Pos(name.FirstTokenIndex), NameLast = Pos(name.LastTokenIndex),
                AliasToken = node.Alias == null ? -1 : Pos(node.Alias.FirstTokenIndex), Alias = node.Alias?.Value,
                Server = name.ServerIdentifier?.Value ?? "", Database = name.DatabaseIdentifier?.Value ?? "",
                Schema = name.SchemaIdentifier?.Value ?? "", Name = name.BaseIdentifier.Value
            });
        }

        public override void Visit(Sd.QueryDerivedTable node)
        {
            if (node.Alias != null)
            {
                mScopes.Peek().mTables.Add(new TLzTable { Text = mRoot.Text, AliasToken = Pos(node.Alias.FirstTokenIndex), Alias = node.Alias.Value });
            }
        }

        public override void Visit(Sd.ColumnReferenceExpression node)
        {
            IList<Sd.Identifier> parts = node.MultiPartIdentifier?.Identifiers ?? new List<Sd.Identifier>();
            AddColumn(node, parts.Count > 1 ? parts[parts.Count - 2].Value : "", parts.Count > 0 ? parts.Last().Value : "*");
        }

        public override void Visit(Sd.SelectStarExpression node)
        {
            IList<Sd.Identifier> parts = node.Qualifier?.Identifiers ?? new List<Sd.Identifier>();
            AddColumn(node, parts.Count > 0 ? parts.Last().Value : "", "*");
        }

        void AddColumn(Sd.TSqlFragment node, string prefix, string name)
        {
            TLzFieldText text = new TLzFieldText { Text = mRoot.Text, First = Pos(node.FirstTokenIndex), Last = Pos(node.LastTokenIndex) };
            mScopes.Peek().mColumns.Add(new TLzField
            {
                Text = mRoot.Text, First = text.First, Last = text.Last, FieldPrefix = prefix, fieldAttrName = name, FieldAttr = text, ColumnName = text
            });
        }

        public override void Visit(Sd.NullLiteral node)
        {
            mRoot.Text.Tokens[Pos(node.FirstTokenIndex)].TokenType = TTokenType.ttlexnull;
        }
    }
}
