using System;
using System.Collections.Generic;
using System.Linq;


namespace WorkLoadAddin {
    /// <summary>
    /// A query row shaped for XML. Parameters holds one list of string values per recorded call.
    /// </summary>
    public class XmlQueryRecord {

        // @desc Klíč v tabulce
        public int QuerID;

        // @desc Text selectu
        public string Text;

        // @desc Celkový počet volání
        public int UsedCount;

        // @desc Celkový počet parametrů dotazu
        public int ParametersCount;

        // @desc Typ dotazu
        public string Type;

        // @desc Seznam parametrů dotazu
        public List<List<string>> Parameters;

        // @desc Init definuje nezbytné proměnné
        public XmlQueryRecord(int querId, string text, int usedCount, int parametersCount, string type) {
            QuerID = querId;
            Text = text;
            UsedCount = usedCount;
            ParametersCount = parametersCount;
            Type = type;

            Parameters = new List<List<string>>();
        }
        
        // @param vals Seznam parametrů, které se hledají ve stávajícím seznamu parametrů Parameters  
        // @desc Ověří zda se daný seznam parametrů nenachází ve stávajícím seznamu parametrů
        // @return True pokud vals je ve Parameters, jinak false
        public bool IsListOfValExists(List<string> vals) {
            // matchCount counts matching positions in one stored list and is reset for the next. vals
            // must be at least as long as every stored list, or vals[j] throws. An empty stored
            // list counts as a match.
            var matchCount = 0;
            for (int i = 0; i < Parameters.Count; i++) {
                for (int j = 0; j < Parameters[i].Count; j++) {
                    if (Parameters[i][j].Equals(vals[j]))
                        matchCount++;
                }
                
                // A match needs every position equal, so for a stored ["a","b"] and vals
                // ["a","b","c"] the result is true, because extra values in vals are ignored.
                if (matchCount == Parameters[i].Count)
                    return true;

                matchCount = 0;

            }

            return false;
        }

    }
}
