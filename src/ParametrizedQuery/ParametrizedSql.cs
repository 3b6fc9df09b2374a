/*
 * Rewrites a parsed SQL statement in place into a normalized, parameterized form.
 * MakeSqlParametrized walks the source tokens once. It replaces numbers, quoted strings, NULL, TOP
 * counts and IN lists with @varN names, collecting their text in Parameters and the table names in
 * the caller's list. CheckIfUnaryMinusAndReplace folds a unary minus into its value.
 * MakeTableAliasNormalized then renames tables to t0, t1 and so on and, for a SELECT, sorts field
 * lists and reorders WHERE operands: Walk builds a Tree of AND/OR/NOT nodes, Pruchod2 and
 * BuildCondition fold it, and IsFirstStrLower orders the items. A static TableColumnsDict answers
 * the parser's column lookups.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using gudusoft.gsqlparser;


namespace ParametrizedQuery
{
    public class ParametrizedSql
    {
        /// <summary>
        /// Next table alias number for normalizeStmt. It starts at 0 and is never reset, so
        /// numbering continues through nested statements and through repeated calls on the same
        /// instance.
        /// </summary>
        private int mOrder;
        // Number of parameters
        public int RealParametersCount = 0;
        /// <summary>
        /// One of "dql", "dml", "ddl" or "exec" from GetSqlType, or null for any other statement
        /// type.
        /// </summary>
        public string SqlType;


        private int mMyTag;
        /// <summary>
        /// Tree of the AND/OR/NOT nodes of the WHERE clause being reordered; it is rebuilt for each
        /// clause together with the mMyTag counter.
        /// </summary>
        private Tree<TLzCustomExpression> mTree = null;

        private TCustomSqlStatement  mSqlStmtOrig { get; set; }
        public TCustomSqlStatement SqlStmtParametrized { get; set; }
        private List<string> mParameters { get; set; }
        public static TableColumnsDict TableDict { get; set; }

        /// <summary>
        /// Paramaters of origin SQL
        /// </summary>
        public List<string> Parameters
        {
            get
            {
                return mParameters;
            }
        }
        
          /// <summary>
        /// In this interval token will not be swapped for parameter
        /// </summary>
        readonly IList<string> mBlackList = new ReadOnlyCollection<string>(
            new List<string>
            {   //  datatatypes
                "char", "varchar", "nvarchar", "binary", "dec", "datetime2", "datetimeoffset", 
                "varbinary", "decimal","numeric","float",

            }
    );

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="stmt"></param>
        public ParametrizedSql(TCustomSqlStatement stmt ) 
        {
            // Both fields hold the given object itself, not a copy, so every later token edit
            // changes the caller's statement.
            this.mSqlStmtOrig = stmt;
            this.SqlStmtParametrized = stmt; 
            mParameters = new List<string>();
            // The parser's column lookups for this statement are answered by metadataTableColumn
            // from the shared TableDict.
            SqlStmtParametrized.OnMetaDatabaseTableColumn += new TOnMetaDatabaseTableColumn(metadataTableColumn);
            // Must follow the assignment above, since GetSqlType reads SqlStmtParametrized.
            SqlType = GetSqlType();
        }

        private string GetSqlType()
        {
            switch ( SqlStmtParametrized.SqlStatementType )
            {
                // dql
                case TSqlStatementType.sstSelect:
                    return "dql";

                //
                //   dml
                //
                case TSqlStatementType.sstDelete:
                case TSqlStatementType.sstUpdate:
                case TSqlStatementType.sstInsert:
                case TSqlStatementType.sstMerge:
                    return "dml";

                // ddl
                case TSqlStatementType.sstCreateTable:
                case TSqlStatementType.sstCreateView:
                case TSqlStatementType.sstCreateIndex:
                case TSqlStatementType.sstCreateSequence:
                case TSqlStatementType.sstCreateSchema:
                case TSqlStatementType.sstDropTable:
                case TSqlStatementType.sstDropView:
                case TSqlStatementType.sstDropIndex:
                case TSqlStatementType.sstDropSchema:
                case TSqlStatementType.sstAlterSequence:
                case TSqlStatementType.sstTruncateTable:
                case TSqlStatementType.sstAltertable:
                    return "ddl";

                // exec
                case TSqlStatementType.sstExec:
                case TSqlStatementType.sstExecmysql:
                    return "exec";
    
                default:
                    return null;
            }
            
        }

        static ParametrizedSql( )
        {
            TableDict = new TableColumnsDict();
        }

        /// <summary>
        /// Expression is negative
        /// </summary>
        /// <param name="tokenList"></param>
        /// <param name="actPos"></param>
        /// <returns></returns>

        public string CheckIfUnaryMinusAndReplace(ref TSourceTokenList tokenList, int actPos)
        {

            // Scans backwards from the token before actPos. State 1 skips blanks looking for a
            // minus, state 2 skips blanks and inspects the token before that minus, state 3 keeps
            // the value alone and state 4 merges. The blanks and the minus are recorded in source
            // order in front of the value.
            int iPos = actPos - 1;

            TSourceToken sourceToken = null;
            List<ExpresionToken> expresionTokenList = new List<ExpresionToken>();
            expresionTokenList.Add(new ExpresionToken
                                       {Position = actPos, TokenText = tokenList[actPos].AsText, TokenType = tokenList[actPos].TokenType});

            StringBuilder unaryValue = new StringBuilder();
            // Example: for tokens '=', blank, '-', '5' with actPos at '5', state 1 records '-',
            // state 2 records the blank and meets '=', and state 4 returns ' -5'. Had an
            // identifier stood where '=' is, state 3 would return '5'.
            int state = 1;
            // Index 0 is never read, and a state set on the last step acts only on the next pass,
            // so reaching the start of the list returns the value unchanged.
            while (iPos > 0)
            {
                sourceToken = tokenList[iPos];
                switch (state)
                {
                    case 1 :
                          //   MASTER

                        if (sourceToken.TokenType == TTokenType.ttblank )
                        {
                                expresionTokenList.Insert(0,new ExpresionToken{Position = iPos,TokenText =  sourceToken.AsText,TokenType = sourceToken.TokenType});
                            iPos--;
                            
                        }
                        else if ( sourceToken.TokenType == TTokenType.ttsubtraction)
                        {
                                state = 2;
                                expresionTokenList.Insert(0, new ExpresionToken { Position = iPos, TokenText = "-", TokenType = sourceToken.TokenType });
                            iPos--;
                            
                        }
                        else
                        {
                            state = 3;
                        }
                        break;

                    case 2 :
                        if (sourceToken.TokenType == TTokenType.ttblank)
                        {
                            expresionTokenList.Insert(0, new ExpresionToken { Position = iPos, TokenText = sourceToken.AsText, TokenType = sourceToken.TokenType });
                            iPos--;
                        }

                        else if (sourceToken.TokenType == TTokenType.ttnumber ||
                                 sourceToken.TokenType == TTokenType.ttinsert ||
                                 sourceToken.TokenType == TTokenType.ttidentifier ||
                                 sourceToken.TokenType == TTokenType.ttrightparenthesis)

                        {
                            // A number, an identifier, a ')' or a token already replaced by a
                            // parameter (ttinsert) before the minus makes it a subtraction.
                            // MakeSqlParametrized marks its replacements ttinsert for this check.
                            state = 3;
                        }
                        else
                        {
                            // Any other token type before the minus, such as an operator or '(',
                            // makes it unary.
                            state = 4;
                        }

                        break;

                    case 3 :
                        // minus is not unary, value stays as it is
                        return tokenList[actPos].AsText;

                    case 4 :
                        // unary minus is joined with the value
                        for (int i = 0; i < expresionTokenList.Count; i++)
                        {
                            ExpresionToken expresionToken = expresionTokenList[i];
                            // Every recorded token, the value included, is emptied and marked
                            // ttremoved; the caller then writes the parameter name back into the
                            // value token.
                            tokenList[expresionToken.Position].AsText = "";
                            tokenList[expresionToken.Position].TokenType = TTokenType.ttremoved;
                            unaryValue.Append(expresionToken.TokenText);
                        }
                        return unaryValue.ToString();
                }
            }
            return tokenList[actPos].AsText;
        }

        public void MakeSqlParametrized( ref List<string> tableList)
        {
            int index = 1;
            // Interval starts (in)
            EEditMode eMode = EEditMode.NORMAL_MODE;
            // Shared buffer: in IN mode it collects 'value,' pieces, and in TOP mode the raw
            // tokens, so that a '(' before the number can be detected.
            StringBuilder nonConstValue = new StringBuilder();
            for (int i = 0; i < SqlStmtParametrized.SourceTokenList.Count(); i++)
            {
                TSourceToken st = SqlStmtParametrized.SourceTokenList[i];
                // check for table

                if (st.DBObjType == TDBObjType.ttObjTable && !tableList.Contains(st.AsText))
                {
                    tableList.Add(st.AsText);
                }
               
                // check if token is on blacklist
                if (mBlackList.Contains(st.AsText.ToLower()) )
                {
                    // Matched case-insensitively and overriding any other mode, so in
                    // 'varchar(50)' or 'decimal(10,2)' the sizes are not turned into parameters.
                    eMode = EEditMode.BLACK_LIST_MODE;
                }
                else 
                    // end of the interval
                    if (eMode == EEditMode.BLACK_LIST_MODE && st.TokenType  == TTokenType.ttrightparenthesis)
                    {
                        // The ')' closing the data type's arguments is skipped entirely.
                        eMode = EEditMode.NORMAL_MODE;
                        continue;
                    }
                if (eMode == EEditMode.IN_MODE && st.TokenType == TTokenType.ttrightparenthesis)
                {
                    // Example: for 'IN (1, 2)' every token after IN except '(' has been emptied
                    // and the buffer holds '1,2,'. The token before ')' now gets @var1, giving
                    // 'IN(@var1)' with the one parameter '1,2'.
                    eMode = EEditMode.NORMAL_MODE;
                    // Preconditions are satisfied (parameter)

                    // Token that defines parameter with preconditions is replaced with parameter
                    SqlStmtParametrized.SourceTokenList[i - 1].AsText = "@var" + index;

                    // The name is written and index advances even when nothing was collected.
                    if (nonConstValue.Length > 0)
                    {
                        // remove ','
                        mParameters.Add( nonConstValue.ToString().Substring(0, nonConstValue.Length - 1));
                    }
                    index++;
                    nonConstValue.Clear();
                    continue;
                }

                // A TOP number always becomes a parameter: "TOP (5)" becomes "TOP (@var1)", and "TOP
                // 5" is given parentheses, so both forms normalize to the same text.
                if (eMode == EEditMode.TOP_MODE)
                {
                    // Every token after TOP is buffered, so a '(' met earlier is still there when
                    // the number arrives.
                    nonConstValue.Append(st.AsText);

                    if (st.TokenType == TTokenType.ttnumber)
                    {
                        if (nonConstValue.ToString().Contains("("))
                        {
                            mParameters.Add(st.AsText);
                            st.AsText = "@var" + index;
                            index++;
                            eMode = EEditMode.NORMAL_MODE;
                            nonConstValue.Clear();
                        }
                        else
                        {
                            mParameters.Add(st.AsText);
                            st.AsText = "(@var" + index + ")";
                            index++;
                            eMode = EEditMode.NORMAL_MODE;
                            nonConstValue.Clear();
                        }
                        continue;
                    }
                    // A TOP value that is not a number (a variable, an expression) stays as it is.
                    if (st.TokenType != TTokenType.ttblank && st.TokenType != TTokenType.ttleftparenthesis)
                    {
                        // TOP mode ends here, and this same token goes on to the checks below in
                        // NORMAL_MODE.
                        eMode = EEditMode.NORMAL_MODE;
                        nonConstValue.Clear();
                    }
                }
                else if (st.AsText.ToLower().Equals("in") && st.TokenType == TTokenType.ttkeyword)
                {
                    eMode = EEditMode.IN_MODE;
                    continue;
                }
                else if (st.AsText.ToLower().Equals("top") && st.TokenType == TTokenType.ttkeyword)
                {
                    eMode = EEditMode.TOP_MODE;
                    continue;
                }

                // Is expression negative ?
                if (st.TokenType == TTokenType.ttnumber || st.TokenType == TTokenType.ttsingleQuotedString )
                {
                    if (eMode == EEditMode.NORMAL_MODE)
                    {
                        // The unary check runs first because it reads, and may empty, the tokens
                        // before i; the stored value then carries the minus, for example ' -5'.
                        mParameters.Add(CheckIfUnaryMinusAndReplace(ref SqlStmtParametrized.SourceTokenList, i));
                        st.AsText = "@var" + index;
                        // ttinsert makes a minus after this token count as a subtraction in
                        // CheckIfUnaryMinusAndReplace, so the '5' in '3 - 5' stays positive.
                        st.TokenType = TTokenType.ttinsert;
                        index++;
                    }
                    else if (eMode == EEditMode.IN_MODE)
                    {
                        // Inside an IN list each value, sign included, is appended with a comma
                        // and becomes part of one parameter at the closing ')'.
                        nonConstValue.Append(CheckIfUnaryMinusAndReplace(ref SqlStmtParametrized.SourceTokenList, i) + ",");
                    }
                }

                // NULL in normal mode becomes a parameter and adds its text to Parameters, as a
                // number or a string does.
                if (st.TokenType == TTokenType.ttlexnull)
                {
                    if (eMode == EEditMode.NORMAL_MODE)
                    {
                        mParameters.Add(st.AsText);
                        st.AsText = "@var" + index;
                        st.TokenType = TTokenType.ttinsert;
                        index++;
                    }
                }

                // Values inside of interval are removed
                if (eMode == EEditMode.IN_MODE && st.TokenType != TTokenType.ttleftparenthesis)
                { 
                    // The list text disappears token by token until the ')' where the single name
                    // is written; a '(' is kept.
                    st.AsText = ""; }
            }
            // index starts at 1 and is only increased, so index - 1 is the number of parameter
            // names issued.
            RealParametersCount = index - 1;
        }




        /// <summary>
        /// Aliasing runs for every statement type; only a SELECT then gets its field lists sorted
        /// and its WHERE operands reordered.
        /// </summary>
        public void MakeTableAliasNormalized()
        {
            normalizeStmt(SqlStmtParametrized);

            if (SqlStmtParametrized.SqlStatementType == TSqlStatementType.sstSelect)
            {
                SelectStatementOrder((TSelectSqlStatement)SqlStmtParametrized);
                OrderByWhereConditions((TSelectSqlStatement)SqlStmtParametrized);
            }  
        }


        /// <summary>
        /// Child SELECTs are handled first, so nested WHERE clauses are rewritten before the outer
        /// one. For each clause, Walk tags the expressions and builds mTree, Pruchod2 folds the
        /// tree into one builder, and its items are sorted and joined into the new WHERE text.
        /// </summary>
        private void OrderByWhereConditions(TSelectSqlStatement pSqlstmt)
        {

            for (int j = 0; j < pSqlstmt.ChildNodes.Count(); j++)
            {
                if (pSqlstmt.ChildNodes[j] is TSelectSqlStatement)
                {
                    this.OrderByWhereConditions(pSqlstmt.ChildNodes[j] as TSelectSqlStatement);
                }
            }


            if (pSqlstmt.WhereClause != null)
            {
                TLzCustomExpression whereClause = pSqlstmt.WhereClause;

                // A fresh tree and tag counter for each clause keep an earlier clause's nodes out
                // of the tag lookups Walk makes.
                mTree = new Tree<TLzCustomExpression>();
                mMyTag = 1;
                string whereText = "";

                // -------  VYPOCET TAGU  --------------


               
                Walk(whereClause);


                WhereConditionBuilder pruchod2Result = Pruchod2(0, mTree);

                // Null means nothing was folded, as when the clause is one comparison such as 'a =
                // 1'; its text is then kept as the only item.
                if (pruchod2Result == null)
                {
                    pruchod2Result = new WhereConditionBuilder();
                    pruchod2Result.Typ = mTree.Type ;
                    pruchod2Result.Items.Add(pSqlstmt.WhereClauseText);
                }


                WhereConditionBuilder orderedWhere = new WhereConditionBuilder();
                orderedWhere.Typ = pruchod2Result.Typ;
                string joinedItems = "";
                string separator = " AND ";
                // OR joins with OR, any other type joins with AND.
                if (orderedWhere.Typ == (int)TLzOpType.loOr)
                {
                    separator = " OR ";
                }

                // Example: with the tree OR(a=1, AND(b=2, c=3)), Pruchod2 returns the OR items
                // 'b=2 AND c=3' and 'a=1'. Sorting puts 'a=1' first, giving 'a=1 OR b=2 AND c=3'.
                pruchod2Result.Items.Sort(IsFirstStrLower);
                
                foreach (string str in pruchod2Result.Items)
                {
                    joinedItems = joinedItems + separator + str;
                }
                if (joinedItems.Length > 0)
                {
                    if (pruchod2Result.Typ == (int)TLzOpType.loNot)
                    {
                        orderedWhere.Items.Add("(" + joinedItems.Substring(separator.Length) + ")");
                    }
                    else
                    {
                        orderedWhere.Items.Add(joinedItems.Substring(separator.Length));
                    }
                }

                // orderedWhere holds one item or none; with none, the WHERE text becomes an empty
                // string.
                if (orderedWhere.Items.Count == 1)
                {
                    whereText = orderedWhere.Items[0];
                }


                pSqlstmt.WhereClauseText = whereText;


            }
        }


        /// <summary>
        /// Tags expressions in pre-order (node, then the lexpr subtree, then the rexpr subtree)
        /// from mMyTag, so a parent is tagged before its children look it up. The first expression
        /// becomes the root whatever its operator. Later ones join the tree only when they are AND,
        /// OR or NOT and their direct ParentExpr is a tree node.
        /// </summary>
        public void Walk(TLzCustomExpression exp)
        {
            
            exp.Tag = mMyTag++;

            // Value is null only on the first call for a clause, because the default Tree
            // constructor leaves it at its default.
            if (mTree.Value == null )
            {
                mTree.ID = exp.Tag;
                mTree.Parent = null;
                mTree.Type = (int) exp.oper;
                mTree.Value = exp;
            }
            else
            {
                if (exp.oper == TLzOpType.loOr  ||   exp.oper == TLzOpType.loAnd ||  exp.oper == TLzOpType.loNot )
                {
                    // A logical node whose immediate parent is not in the tree is tagged but left
                    // out, since the lookup returns null.
                    int mojeMasterId = exp.ParentExpr.Tag;
                    TreeNode<TLzCustomExpression> mojeMaster = mTree.GetValueByNodeId(mojeMasterId);
                    if (mojeMaster != null)
                       mojeMaster.Children.Add(exp, exp.Tag, (int)exp.oper);
                }
            }
            if (exp.lexpr != null)
            {
                if ((exp.lexpr is TLzCustomExpression))
                   Walk(exp.lexpr as TLzCustomExpression);

            }
            if (exp.rexpr != null)
            {
                if ((exp.rexpr is TLzCustomExpression))
                   Walk(exp.rexpr as TLzCustomExpression);
                

            }
        }

        /// <summary>
        /// Builds the tree bottom-up. Nodes of the same operator are merged into one item list;
        /// where the operator changes, the lower list is joined into a single string. Merged nodes
        /// are detached from their parents, and so is a node whose two children were built.
        /// </summary>
        private WhereConditionBuilder Pruchod2(int indent, TreeNode<TLzCustomExpression> node)
        {
            WhereConditionBuilder leftAlignment = null;
            WhereConditionBuilder rightAlignment = null;
            // Folding a child also detaches it, so Children shrinks while this method runs.
            if (node.Children.Count == 1)
            {
                leftAlignment = Pruchod2(indent + 2, node.Children[0]);
            }
            

            if (node.Children.Count == 2)
            {

                leftAlignment = Pruchod2(indent + 2, node.Children[0]);
                // If Children[0] detached itself, the former second child now sits at index 0;
                // otherwise it is still at index 1.
                if (node.Children.Count == 1)
                {
                    rightAlignment = Pruchod2(indent + 2, node.Children[0]);
                }
                else
                {
                    rightAlignment = Pruchod2(indent + 2, node.Children[1]);
                }
            }

            // The node adds its own operands here, unless both child results exist or two children
            // are still attached. A lexpr or rexpr that was a folded child was nulled by that
            // child, so its text is not added twice.
            if ( node.Children.Count != 2 && ( leftAlignment == null || rightAlignment == null )  )
            {

                if (node.Value.oper == TLzOpType.loAnd || node.Value.oper == TLzOpType.loOr ||
                    node.Value.oper == TLzOpType.loNot)

                {
                    if (leftAlignment == null)
                    {
                        // A fresh builder has no items and a Typ of Int32.MinValue, so the merge
                        // test below passes.
                        leftAlignment = new WhereConditionBuilder();
                    }

                    // Merges when the left list has the node's operator (other than NOT), is
                    // empty, or is a NOT result under AND or OR. Example: in AND(AND(a=1, b=2),
                    // c=3), the inner AND yields a=1 and b=2, and the outer AND then adds only
                    // c=3, since its lexpr was nulled.
                    if ((leftAlignment.Typ == node.Type && node.Type != (int) TLzOpType.loNot) ||
                        (leftAlignment.Items.Count == 0 || leftAlignment.Typ == (int)TLzOpType.loNot  && ( node.Type == (int)TLzOpType.loOr ||  node.Type == (int)TLzOpType.loAnd)))

                    {
                        leftAlignment.Typ = node.Type;

                        if (node.Value.lexpr != null)
                        {
                            if (!string.IsNullOrWhiteSpace(node.Value.lexpr.AsText))
                            {
                                if (node.Type == (int) TLzOpType.loNot)
                                {
                                    // For NOT, the item is the text of the whole NOT expression
                                    // rather than its operand.
                                    leftAlignment.Items.Add(node.Value.AsText);
                                }
                                else
                                {
                                    leftAlignment.Items.Add(node.Value.lexpr.AsText);
                                }
                            }
                        }

                        if (node.Value.rexpr != null)
                        {
                            {
                                if (!string.IsNullOrWhiteSpace(node.Value.rexpr.AsText))
                                {
                                    leftAlignment.Items.Add(node.Value.rexpr.AsText);
                                }
                            }
                        }

                        // Nulling the parent's matching operand and detaching this node keep the
                        // parent from adding the same text again, and shrink its Children for the
                        // index logic above.
                        if (node.Parent != null)
                        {
                            if (node.Parent.Value.lexpr != null)
                            {
                                if (node.Parent.Value.lexpr.Tag == node.ID)
                                {
                                    node.Parent.Value.lexpr = null;
                                }
                            }
                        }

                        if (node.Parent != null)
                        {
                            if (node.Parent.Value.rexpr != null)
                            {
                                if (node.Parent.Value.rexpr.Tag == node.ID)
                                {
                                    node.Parent.Value.rexpr = null;
                                }
                            }
                        }
                        if (node.Parent != null)
                        {
                            node.Parent.RemoveChildByID(node.ID);
                        }
                    }
                    else
                    {
                        // The operator changes: the left list is sorted and joined into one string
                        // under its own operator, then the node's operands are added beside it
                        // under the node's operator. A NOT instead wraps the joined string in
                        // parentheses and adds no operands.
                        if (node.Type == (int) TLzOpType.loNot  ||   ( leftAlignment.Typ == (int)TLzOpType.loAnd && node.Type == (int)TLzOpType.loOr) ||
                            (leftAlignment.Typ == (int)TLzOpType.loOr && node.Type == (int)TLzOpType.loAnd))
                        {
                            WhereConditionBuilder temp = new WhereConditionBuilder();
                            
                            temp.Typ = leftAlignment.Typ;
                            
                            string joinedItems = "";

                            string separator = " AND ";
                            if (temp.Typ == (int)TLzOpType.loOr)
                            {
                                separator = " OR ";
                            }

                            leftAlignment.Items.Sort(IsFirstStrLower);
                            foreach (string str in leftAlignment.Items)
                            {
                                joinedItems = joinedItems + separator + str;
                            }
                            if (joinedItems.Length > 0)
                            {
                                if (node.Type == (int) TLzOpType.loNot)
                                {
                                    temp.Items.Add("(" + joinedItems.Substring(separator.Length) + ")");

                                }

                                else
                                {
                                    temp.Items.Add(joinedItems.Substring(separator.Length));
                                }
                            }


                            // Typ changes only after the join, so the separator follows the
                            // child's operator while the returned list belongs to the node's
                            // operator.
                            temp.Typ = node.Type;

                            if (node.Type != (int) TLzOpType.loNot)
                            {
                                if (node.Value.lexpr != null)
                                {
                                    temp.Items.Add(node.Value.lexpr.AsText);
                                }

                                if (node.Value.rexpr != null)
                                {
                                    temp.Items.Add(node.Value.rexpr.AsText);
                                }
                            }

                            if (node.Parent != null)
                            {
                                if (node.Parent.Value.lexpr != null)
                                {
                                    if (node.Parent.Value.lexpr.Tag == node.ID)
                                    {
                                        node.Parent.Value.lexpr = null;
                                    }
                                }
                            }

                            if (node.Parent != null)
                            {
                                if (node.Parent.Value.rexpr != null)
                                {
                                    if (node.Parent.Value.rexpr.Tag == node.ID)
                                    {
                                        node.Parent.Value.rexpr = null;
                                    }
                                }
                            }

                            if (node.Parent != null)
                            {
                                node.Parent.RemoveChildByID(node.ID);
                            }

                            return temp;

                        }
                    }
                }
            }

                // Both children gave results; they are combined under this node's operator, and
                // the node's own lexpr and rexpr texts are not added.
                if (leftAlignment != null && rightAlignment != null)
                {

                    WhereConditionBuilder temp = new WhereConditionBuilder();
                    temp.Typ = node.Type;
                    // Children of the node's own type are merged flat; otherwise each is first
                    // joined into a single string.
                    if(leftAlignment.Typ == node.Type && rightAlignment.Typ == node.Type)

                    { 
                    temp.Items.AddRange(leftAlignment.Items);
                    temp.Items.AddRange(rightAlignment.Items);
                     }
                    else
                    {
                        // Example: AND over the OR results [a=1, b=2] and [c=3, d=4] yields the
                        // AND items 'a=1 OR b=2' and 'c=3 OR d=4'.
                        temp.Items.AddRange(BuildCondition(leftAlignment).Items);
                        temp.Items.AddRange(BuildCondition(rightAlignment).Items);
                    }
                    temp.Items.Sort(IsFirstStrLower);
                    // The node is unlinked from its parent, as a merged node is, so the parent does
                    // not take its operands a second time.
                    if (node.Parent != null)
                    {
                        if (node.Parent.Value.lexpr != null && node.Parent.Value.lexpr.Tag == node.ID)
                        {
                            node.Parent.Value.lexpr = null;
                        }
                        if (node.Parent.Value.rexpr != null && node.Parent.Value.rexpr.Tag == node.ID)
                        {
                            node.Parent.Value.rexpr = null;
                        }
                        node.Parent.RemoveChildByID(node.ID);
                    }
                    return temp;
                }


            // Null when nothing was folded, such as a root that is a plain comparison;
            // OrderByWhereConditions then falls back to the clause text.
            return leftAlignment;

        }

        /// <summary>
        /// Joins a builder's items into a one-item builder of the same Typ. The items are sorted in
        /// place, so the argument's list is reordered, then joined with ' OR ' for OR and ' AND '
        /// for any other Typ, and a NOT result is wrapped in parentheses. An empty builder gives
        /// one with no items. Example: OR ['b=2', 'a=1'] becomes OR ['a=1 OR b=2'].
        /// </summary>
        private WhereConditionBuilder BuildCondition(WhereConditionBuilder condition)
        {

                WhereConditionBuilder temp = new WhereConditionBuilder();
                temp.Typ = condition.Typ;
                string joinedItems = "";

                string separator = " AND ";
                if (temp.Typ == (int)TLzOpType.loOr)
                {
                    separator = " OR ";
                }

                condition.Items.Sort(IsFirstStrLower);
                foreach (string str in condition.Items)
                {
                    joinedItems = joinedItems + separator + str;
                }
                if (joinedItems.Length > 0)
                {
                    if (condition.Typ == (int)TLzOpType.loNot)
                    {
                        temp.Items.Add("(" + joinedItems.Substring(separator.Length) + ")");
                        
                    }

                    else
                    {
                        temp.Items.Add(joinedItems.Substring(separator.Length));
                    }
                 }


                temp.Typ = condition.Typ;
                return temp;
            
        }


        /// <summary>
        /// Sort comparison that looks only at letters a-z and digits, after lowercasing. It skips
        /// every other character separately in each string, so spacing and punctuation do not
        /// change the order. Example: 'a = 1' against 'a=2' skips the spaces and '=' and compares
        /// '1' with '2', returning -1.
        /// </summary>
        int IsFirstStrLower(string p1,string p2)
        {
            // The loop covers the shorter raw length; if no difference appears by then, 0 is
            // returned, so 'ab' and 'abc' compare equal.
            int length = p1.Length <= p2.Length ? p1.Length : p2.Length;
            
            // Counts of skipped characters, so position i + indentFakeN is the i-th letter or
            // digit of each string.
            int indentFake1 = 0;
            int indentFake2 = 0;

            p1 = p1.ToLower();
            p2 = p2.ToLower();
            if (p1.CompareTo(p2) == 0)
            {
                // strings are equals
                return 0;
            }


           
            

            for (int i = 0; i < length; i++)
            {
                while ( true )
                    
                {
                    // p1 is out of letters and digits: it is lower unless p2 is out of them too,
                    // when the whole strings decide, so both directions agree.
                    if (i + indentFake1 > p1.Length - 1)
                        return p2.Skip(i + indentFake2).Any(c => (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')) ? -1 : p1.CompareTo(p2);
                    
                    if (!( ( p1[i+indentFake1] >='a' && p1[i+indentFake1] <= 'z') || (p1[i+indentFake1] >='0' && p1[i+indentFake1] <= '9' )) )
                    {
                        ++indentFake1;
                        continue;
                    }
                    break;

                    
                }
                while (true)
                {

                    // p2 ran out while p1 still has a letter or digit, so p1 sorts after p2.
                    if (i + indentFake2 > p2.Length - 1)
                        return 1;
                    if ((p2[i + indentFake2] >= 'a' && p2[i + indentFake2] <= 'z') || (p2[i + indentFake2] >= '0' && p2[i + indentFake2] <= '9'))
                    {
                        break;

                    }
                    indentFake2++;

                }
            

                if (p1[i+indentFake1] < p2[i+indentFake2])
                {
                    return -1;
                }

                else
                {
                    if (p1[i+indentFake1] > p2[i+indentFake2])
                    {
                        return 1;
                    }
                    else
                    {
                        continue;
                    }
                }
            }
            return 0;
        }


        /// <summary>
        /// Copies the fields into a List, sorts them by FieldFullname with string.CompareTo, which
        /// is culture-sensitive, and writes them back after clearing; then does the same for every
        /// child SELECT.
        /// </summary>
        public static void SelectStatementOrder(TSelectSqlStatement pSqlstmt)
        {

            List<TLzField> customlist = new List<TLzField>();

            foreach (TLzField item in pSqlstmt.Fields)
            {
                customlist.Add(item);
            }
            customlist.Sort(Comparer<TLzField>.Create((x, y) => x.FieldFullname.CompareTo(y.FieldFullname)));
            pSqlstmt.Fields.Clear();

            foreach (var item in customlist)
            {
                pSqlstmt.Fields.Add(item);
            }


            for (int j = 0; j < pSqlstmt.ChildNodes.Count(); j++)
            {
                if (pSqlstmt.ChildNodes[j] is TSelectSqlStatement)
                {
                    SelectStatementOrder(pSqlstmt.ChildNodes[j] as TSelectSqlStatement);
                }
            }


        }


            /// <summary>
            /// True when TableDict lists a column for pTable equal to pColumn, ignoring case; an
            /// unknown table yields an empty list and so false. The table name must match a key
            /// exactly, since the dictionary uses the default case-sensitive comparer.
            /// </summary>
            public bool metadataTableColumn(Object sender, string pServer, string pDatabase, string pSchema, string pTable, string pColumn)
            {
                
                bool ret = false;
                // columns of this table
                List<string> columns = TableDict.GetColumns(pTable);
                for (int j = 0; j < columns.Count; j++)
                {
                    ret = pColumn.Equals(columns[j], StringComparison.OrdinalIgnoreCase);
                    if (ret == true)
                    {
                        break;
                    }
                }
            return ret;
          }

    
        /// <summary>
        /// Gives each table the alias 't' plus mOrder and rewrites its linked columns to
        /// 'tN.column', then recurses into child statements, which continue the numbering: outer
        /// tables t0 and t1, a subquery's table t2.
        /// </summary>
        public void normalizeStmt(TCustomSqlStatement stmt)
        {
            for (int i = 0; i < stmt.Tables.Count(); i++)
            {
                stmt.Tables[i].TableAlias = "t" + mOrder;

                for (int j = 0; j < stmt.Tables[i].linkedColumns.Count(); j++)
                {
                    // A bare '*' with no prefix stays as it is; a prefixed star is rewritten like
                    // any other column.
                    if (stmt.Tables[i].linkedColumns[j].fieldAttrName == "*" &&
                        string.IsNullOrEmpty(stmt.Tables[i].linkedColumns[j].FieldPrefix))
                    {
                        continue;
                    }
                    // The new text goes into FieldAttr when present, else into ColumnName, and is
                    // built from fieldAttrName alone, so any earlier prefix is replaced.
                    if (stmt.Tables[i].linkedColumns[j].FieldAttr != null)
                        stmt.Tables[i].linkedColumns[j].FieldAttr.AsText = "t" + mOrder + "." + stmt.Tables[i].linkedColumns[j].fieldAttrName;
                    else
                        if (stmt.Tables[i].linkedColumns[j].ColumnName != null)

                       stmt.Tables[i].linkedColumns[j].ColumnName.AsText = "t" + mOrder + "." + stmt.Tables[i].linkedColumns[j].fieldAttrName;
                }

                mOrder++;

            }


            for (int j = 0; j < stmt.ChildNodes.Count(); j++)
            {
                if (stmt.ChildNodes[j] is TCustomSqlStatement)
                {
                    normalizeStmt(stmt.ChildNodes[j] as TCustomSqlStatement);
                }
            }
        }
    }
}
