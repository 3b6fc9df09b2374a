/*
 * Records one token's position, text and type while a unary minus is merged.
 */
using gudusoft.gsqlparser;

namespace ParametrizedQuery
{
    public class ExpresionToken
    {
        public int Position { get; set; }
        public string TokenText { get; set; }
        public TTokenType TokenType { get; set; }
        
    }
}
