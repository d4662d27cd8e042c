using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

namespace Mimerex.ImportAD
{
    /// <summary>
    /// The database side of the usermap switch: its map entries and the custom person properties
    /// that the database has.
    /// </summary>
    public class Db
    {
        /// <summary>Set by the caller before GetCustomPropertyMap is used.</summary>
        public static string ConnectionString;

        /// <summary>
        /// One usermap entry: a static value, or the name of the directory attribute to read.
        /// </summary>
        public class MapElement
        {
            public MapElement(string value, bool isStatic)
            {
                Value = value;
                IsStatic = isStatic;
            }

            public string Value { get; }
            public bool IsStatic { get; }
        }

        /// <summary>
        /// The custom person properties not removed, keyed "@tPersonCust_&lt;column&gt;", with the
        /// column's name as the value. Read anew on each call.
        /// </summary>
        public static Dictionary<string, string> GetCustomPropertyMap()
        {
            var map = new Dictionary<string, string>();
            using (var con = new SqlConnection(ConnectionString))
            {
                con.Open();
                using (var cmd = new SqlCommand("SELECT sColumn FROM tColumn WHERE sTable = @sTable AND Removed IS NULL", con))
                {
                    cmd.Parameters.Add("@sTable", SqlDbType.NVarChar, 255).Value = "tPersonCust";
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            string column = reader["sColumn"].ToString();
                            map["@tPersonCust_" + column] = column;
                        }
                    }
                }
            }
            return map;
        }
    }
}
