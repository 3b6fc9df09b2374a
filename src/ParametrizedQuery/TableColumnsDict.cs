/*
 * Caches column-name lists per table name in a case-sensitive dictionary; ParametrizedSql reads it
 * through its static TableDict.
 */
using System.Collections.Generic;

namespace ParametrizedQuery
{
    public class TableColumnsDict
    { 
        private Dictionary<string, List<string>> mTables;

        public TableColumnsDict()
        {
            mTables = new Dictionary<string, List<string>>();
        }

        public void AddTableWithColumns(string tableName, List<string> columns)
        {
            // The first list for a name is kept and later ones are ignored; the list itself is
            // stored, not copied.
            if (!mTables.ContainsKey(tableName))
            {
                mTables.Add(tableName, columns);
            }
        }

        public List<string> GetColumns(string tableName)
        {
            // An unknown table yields this new empty list.
            List<string> columns = new List<string>();
            if ( mTables.ContainsKey(tableName))
            {
                mTables.TryGetValue(tableName, out columns);
        
                return columns;
            }
            else
            {
                return columns;
            }
        }

        public bool IsTableExists( string tableName )
        {
            return mTables.ContainsKey(tableName);
        }
    }
}
