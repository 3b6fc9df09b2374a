/*
 * Holds condition strings under one operator code; Typ starts at Int32.MinValue, meaning no
 * operator has been assigned yet.
 */
using System;
using System.Collections.Generic;

namespace ParametrizedQuery
{
    public class WhereConditionBuilder
    {
        public List<string> Items { get; set; }
        public int Typ { get; set; }


        public WhereConditionBuilder()
        {
            Items = new List<string>();
            Typ = Int32.MinValue;
        }
    }
    
}
