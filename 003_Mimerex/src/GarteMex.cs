using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;

namespace Mimerex
{
	public class GarteMex
	{
        public const string CurrentGarteMex = "111dev";
        public const string CurrentMimerexVersion = "MIMEREX 11.1 DEV";

		public static bool CheckDbVersion(SqlConnection con,out string errMsg)
		{
			string dbVersion = "";
			using (var cmd = new SqlCommand("SELECT * FROM tDb",con))
			{
				using (var reader = cmd.ExecuteReader())
				{
					// An empty tDb, a NULL or a non-int column gives 0, so the check then fails
					// against the expected text; only the first row of tDb is read.
					int iDbVersion = reader.Read() ? (reader["iDbVersion"] as int?).GetValueOrDefault() : 0;

					// Version 100 stores its version as text in the Version column instead.
					if (iDbVersion == 100)
					{
						dbVersion = reader["Version"].ToString();
					}
					else
					{
						dbVersion = string.Format("{0}", iDbVersion);
					}
				}
			}
			// Comparison is ordinal and case-sensitive, so the stored text must match exactly.
			if(dbVersion != CurrentGarteMex)
			{
				errMsg = string.Format("Error: Database is version {0}, program requires version {1}", dbVersion, CurrentGarteMex);
				return false;
			}
			errMsg = "";
			return true;
		}
	}
}
