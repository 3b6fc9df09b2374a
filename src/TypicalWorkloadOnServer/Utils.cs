using System;

namespace TypicalWorkloadOnServer
{
    /// <summary>
    /// Pomocna trida pro obecne funkce pracujici s daty
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Metoda pro supernull - obsluha DBNull pro cisla
        /// </summary>
        /// <param name="num">Cislo k ulozeni</param>
        /// <returns>DBNull nebo int</returns>
        public static object SafeDBInt(int num)
        {
            // int.MinValue is the "not set" marker and becomes SQL NULL, so it can never be stored
            // as a real value.
            if (num == int.MinValue)
            {
                return DBNull.Value;
            }
            return num;
        }

        /// <summary>
        /// Supernull - obsluha DBNull pro int
        /// </summary>
        /// <param name="num">DBNull ci int z objektu</param>
        /// <returns>Cislo</returns>
        public static int SafeIntFromObj(object num)
        {
            // DBNull maps back to int.MinValue, matching SafeDBInt. A null reference is not
            // handled and throws at ToString.
            if (num == DBNull.Value)
            {
                return int.MinValue;
            }
            int _num;
            // The result of TryParse is ignored, so a value that cannot be parsed as an int
            // returns 0 rather than an error.
            int.TryParse(num.ToString(), out _num);
            return _num;
        }

        /// <summary>
        /// Metoda pro supernull - obsluha DBNull pro texty
        /// </summary>
        /// <param name="text">Text k ulozeni</param>
        /// <returns>DBNull nebo text</returns>
        public static object SafeDBVarchar(string text)
        {
            // Only null becomes SQL NULL. An empty string is stored as an empty string.
            if (text == null)
            {
                return DBNull.Value;
            }
            return text;

        }

        /// <summary>
        /// Supernull - obsluha null pro string
        /// </summary>
        /// <param name="text">Objekt s textem</param>
        /// <returns>Text nebo null</returns>
        public static object SafeStringFromObj(object text)
        {
            // DBNull, as a NULL column comes back, is null too.
            if (text == null || text == DBNull.Value)
            {
                return null;
            }
            return text.ToString();
        }


        /// <summary>
        /// Metoda pro supernull - obsluha DBNull pro bity
        /// </summary>
        /// <param name="value">Hodnota k ulozeni</param>
        /// <returns>Bit</returns>
        public static object SafeDBBit(bool value)
        {
            return value;
        }

        /// <summary>
        /// Metoda pro supernull - obsluha DBNull pro date
        /// </summary>
        /// <param name="value">Datum k ulozeni</param>
        /// <returns>DBNull nebo date</returns>
        public static object SafeDBDateTime(DateTime? value)
        {
            // A null value becomes SQL NULL. DateTime.MinValue is passed through unchanged and
            // lies outside the range of SQL DATETIME.
            if (!value.HasValue)
            {
                return DBNull.Value;
            }
            return value;
        }
    }
}
