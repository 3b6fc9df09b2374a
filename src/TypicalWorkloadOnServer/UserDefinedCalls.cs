/*
 * SQL Server CLR routines. PG_WorkLoad parses one T-SQL statement and hands the first statement to
 * ParametrizedSql, which fills a list of table names. It then loads column lists for any of those
 * tables missing from the static ParametrizedSql.TableDict cache and reparses the parametrized
 * text with a column-metadata handler. After normalizing table aliases, it saves the query and its
 * parameter values through LBO_Query and reports the outcome in its out string. FN_IsFileExists
 * and PG_DeleteFile treat the file-name part of a path as a search pattern within its folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.SqlTypes;
using Microsoft.SqlServer.Server;
using gudusoft.gsqlparser;
using ParametrizedQuery;
using System.IO;

namespace TypicalWorkloadOnServer
{
    /// <summary>
    /// Trieda, v ktorej sa nachádzajú uživateľ definované volania
    /// </summary>
    public class UserDefinedCalls
    {

        /// <summary>
        /// procedúra sparametrizuje SQL dotaz a uloží ho spolu s hodnotami parametrov
        /// </summary>
        /// <param name="sqlQuery">SQL dotaz, ktorý sa má spracovať</param>
        /// <param name="error">výsledok spracovania alebo text chyby</param>
        [SqlProcedure]
        public static void PG_WorkLoad(string sqlQuery, out string error)
        {
            // Error starts empty, so any later non-empty value marks a failure. If parsing
            // succeeds but yields no statements, it stays empty rather than becoming "sucess".
            error = string.Empty; 
            try
            {        
                TGSqlParser sqlParser = new TGSqlParser(TDbVendor.DbVMssql);
                TGSqlParser converterStatement = new TGSqlParser(TDbVendor.DbVMssql);
                sqlParser.SqlText.Text = sqlQuery;

                // Zero means a successful parse. Any other value returns the parser's messages
                // instead.
                int ret = sqlParser.Parse();
                if (ret == 0)
                {
                    // Only the first statement is processed, and any further statements are
                    // ignored.
                    if (sqlParser.SqlStatements.Count() > 0)
                    {
                        List<string> metadata = new List<string>();
                        ParametrizedSql parSqlStmt = new ParametrizedSql(sqlParser.SqlStatements[0]);
                        parSqlStmt.MakeSqlParametrized(ref metadata);                      
                        // Column-read errors land in error. A save error can later replace them,
                        // and if they remain they keep the result from becoming "sucess".
                        error = FillTableColumns(metadata).ToString();
                        converterStatement.SqlText.Text = parSqlStmt.SqlStmtParametrized.PreparedSqlText;
                        // Removing the handler before adding it keeps it attached exactly once.
                        converterStatement.OnMetaDatabaseTableColumn -= new TOnMetaDatabaseTableColumn(parSqlStmt.metadataTableColumn);
                        converterStatement.OnMetaDatabaseTableColumn += new TOnMetaDatabaseTableColumn(parSqlStmt.metadataTableColumn);
                        converterStatement.Parse();
                        // The reparsed statement replaces the first-pass one, so alias
                        // normalization works on the parametrized tree.
                        parSqlStmt.SqlStmtParametrized = converterStatement.SqlStatements[0];
                        parSqlStmt.MakeTableAliasNormalized();
                        LBO_Query eqNew = new LBO_Query();
                        // Uppercasing and turning CRLF into spaces gives one-line text: "select
                        // a\r\nfrom t" becomes "SELECT A FROM T".
                        eqNew.query.Text = parSqlStmt.SqlStmtParametrized.PrettySql.ToUpper().Replace("\r\n", " ");
                        eqNew.query.ParametersCount = parSqlStmt.RealParametersCount;
                        eqNew.query.Type = parSqlStmt.SqlType;
                        //v tomto kroku odoslat dotaz
                        QueryParam newQueryParam = new QueryParam();

                        for (int i = 0; i < parSqlStmt.Parameters.Count; i++)
                        {
                            Param newParam = new Param();
                            newParam.Value = parSqlStmt.Parameters[i].Replace("\r\n", " ");
                            // Order is 1-based: the third parameter gets Order 3.
                            newParam.Order = i + 1;
                            newQueryParam.Params.Add(newParam);
                        }

                        eqNew.query.QueryParams.Add(newQueryParam);
                        // A non-empty response means the save reported an error, and its text
                        // overrides any column-read error.
                        StringBuilder stringResponse = eqNew.SaveWithParams(false);
                        if (stringResponse.Length > 0)
                        {
                            error = stringResponse.ToString();//error query
                        }

                        if (string.IsNullOrEmpty(error))
                        {
                            error = "sucess";
                        }
                    }
                }
                else
                {
                    Console.WriteLine("Vypis chyby:\n{0}",sqlParser.ErrorMessages);
                    error = sqlParser.ErrorMessages; //compiler error
                }

            }
            catch (Exception e)
            {   
                    // Exceptions never reach the caller. The full exception text, stack trace
                    // included, becomes the result.
                    error = e.ToString();
            }
        }

        /// <summary>
        /// uživateľ definovaná funkcia, ktorá overí, či súbor existuje na disku
        /// </summary>
        /// <param name="filePath">fyzická cesta k súboru</param>
        /// <returns></returns>
        [SqlFunction]
        public static bool FN_IsFileExists(string filePath)
        {
            // A file whose folder is missing, or a bare name with no folder, does not exist.
            if (!Directory.Exists(Path.GetDirectoryName(filePath)))
            {
                return false;
            }
            // The file-name part may hold wildcards such as "*.log", and the result is true when
            // at least one file in that folder matches.
            string[] files = Directory.GetFiles(Path.GetDirectoryName(filePath), Path.GetFileName(filePath), SearchOption.TopDirectoryOnly);
            return files.Length > 0;
        }

        /// <summary>
        /// uživateľom definovaná procedúra, ktorá vymaže súbory zodpovedajúce ceste na disku
        /// </summary>
        /// <param name="filePath">fyzická cesta k súboru na systéme</param>
        [SqlProcedure]
        public static void PG_DeleteFile(string filePath)
        {
            // Every match in the folder is deleted, with subfolders not searched, so a wildcard
            // pattern can remove several files.
            string[] files = Directory.GetFiles(Path.GetDirectoryName(filePath), Path.GetFileName(filePath), SearchOption.TopDirectoryOnly);
            foreach(var file in files)
            {
                File.Delete(file);
            }

        }

        /// <summary>
        /// Adds column lists to the shared ParametrizedSql.TableDict for tables not yet cached. It
        /// returns the collected read errors, or an empty builder when there are none.
        /// </summary>
        private static StringBuilder FillTableColumns(List<string> tablesList)
        {
            TableColumnsDB tableColumnsRead = new TableColumnsDB();
            StringBuilder errorString = new StringBuilder();
            StringBuilder columnReadErrors = new StringBuilder();
            List<string> columnsResult;


            foreach (string tableName in tablesList)
            {
                if (!ParametrizedSql.TableDict.IsTableExists(tableName))
                {
                    columnReadErrors.Append(tableColumnsRead.GetTableColumns(tableName, out columnsResult));
                    // A table that returns no columns is not cached, so a later call tries to read
                    // it again.
                    if (columnsResult.Count > 0)
                    {
                        ParametrizedSql.TableDict.AddTableWithColumns(tableName, columnsResult);
                    }
                }
            }

            if (columnReadErrors.Length > 0)
            {
                errorString.Append(columnReadErrors);
            }

            return errorString;
        }
    }


}
