/*
 * Checks that the connected database carries the schema version this program requires, and returns
 * false with a printable message when it does not.
 */
using Microsoft.Data.SqlClient;

namespace Mimerex
{
    public class GarteMex
    {
        public const string CurrentGarteMex = "111dev";
        public const string CurrentMimerexVersion = "MIMEREX 11.1 DEV";

        public static bool CheckDbVersion(SqlConnection con, out string errMsg)
        {
            string DbVerStr = "";
            using (SqlCommand cmd = new SqlCommand(@"SELECT * FROM tDb", con))
            using (SqlDataReader rdr = cmd.ExecuteReader())
            {
                // Only the first row of tDb is read.
                // An empty tDb, or a missing or non-integer iDbVersion, counts as 0.
                int dbVersion = rdr.Read() ? (rdr["iDbVersion"] as int? ?? 0) : 0;
                // For version 100 the text column Version is compared; any other number is
                // compared as its decimal text, so an empty tDb compares "0".
                switch (dbVersion)
                {
                    case 100:
                        DbVerStr = rdr["Version"].ToString();
                        break;
                    default:
                        DbVerStr = $"{dbVersion}";
                        break;
                }
            }

            // The comparison is an exact, case-sensitive string match against CurrentGarteMex.
            if (DbVerStr != CurrentGarteMex)
            {
                errMsg = $"Error: Database is version {DbVerStr}, program requires version {CurrentGarteMex}";
                return false;
            }
            errMsg = "";
            return true;
        }
    }
}
