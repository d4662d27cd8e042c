using System;
using Microsoft.Data.SqlClient;

namespace Mimerex
{
    public class GarteMex
    {
        public const string CurrentGarteMex = "111dev";
        public const string CurrentMimerexVersion = "MIMEREX 11.1 DEV";

        public static bool CheckDbVersion(SqlConnection con, out string errMsg)
        {
            string dbVersion = "";
            using (var cmd = new SqlCommand("SELECT * FROM tDb", con))
            using (var reader = cmd.ExecuteReader())
            {
                // Only the first row of tDb is read. An empty tDb, or a missing or non-int
                // iDbVersion, becomes 0 and then fails the check as "0".
                int iDbVersion = reader.Read() ? (reader["iDbVersion"] as int?).GetValueOrDefault() : 0;
                // A value of 100 means the text Version column holds the real version. Any other
                // number is compared as its decimal string.
                if (iDbVersion == 100)
                    dbVersion = reader["Version"].ToString();
                else
                    dbVersion = string.Format("{0}", iDbVersion);
            }
            // The comparison is exact and case-sensitive.
            if (dbVersion != CurrentGarteMex)
            {
                errMsg = string.Format("Error: Database is version {0}, program requires version {1}", dbVersion, CurrentGarteMex);
                return false;
            }

            errMsg = "";
            return true;
        }
    }
}
