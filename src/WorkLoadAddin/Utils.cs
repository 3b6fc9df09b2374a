using System;
using System.IO;


// @desc Třída, která obsahuje metodu, která je globální a nemá nikam svoji vlasnikou  a dodatečně některé atributy
// umožnění která jsou globalné pojuzitelné v celé třídě Utils
namespace WorkLoadAddin
{
    // @desc Třída s pomocnými metodami
    public static class Utils {

        // @desc Jméno databáze v MS SQL SERVER
        public static string DATABASE_NAME = "pokus";

        // @desc Jméno Extended eventu, se kterým se bude pracovat
        public static string EXTENDED_EVENT_NAME = "MyEE";

        // @desc Cesta k logu obsahujícímu všechny provedené dotazy
        public static string EXTENDED_EVENT_FOLDER_PATH = "";

        // @desc Jméno jobu zajišťující běh extendent eventu, který se pravidelně ukládá do logu
        public static string EXTENDED_EVENT_METHOD_JOB_NAME = "MyEECatch";

        // @desc Jméno jobu zajišťující běh procedury uložující data do XML
        public static string RUNNING_QUERIES_METHOD_JOB_NAME = "MyRQCatch";

        // @desc Předloének connection stringu
        public static string CONNECTION_STRING_TEMPLATE = "Data Source=%%SERVER_NAME%%;Initial Catalog=%%DATABASE_NAME%%;User ID=%%USER_NAME%%;Password=%%PASSWORD%%";

        // @desc Cesta k umístění uživatelského nastavení parametrů pracant aplikace
        public static string USER_APPLICATION_PATH = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"WorkLoadAddin\settings.xml");

        // @desc TRUE pokud se jedná o zobrazení statistik
        public static bool FROM_CACHE = false;

        // @desc Metoda,k jednoduchému ladění kódu, výstup do souboru na předem definované cestě

        public static void Debug_message(string debug_string)
        {
            // The log goes to the user's temp folder, which every machine has.
            // Each entry ends with both "\n" and Environment.NewLine.
            File.AppendAllText(Path.Combine(Path.GetTempPath(), "WorkLoadAddin_debug.txt"),
                string.Format("{0} : {1} \n", DateTime.Now.ToString(), debug_string) + Environment.NewLine);
        }

        // @desc Odstranění souboru
        // @in filePath Cesta k soubru, který se má smazat
        public static void DeleteFile(string filePath)
        {        

            // The file name is used as a search pattern, so a name containing "*" or "?" deletes
            // every match in that folder. A missing folder throws.
            string[] files = Directory.GetFiles(Path.GetDirectoryName(filePath),
                Path.GetFileName(filePath),
                SearchOption.TopDirectoryOnly);

            foreach (string f in files)
                File.Delete(f);
        }

        // @desc Pro použití integeru do datbázové funknce, pokud int se rovná nejmenším číslem, vrací medotu DBNull
        // @in num
        // @return num, pokud num se nerovná Int32.MinValue, v opačném případě DBNull.Value
        public static object SafeDBInt(int num)
        {
            if (num == Int32.MinValue)
                return DBNull.Value;
            else
                return num;
        }

        // @desc Metoda naparsuje int z objektu, pokud objekt num je DBNull vrací Int32.MinValue
        // @in num
        // @return Int val, jinak 0 pokud se nepodaří parsovat nebo Int32.MinValue pokud v objektu num je DBNull
        public static int SafeIntFromObj(object num)
        {
            // DBNull maps back to Int32.MinValue, the same "not set" marker that SafeDBInt writes
            // as NULL.
            if (num == DBNull.Value)
                return Int32.MinValue;

            int val;

            // If parsing fails the result is silently 0, which cannot be told apart from a real 0.
            // A null argument throws at ToString.
            Int32.TryParse(num.ToString(), out val);

            return val;

        }

        // @desc metoda pro ochranu varchar v databázové metodě, pokud je null vrací DBNull.Value
        // @in text
        // @return text, pokuds text se nerovná null, v opačném případě DBNull.Value
        public static object SafeDBVarchar(string text)
        {
            if (text == null)
                return DBNull.Value;
            else
                return text;
        }

        // @desc Ochranný proceduvar, která pokyd je objekt null, null, jinak převede na string a vrací
        // @in text
        // @return Pokud je text null, pak null, jinak stringovou reprezentaci honoty text
        public static object SafeStringFromObj(object text)
        {
            // DBNull, as a NULL column comes back, is null too.
            if (text == null || text == DBNull.Value)
                return null;

            return text.ToString();
        }

        // @desc Ochrana proceduru typu Bool, null není možný
        public static object SafeDBBit(bool value)
        {
            return value;
        }

        // @desc OChrana proceduru, která jako null bere DBNull
        public static object SafeDBDateTime(DateTime? value)
        {
            // A null value becomes DBNull. DateTime.MinValue, the default Created in Query, is
            // passed through unchanged.
            if (value == null)
                return DBNull.Value;
            else
                return value;
        }
    }
}
