/*
 * Command-line tool that loads user rows from a CSV file into a session temp table and then
 * reconciles tPerson with it. People matched by the key column are updated; optionally, new ones
 * are inserted and unmatched ones are marked removed. Main maps CSV positions to column
 * definitions held in static dictionaries, from /cols or the header line, then inserts every line
 * with its line number. Validation queries on the temp table run before any tPerson change. All
 * SQL steps share one connection because the temp table exists only there.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Reflection;
using Microsoft.Data.SqlClient;
using System.Data;

namespace Mimerex.ImportUsersCsv
{
    class Program
    {
        /// <summary>
        /// Compared with tRole.RoleBehaviorId to find the role or roles that every non-guest person
        /// is added to.
        /// </summary>
        private const int RegisteredUsersRoleBehavior = 20;

        /// <summary>
        /// Filled by Parse in Main and read everywhere else through CmdParam ids, including inside
        /// CheckCellData for /utcdate.
        /// </summary>
        static CmdLine CmdLine = new CmdLine();


        static Dictionary<String, MimerexCol> MimerexSupportedCols = new Dictionary<String, MimerexCol>();

        /// <summary>
        /// Zero-based CSV position to definition, holding mapped positions only; '/cols
        /// Login,0,0,FullName' gives {0: Login, 3: FullName}. Its values drive GetInsertCommand and
        /// the update and insert builders.
        /// </summary>
        static Dictionary<int, MimerexCol> CsvColumnPos = new Dictionary<int, MimerexCol >();
        /// <summary>
        /// Reverse of CsvColumnPos, from column id to position. Its ContainsKey calls answer
        /// whether a column is in the CSV and catch a column listed twice.
        /// </summary>
        static Dictionary<int, int> CsvColumns = new Dictionary<int, int>();

        /// <summary>
        /// Key used when /key is absent. People are matched on it through WhereCondition, which for
        /// Login also accepts a match on SamAccountName.
        /// </summary>
        static MimerexCol KeyCol = new MimerexCol(MimerexCol.AcId.Login, "", "sPersonLogin", SqlDbType.NVarChar, 255, "SamAccountName");

        /// <summary>
        /// A single '#' makes this a local temp table that exists only on the connection that
        /// created it. Creation, row inserts and every later query must therefore share that
        /// connection.
        /// </summary>
        static string TmpTable = "#imp";

        #region CONNECTION STRING
        /// <summary>
        /// /con takes precedence. Otherwise '/server S /db D' builds 'Data Source=S;Initial
        /// Catalog=D;Integrated Security=True;TrustServerCertificate=True'. Null is returned when
        /// neither form is complete, which Main rules out before first use.
        /// </summary>
        static string ConStr
        {
            get
            {
                if (CmdLine[CmdParam.con].IsPresent)
                    return CmdLine[CmdParam.con].Value;
                if (CmdLine[CmdParam.server].IsPresent && CmdLine[CmdParam.db].IsPresent)
                    return "Data Source="+CmdLine[CmdParam.server].Value + ";Initial Catalog="+CmdLine[CmdParam.db].Value + ";Integrated Security=True;TrustServerCertificate=True";
                return null;
            }
        }
        #endregion

        #region FillMimerexSupportedCols
        /// <summary>
        /// Registers the built-in columns; a second call throws because Dictionary.Add rejects
        /// duplicate keys. Entries whose sqlname is null (ID, ManagerID, DelegateID, Company) live
        /// only in the temp table, where they resolve links and the account, and they can't be the
        /// key.
        /// </summary>
        static void FillMimerexSupportedCols()
        {
            MimerexSupportedCols.Add(MimerexCol.AcId.ID.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.ID, "Unique identification number of the person (releates to ManagerID, DelegateID)", null, SqlDbType.Int));
            MimerexSupportedCols.Add(MimerexCol.AcId.FullName.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.FullName, "Name and Surname", "sPerson", SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.Login.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.Login, "Username", "sPersonLogin", SqlDbType.NVarChar, 255, "SamAccountName"));
            // This constructor takes no description, so help shows the enum name 'Email' as its
            // text.
            MimerexSupportedCols.Add(MimerexCol.AcId.Email.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.Email, "sPersonEmail", SqlDbType.NVarChar, 255));
            MimerexSupportedCols.Add(MimerexCol.AcId.Phone.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.Phone, "Phone number", "sPersonPhone", SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.Mobile.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.Mobile, "Mobile phone number", "sPersonMobile", SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.Office.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.Office, "sPersonOffice", SqlDbType.NVarChar, 255));
            MimerexSupportedCols.Add(MimerexCol.AcId.Department.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.Department, "sPersonDepartment", SqlDbType.NVarChar, 255));
            MimerexSupportedCols.Add(MimerexCol.AcId.JobTitle.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.JobTitle, "Job Title", "sPersonWorkPosition", SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.Pswd.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.Pswd, "SHA1 hash of the user password", "sPersonPswd", SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.IsAccountDisabled.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.IsAccountDisabled, "Account is inactive (disabled).", "bPersonAccountDisabled", SqlDbType.Bit));
            // Length -1 makes this an nvarchar(max) temp column and an unsized parameter.
            MimerexSupportedCols.Add(MimerexCol.AcId.OtherContacts.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.OtherContacts, "Other contacts", "mPersonContact", SqlDbType.NVarChar, -1, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.Notes.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.Notes, "mPersonNotes", SqlDbType.NVarChar, -1));
            MimerexSupportedCols.Add(MimerexCol.AcId.City.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.City, "sPersonCity", SqlDbType.NVarChar, 255));
            MimerexSupportedCols.Add(MimerexCol.AcId.ManagerID.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.ManagerID, "Identification number of the manager of the person. ID must exists in CSV.", null, SqlDbType.Int));
            MimerexSupportedCols.Add(MimerexCol.AcId.PersonalNumber.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.PersonalNumber, "Personal number", "sPersonPersonalNumber", SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.DelegateID.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.DelegateID, "Identification nuber of the delegate (if person is out off office). ID must exists in CSV.", null, SqlDbType.Int));
            MimerexSupportedCols.Add(MimerexCol.AcId.OutOfOfficeSinceDate.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.OutOfOfficeSinceDate, "Datetime since person is out off office. All standard datetime format are supported.", "OutOfOfficeSince", SqlDbType.DateTime));
            MimerexSupportedCols.Add(MimerexCol.AcId.OutOfOfficeUntilDate.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.OutOfOfficeUntilDate, "Datetime until person is out off office. All standard datetime format are supported.", "OutOfOfficeUntil", SqlDbType.DateTime));
            MimerexSupportedCols.Add(MimerexCol.AcId.LocaleID.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.LocaleID, "Preffered user language ID code. For example: 1029=czech, 1033=english, 1031=german, ...", "iPersonLocaleId", SqlDbType.Int));
            MimerexSupportedCols.Add(MimerexCol.AcId.Company.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.Company, "Person Company name.", null, SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.FirstName.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.FirstName, "Name", "sFirstName", SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.LastName.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.LastName, "Surname", "sLastName", SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.TimeZone.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.TimeZone, "Name of the Windows timezone.", "TimeZone", SqlDbType.NVarChar, 64, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.AdGUID.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.AdGUID, "GUID from Active Directory", "sPersonAdGuid", SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.IsHidden.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.IsHidden, "Person is hidden", "bHidden", SqlDbType.Bit));
            MimerexSupportedCols.Add(MimerexCol.AcId.IsShared.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.IsShared, "Shared account", "bPersonShared", SqlDbType.Bit));
            MimerexSupportedCols.Add(MimerexCol.AcId.Country.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.Country, "Country", "sPersonCountry", SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.CountryAbbr.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.CountryAbbr, "Country abbreviation (2-chars)", "sPersonCountryAbbr", SqlDbType.NVarChar, 2, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.CountryCode.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.CountryCode, "Country code INT", "iPersonCountryCode", SqlDbType.Int));
            MimerexSupportedCols.Add(MimerexCol.AcId.AdPath.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.AdPath, "Active Directory Path", "sPersonAdPath", SqlDbType.NVarChar, 1024, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.AdSID.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.AdSID, "Active Directory SID", "sPersonSID", SqlDbType.NVarChar, 255, null));
            MimerexSupportedCols.Add(MimerexCol.AcId.PreferredLang.ToString().ToLower(), new MimerexCol(MimerexCol.AcId.PreferredLang, "Preferred language (2-chars)", "sPersonPreferredLanguage", SqlDbType.NVarChar, 2, null));

            //tPersonCust.* columns will be added dynamically in FillMimerexCustomSupportedCols
        }

        /// <summary>
        /// Maps an INFORMATION_SCHEMA DATA_TYPE name. Any other type, such as 'varchar' or
        /// 'bigint', falls back to NVarChar, so the cell is passed on as text.
        /// </summary>
        static SqlDbType ParseDbType(string sType)
        {
            switch (sType)
            {
                case "nvarchar": return SqlDbType.NVarChar;
                case "bit": return SqlDbType.Bit;
                case "int" : return SqlDbType.Int;
                case "float" : return SqlDbType.Float;
                case "datetime" : return SqlDbType.DateTime;
                case "date" : return SqlDbType.Date;
                default: return SqlDbType.NVarChar;
            }
        }

        static void FillMimerexCustomSupportedCols()
        {
            using (var conn = new SqlConnection(ConStr))
            {
                conn.Open();
                using (var cmd = new SqlCommand())
                {
                    cmd.Connection = conn;
                    cmd.CommandType = CommandType.Text;
                    cmd.CommandText = string.Format(@"SELECT 
    tColumn.iColumnId, tColumn.sTable, tColumn.sColumn, tColumn.sTitle, tColumn.Multiline, tColumn.mDescription, INFORMATION_SCHEMA.COLUMNS.DATA_TYPE AS sType, 
    INFORMATION_SCHEMA.COLUMNS.CHARACTER_MAXIMUM_LENGTH AS nLength, 
    CAST(CASE WHEN IS_NULLABLE = 'YES' THEN 1 WHEN IS_NULLABLE = 'NO' THEN 0 ELSE NULL END AS bit) AS bNull, tColumn.bUseColumnValue, 
    tColumn.nOrder 
FROM tColumn
    INNER JOIN INFORMATION_SCHEMA.COLUMNS ON INFORMATION_SCHEMA.COLUMNS.TABLE_NAME = tColumn.sTable AND INFORMATION_SCHEMA.COLUMNS.COLUMN_NAME = tColumn.sColumn 
WHERE (tColumn.sTable = 'tPersonCust') AND (tColumn.Removed IS NULL)
    AND NOT (INFORMATION_SCHEMA.COLUMNS.DATA_TYPE = 'int' AND bUseColumnValue = 1)
    AND NOT (tColumn.Type = 'user')");
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            SqlDbType type = ParseDbType(dr["sType"].ToString());
                            int nLength = 0;
                            // CHARACTER_MAXIMUM_LENGTH is NULL for non-text types, so the parse
                            // fails and the length becomes 0; nvarchar(max) reports -1. Both end
                            // up unsized.
                            try { nLength = int.Parse(dr["nLength"].ToString()); }
                            catch { nLength = 0; }

                            MimerexSupportedCols.Add(("@tPersonCust."+dr["sColumn"].ToString()).ToLower(),
                                new MimerexCol((int)dr["iColumnId"], dr["mDescription"].ToString(), "tPersonCust_" + (dr["sColumn"] ?? String.Empty).ToString(), type, nLength));
                        }
                    }
                }
            }
        }
        #endregion

        #region ShowHelp,ShowBanner
        static void ShowHelp()
        {
            Console.WriteLine(@"
Syntax: 
-------
ImportUsersCSV /csv <filepath> {[/con <conn. string>] | [/server <name> 
               /db <name>]} [/key <column>] [/cols <columnlist>] [/utcdate]
               [/nohdrs] [/add] [/remove] [/help]

Params:
-------
 /csv <filepath>     - path and filename to imported CSV file.
 /con <conn. string> - MIMEREX Asset database connection string (see note).
 /db <name>          - MIMEREX database name (see note).
 /server <name>      - SQL Server instance name (see note).
 /key <column>       - name of the key column. If not specified the ""Login""
                       is key column.
 /cols <columnlist>  - list of imported columns (see below).
 /utcdate            - datetime columns are in UTC.
 /nohdrs             - CSV file contains no column header line at 1st line.
                       If /nohdrs is specified, columns must be specified using
                       /cols switch.
 /add                - create new users from CSV.
 /remove             - remove users not in CSV.
 /help               - this help.

Supported columns:
------------------");
            foreach (MimerexCol col in MimerexSupportedCols.Values)
            {
                Console.ForegroundColor = ConsoleColor.White;
                Console.Write(string.Format("{0}", col.idName));
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.WriteLine(string.Format(" - {0}", col.desc));
            }
            Console.ForegroundColor = ConsoleColor.White;
            Console.Write(string.Format("Custom items"));
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine(string.Format(" - @tPersonCust.Item format"));

            Console.WriteLine(@"
Note:
-----
You can use ""/con"" switch and specify exact connection string, or just use
simple ""/server"" and ""/db"" switches with correct SQL server and database 
name.

Examples:
--------
ImportUsersCSV /csv ""D:\data.csv"" /server server\sql2005 /db mimerex
               /add /remove

ImportUsersCSV /csv ""D:\data.csv"" /server server\sql2005 /db mimerex
               /nohdrs /cols ""Login,0,0,FullName,0,0,Phone"" /add
");
        }

        static void ShowBanner()
        {
            string strVer = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            strVer = strVer.Substring(0, strVer.LastIndexOf("."));

            Console.WriteLine("MIMEREX Import users from CSV v{0}\r\nCopyright (c) 2020 MIMEREX, spol. s r.o.\r\n", strVer);
        }
        #endregion


        #region WriteXXXLine methods
        /// <summary>
        /// ResetColor restores the console colors so that later plain output isn't left red; the
        /// yellow and green variants do the same.
        /// </summary>
        static void WriteRedLine(string str)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(str);
            Console.ResetColor();
        }

        static void WriteYellowLine(string str)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(str);
            Console.ResetColor();
        }

        static void WriteGreenLine(string str)
        {
            Console.ForegroundColor = ConsoleColor.DarkGreen;
            Console.WriteLine(str);
            Console.ResetColor();
        }
        #endregion

        /// <summary>
        /// Returns 0 only when every step completes; any validation error or exception prints a
        /// message and returns 1. No tPerson row is touched until all CSV lines are in the temp
        /// table and the four report queries pass.
        /// </summary>
        static int Main(string[] args)
        {
            // Must run before a parse error can show help, since ShowHelp lists this dictionary.
            FillMimerexSupportedCols();

            ShowBanner();

            #region Read params from command line
            try
            {
                // Unknown, repeated or unbound arguments throw; the message is shown together with
                // the help.
                CmdLine.Parse(args);
            }
            catch (Exception exp)
            {
                WriteRedLine(exp.Message);
                ShowHelp();
                return 1;
            }
            #endregion

            #region MISSING PARAMETERS
            // Check missing params
            foreach (CmdParam prm in new CmdParam[] { CmdParam.csv, CmdParam.con })
            {
                // /csv is always required. /con may be replaced by giving both /server and /db.
                if (!CmdLine[prm].IsPresent)
                {
                    if(!(prm == CmdParam.con && CmdLine[CmdParam.server].IsPresent && CmdLine[CmdParam.db].IsPresent))
                    { 
                        WriteRedLine(string.Format("Error: Missing parameter '{0}'",CmdLine[prm].Name));
                        ShowHelp();
                        return 1;
                    }
                }
            }
            // Check needed params values
            foreach (CmdParam prm in new CmdParam[] { CmdParam.db, CmdParam.csv, CmdParam.server, CmdParam.con, CmdParam.cols, CmdParam.key })
            {
                // A switch given last, or directly before another switch, is present with a null
                // Value; the value-taking switches are rejected in that case.
                if (CmdLine[prm].IsPresent && CmdLine[prm].Value == null)
                {
                    WriteRedLine(string.Format("Error: Parameter '{0}' needs value", CmdLine[prm].Name));
                    ShowHelp();
                    return 1;
                }
            }
            #endregion

            #region READ KEY COLUMN
            // Resolved before the custom columns are loaded, so only built-in names are accepted.
            // A column with no tPerson column can't build WhereCondition and is refused.
            if (CmdLine[CmdParam.key].IsPresent)
            {
                string colname = CmdLine[CmdParam.key].Value.ToLower();
                if (MimerexSupportedCols.ContainsKey(colname))
                {
                    if (MimerexSupportedCols[colname].sqlname == null)
                    {
                        WriteRedLine(string.Format("Error: column '{0}' can't be used in '/key' switch.", CmdLine[CmdParam.key].Value));
                        return 1;
                    }
                    KeyCol = MimerexSupportedCols[colname];
                }
                else
                {
                    WriteRedLine(string.Format("Error: unknown column '{0}' in '/key' switch.", CmdLine[CmdParam.key].Value));
                    return 1;
                }
            }
            #endregion

            #region CHECK REQUIRED DB VERSION
            // A failed connection or query lands in the catch, which prints the full exception
            // text rather than only the message.
            try
            {
                using (var conn = new SqlConnection(ConStr))
                {
                    conn.Open();
                    string errors;
                    if(!GarteMex.CheckDbVersion(conn, out errors))
                    {
                        WriteRedLine(errors);
                        return 1;
                    }
                }
            }
            catch (Exception exp)
            {
                WriteRedLine(exp.ToString());
                return 1;
            }
            #endregion

            #region FILL MimerexSupportedCols with custom user columns
            try
            {
                // Runs only after the version check has passed with the same connection string.
                FillMimerexCustomSupportedCols();
            }
            catch (Exception exp)
            {
                WriteRedLine(exp.ToString());
                return 1;
            }
            #endregion

            #region BASIC PARAMS CHECKS
            //Test, /nohdrs requires /cols param
            if (CmdLine[CmdParam.nohdrs].IsPresent && !CmdLine[CmdParam.cols].IsPresent)
            {
                // Without a header line, the column positions can only come from /cols.
                WriteRedLine("Error: When '/nohdrs' is used, '/cols' parameter must be used too.");
                return 1;
            }
            #endregion

            // nHdrColCnt is the cell count every data line must have. It comes from the header, or
            // from the first data line when /cols is used. nLineCnt is the one-based number of the
            // last line read and becomes each row's lineNum.
            int nHdrColCnt = 0;
            int nLineCnt = 0;
            bool bErr = false;

            try
            {
                using (CSVReader sr = new CSVReader(CmdLine[CmdParam.csv].Value, System.Text.Encoding.Default))
                {
                    if (CmdLine[CmdParam.cols].IsPresent)
                    {   //Specified column list, use it:
                        // Names are not trimmed, so 'Login, FullName' fails on ' fullname'. A '0'
                        // entry reserves a position without mapping it:
                        // 'Login,0,0,FullName,0,0,Phone' maps positions 0, 3 and 6.
                        string[] colNames = CmdLine[CmdParam.cols].Value.Split(new char[] { ',' });
                        int nColCnt = -1;
                        foreach (string col in colNames)
                        {
                            string sNormCol = col.ToLower();
                            nColCnt++;
                            if (sNormCol == "0")
                                continue;   //Not used column 

                            if (MimerexSupportedCols.ContainsKey(sNormCol))
                            {
                                // Duplicates are detected by id. Every error is printed before the
                                // method returns, so all bad entries are listed at once.
                                if (CsvColumns.ContainsKey(MimerexSupportedCols[sNormCol].id))
                                {
                                    bErr = true;
                                    WriteRedLine(string.Format("Error: '/cols' switch: duplicit column '{0}'", sNormCol));
                                }
                                else
                                {
                                    CsvColumnPos.Add(nColCnt, MimerexSupportedCols[sNormCol]);
                                    CsvColumns.Add(MimerexSupportedCols[sNormCol].id, nColCnt);
                                }
                            }
                            else
                            {
                                bErr = true;
                                WriteRedLine(string.Format("Error: '/cols' switch: unknown column '{0}'", col));
                            }
                        }
                        if (bErr)
                        {
                            return 1;
                        }
                    }
                    else
                    {   //Not specified column list, use CSV file header
                        // Unknown headers, including an empty one, are skipped with a warning,
                        // while a known header that repeats is an error.
                        string[] hdrs = sr.GetCSVLine();            //First line is always header, because when missign /cols 
                                                                    //and only one line into CSV then it fails.
                        nLineCnt++;

                        // The full header width, mapped or not, is the width every data line must
                        // match.
                        nHdrColCnt = hdrs.Length;
                        int nColCnt = -1;
                        foreach (string col in hdrs)
                        {
                            string sNormCol = col.ToLower();
                            nColCnt++;
                            if (MimerexSupportedCols.ContainsKey(sNormCol))
                            {
                                if (CsvColumns.ContainsKey(MimerexSupportedCols[sNormCol].id))
                                {
                                    bErr = true;
                                    WriteRedLine(string.Format("Error: CSV columns: duplicit column '{0}'", sNormCol));
                                }
                                else
                                {
                                    CsvColumnPos.Add(nColCnt, MimerexSupportedCols[sNormCol]);
                                    CsvColumns.Add(MimerexSupportedCols[sNormCol].id, nColCnt);
                                }
                            }
                            else
                            {
                                WriteYellowLine(string.Format("Warning: CSV columns: unknown column '{0}', skiping", col));
                            }
                        }
                        if (bErr)
                            return 1;
                    }

                    // These checks run on the mapping alone, before any database work: ManagerID
                    // and DelegateID need ID, a name must be derivable, and the key column must be
                    // mapped.
                    if (!CheckMissingIds())
                        return 1;

                    if (!CheckFirstLastName())
                        return 1;

                    if (!CsvColumns.ContainsKey(KeyCol.id))
                    {
                        WriteRedLine(string.Format("Error: CSV doesn't contain KEY column '{0}'.",KeyCol.idName));
                        return 1;
                    }

                    //All right, Read CSV, Process, Write database ==========================================

                    using (SqlConnection conn = new SqlConnection(ConStr))
                    {
                        // This connection holds the temp table for the rest of the import; closing
                        // it drops the table.
                        conn.Open();
                        using (var cmd = new SqlCommand())
                        {
                            cmd.Connection = conn;
                            // The temp table gets a column for every registered column, mapped or
                            // not. Later queries can therefore refer to i.[FirstName], i.[Company]
                            // or i.ManagerID and simply read NULL when the CSV lacks them.
                            cmd.CommandText = Program.GetCreateTmpTableCommand();
                            cmd.ExecuteNonQuery();

                            //First line CSV has header -> skip it.
                            if(nLineCnt == 0 && !CmdLine[CmdParam.nohdrs].IsPresent)
                            {
                                // With /cols but without /nohdrs, the first line is a header that
                                // hasn't been read yet, so it is skipped. When the header was
                                // already read, nLineCnt is 1 and nothing is skipped.
                                sr.GetCSVLine();
                                nLineCnt++;
                            }

                            // The text is built once from CsvColumnPos; only the parameters change
                            // from line to line.
                            cmd.CommandText = Program.GetInsertCommand();
                            //Copy sr records to tmp table
                            string[] tabCells;

                            while ((tabCells = sr.GetCSVLine()) != null)
                            {
                                // With /cols, the first data line sets the width: if it has 7
                                // cells, a later line of 6 stops the import.
                                if (nHdrColCnt == 0)
                                    nHdrColCnt = tabCells.Length;   //Not specified /cols but column count differs -> it's first line only

                                nLineCnt++;

                                // A width mismatch aborts everything. Rows already loaded exist
                                // only in the temp table, so tPerson is unchanged.
                                if (tabCells.Length != nHdrColCnt)
                                {
                                    WriteRedLine(string.Format("Line {0}: bad number of columns (header cnt={1}, line cnt={2})", nLineCnt, nHdrColCnt, tabCells.Length));
                                    return 1;
                                }
                                int nCellCount = -1;

                                // Parameters are rebuilt for each line, starting with lineNum,
                                // which the report queries print back.
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add("lineNum", SqlDbType.Int).Value = nLineCnt;
                                foreach(string cell in tabCells)
                                {
                                    nCellCount++;       //Count columns only for processig
                                    // Cells at unmapped positions, including those marked '0' in
                                    // /cols, are ignored.
                                    if(CsvColumnPos.ContainsKey(nCellCount))
                                    {
                                        MimerexCol coldef = CsvColumnPos[nCellCount];

                                        // DBNull (an empty cell) is a valid value; only null means
                                        // the cell failed to parse. The break leaves the parameter
                                        // set short, and the count check below uses that to skip
                                        // the line.
                                        object val = Program.CheckCellData(cell, coldef);
                                        if (val == null)
                                        {
                                            WriteYellowLine(string.Format("Line {0}, col {1}: bad value '{2}', skipping line...", nLineCnt, nCellCount, cell));
                                            break;
                                        }

                                        // Text columns with a length get sized parameters; int,
                                        // bit, date types and nvarchar(max) are added without a
                                        // size.
                                        if (coldef.len > 0)
                                            cmd.Parameters.Add(coldef.idName, coldef.type, coldef.len).Value = val;
                                        else
                                            cmd.Parameters.Add(coldef.idName, coldef.type).Value = val;
                                    }
                                }

                                // A complete line has lineNum plus one parameter per mapped
                                // column, so 3 mapped columns need 4. A line cut short by a bad
                                // value gets a warning and is never inserted, but the import goes
                                // on.
                                if (cmd.Parameters.Count == CsvColumnPos.Count+1)
                                    cmd.ExecuteNonQuery();
                            }

                            // All four reports run before the decision, so every problem line is
                            // printed in one pass.
                            bErr = false;
                            if (Program.ReportMissingManagerDelegate(cmd))
                                bErr = true;

                            if (Program.ReportBadFirstLastFullName(cmd))          //FirstName/LastName is not filled and FullName isn't too
                                bErr = true;

                            if (Program.ReportNoKeyColValues(cmd))                //KEY empty
                                bErr = true;

                            if (Program.ReportNoIdAndManagerIdOrDelegateIdRows(cmd))
                                bErr = true;

                            if (bErr)
                                return 1;

                            // Update PersonId of existing users
                            Program.UpdateImportTablePersonId(cmd);

                            
                            // Must follow the PersonId update: without /add, only the companies of
                            // people already matched (PersonId set) are created. It runs before
                            // the person updates and inserts, which look companies up in tAccount
                            // by name.
                            Program.CreateNewCompanies(cmd, CmdLine[CmdParam.add].IsPresent);   //Include in companies new users too
                            // Updates every person matched by the key, including people currently
                            // marked removed.
                            Program.UpdatePeopleByCSV(cmd);     //Existing users (PersonId is not null)

                            if(CmdLine[CmdParam.add].IsPresent)
                            {
                                // Clears the removal date of matched people. The insert that
                                // follows only adds rows with no key match at all, so these people
                                // are not duplicated.
                                Program.RecoverRemovedPeopleByCSV(cmd);

                                Program.InsertNewPeopleFromCSV(cmd);

                                // Update PersonId - new users
                                Program.UpdateImportTablePersonId(cmd);
                                
                                #region ADD NEW USERS TO 'REGISTERED USERS' GROUP (public group, all person have to be its member)
                                // Adds every non-guest person who is in no role of that behavior,
                                // not only the people inserted just now.
                                AddNewToRegisteredUsersGroup(cmd);
                                #endregion

                                // Both procedures run after the group membership changes; what
                                // they do is defined in the database.
                                Program.UpdateIncludedGroupMembership(cmd);
                                Program.UpdateHdSectionRightsCache(cmd);
                            }

                            if (CmdLine[CmdParam.remove].IsPresent)
                            {
                                // Runs after the update and insert steps. People without a key
                                // match in the CSV get a removal date rather than being deleted.
                                Program.RemovePeopleNotInCsv(cmd);
                            }
                            

                            // Runs last, so people inserted above already have their PersonId in
                            // the temp table.
                            Program.UpdateManagerDelegateLinks(cmd);
                        }

                        // Person manager update is executed only once after all users updates and adding
                        SqlCommand cmdUpdatePersonManager = new SqlCommand("spUpdatePersonManager", conn);
                        cmdUpdatePersonManager.CommandType = CommandType.StoredProcedure;
                        cmdUpdatePersonManager.ExecuteNonQuery();
                    }
                }
            }
            catch(Exception exp)
            {
                // Catches failures from the CSV reader and from every SQL step, and prints the
                // full exception text.
                WriteRedLine(exp.ToString());
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Rows that name a manager or delegate but carry no ID of their own can't be linked. Each
        /// one is reported, and a true result makes Main abort.
        /// </summary>
        private static bool ReportNoIdAndManagerIdOrDelegateIdRows(SqlCommand cmd)
        {
            bool bErr = false;
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = String.Format("select lineNum from {0} where coalesce(ManagerID,DelegateID) is not null and ID is null", Program.TmpTable);
            using (var rdr = cmd.ExecuteReader())
            {
                while(rdr.Read())
                {
                    bErr = true;
                    WriteRedLine(String.Format("Line {0}: (ManagerID or DelegateID) is not empty but ID is empty.",rdr["lineNum"].ToString(), KeyCol.idName));
                }
            }
            return bErr;
        }

        /// <summary>
        /// isnull(...,'')='' matches both NULL and empty values. Empty cells already arrive as NULL
        /// because CheckCellData turns '' into DBNull.
        /// </summary>
        private static bool ReportNoKeyColValues(SqlCommand cmd)
        {
            bool bErr = false;
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = String.Format("select lineNum from {0} where isnull([{1}],'')=''", Program.TmpTable, KeyCol.idName);
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    bErr = true;
                    WriteRedLine(String.Format("Line {0}: Empty value for key column '{1}'.", rdr["lineNum"].ToString(), KeyCol.idName));
                }
            }
            return bErr;
        }

        /// <summary>
        /// A row passes if it has FullName, or both FirstName and LastName; the name built in the
        /// insert and update relies on this.
        /// </summary>
        private static bool ReportBadFirstLastFullName(SqlCommand cmd)
        {
            bool bErr = false;
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = String.Format("select lineNum, FullName, FirstName, LastName from {0} where FullName is null and (FirstName is null or LastName is null)", Program.TmpTable);
            using (var rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {
                    bErr = true;
                    WriteRedLine(String.Format("Line {0}: FullName='{1}', FirstName='{2}', LastName='{3}'.", 
                        rdr["lineNum"].ToString(), rdr["FullName"].ToString(), rdr["FirstName"].ToString(), rdr["LastName"].ToString()));
                }
            }
            return bErr;
        }

        /// <summary>
        /// Matches people by the key through WhereCondition and resets dPersonRemoved to NULL for
        /// those found in the CSV.
        /// </summary>
        private static void RecoverRemovedPeopleByCSV(SqlCommand cmd)
        {
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = String.Format(
                @"update p set p.dPersonRemoved=null
from tPerson p
	join {0} i on {1}
where p.dPersonRemoved is not null
	and i.lineNum is not null", Program.TmpTable, KeyCol.WhereCondition);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Only people matched by PersonId are touched, so UpdateImportTablePersonId must already
        /// have run for both existing and new people.
        /// </summary>
        private static void UpdateManagerDelegateLinks(SqlCommand cmd)
        {
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.Text;
            // Managers and delegates are found by the CSV ID column, not by key. A delegate must
            // also have the same Company as the person, with two empty companies counting as
            // equal. If there is no match, the left join sets the link to null. A link whose column
            // the CSV lacks is left as it is.
            cmd.CommandText = String.Format(
@"update p 
set p.liPersonManagerPersonId={1},
	p.liPersonDelegatePersonId={2}
from tPerson p
	join {0} i on i.PersonId=p.iPersonId
	left join {0} m on m.ID=i.ManagerID
	left join {0} d on d.ID=i.DelegateID and isnull(d.Company,'')=isnull(i.Company,'')", Program.TmpTable,
                CsvColumns.ContainsKey((int)MimerexCol.AcId.ManagerID) ? "m.PersonId" : "p.liPersonManagerPersonId", CsvColumns.ContainsKey((int)MimerexCol.AcId.DelegateID) ? "d.PersonId" : "p.liPersonDelegatePersonId");
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Checks the mapping before any row is read; individual rows are checked again by
        /// ReportBadFirstLastFullName.
        /// </summary>
        private static bool CheckFirstLastName()
        {
            // Either FullName or both name parts are required.
            if (CsvColumns.ContainsKey((int)MimerexCol.AcId.FullName))  //FullName
                return true;
            if(CsvColumns.ContainsKey((int)MimerexCol.AcId.FirstName) && CsvColumns.ContainsKey((int)MimerexCol.AcId.LastName))    //FirstName & LastName columns
                return true;

            WriteRedLine(string.Format("Error: {0} and {1} or {2} is missing in CSV.", MimerexCol.AcId.FirstName.ToString(), MimerexCol.AcId.LastName.ToString(), MimerexCol.AcId.FullName.ToString()));
            return false;
        }

        /// <summary>
        /// Sets PersonId for every temp row whose key matches a tPerson row, removed or not; rows
        /// with no match keep NULL. It is called before the updates and again after the inserts. It
        /// keeps whatever CommandType the previous step set, which is Text at both call sites.
        /// </summary>
        private static void UpdateImportTablePersonId(SqlCommand cmd)
        {
            cmd.Parameters.Clear();
            cmd.CommandText =
            String.Format(
@"update i set i.PersonId=p.iPersonId
from tPerson p 
    join {0} i on {1}
where i.lineNum is not null", Program.TmpTable, KeyCol.WhereCondition);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Self-joins the temp table on ID to find ManagerID or DelegateID values that no CSV row
        /// carries; ManagerID 5 with no row of ID 5 is reported. This is the first query on cmd, so
        /// the default Text CommandType applies.
        /// </summary>
        private static bool ReportMissingManagerDelegate(SqlCommand cmd)
        {
            bool bErr = false;
            cmd.Parameters.Clear();
            cmd.CommandText = string.Format(
@"
select i.lineNum, i.ManagerID man, i.DelegateID deleg
from {0} i
	left join {0} m on m.ID=i.ManagerID
	left join {0} d on d.ID=i.DelegateID
where (i.ManagerID is not null and m.ID is null)
	or (i.DelegateID is not null and d.ID is null)", Program.TmpTable);
            using (var rdr = cmd.ExecuteReader())
            {
                if (rdr.HasRows)
                    bErr = true;
                while (rdr.Read())
                {
                    string lineNum = rdr["lineNum"].ToString();
                    string man = rdr["man"].ToString();
                    string deleg = rdr["deleg"].ToString();

                    if (man.Length > 0)
                    {
                        WriteRedLine(string.Format("Line {0}: 'ManagerID={1}' not exists in CSV", lineNum, man));
                    }
                    if (deleg.Length > 0)
                    {
                        WriteRedLine(string.Format("Line {0}: 'DelegateID={1}' not exists in CSV", lineNum, deleg));
                    }
                }
            }
            return bErr;
        }

        /// <summary>
        /// Marks every active person that no CSV row matches by key as removed, using the current
        /// UTC time. System and guest people, and those whose PersonBehaviorId isn't 1, are left
        /// alone.
        /// </summary>
        private static void RemovePeopleNotInCsv(SqlCommand cmd)
        {
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = String.Format(
            @"update p 
    set p.dPersonRemoved=GetUtcDate() 
from tPerson p 
    left join {0} i on {2} 
where i.[{1}] is null 
    and p.dPersonRemoved is null
    and p.bPersonSystem=0 
    and p.bPersonGuest=0
    AND p.PersonBehaviorId = 1", Program.TmpTable, KeyCol.idName, KeyCol.WhereCondition);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Inserts each company name from the CSV that has no tAccount row yet, once per name
        /// because of the group by. The creator is the person with bPersonSystem=1; the subquery
        /// must return a single row or the insert fails.
        /// </summary>
        private static void CreateNewCompanies(SqlCommand cmd, Boolean includeNewUsers)
        {
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText =
                String.Format(
@"insert into tAccount(sAccount,dCreated,liCreatedPersonId)
select
	i.Company,
	getutcdate(),
	(select iPersonId from tPerson where bPersonSystem=1)
from {0} i
	left join tAccount a on a.sAccount=i.Company
where a.iAccountId is null
    and i.Company is not null
{1}
group by i.Company", Program.TmpTable, includeNewUsers ? "" : "and i.PersonId is not null");
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Pairs every non-guest person who belongs to none of the roles with RoleBehaviorId 20
        /// with each such role. If no role has that behavior, the cross join is empty and nothing
        /// is inserted.
        /// </summary>
        private static void AddNewToRegisteredUsersGroup(SqlCommand cmd)
        {
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.Text;
            cmd.CommandText = @"insert into tRolePerson (liRolePersonPersonId, liRolePersonRoleId)
                select p.iPersonId, re.iRoleId
                from tPerson p
                    left join(
                        select rp.liRolePersonPersonId
                        from tRole r
                            join tRolePerson rp on rp.liRolePersonRoleId=r.iRoleId and r.RoleBehaviorId=@registeredUsers
                    ) rpe on rpe.liRolePersonPersonId=p.iPersonId
                    cross join (select iRoleId from tRole where RoleBehaviorId=@registeredUsers) re
                where rpe.liRolePersonPersonId is null
                and p.bPersonGuest=0";
            cmd.Parameters.Add("registeredUsers", SqlDbType.Int).Value = RegisteredUsersRoleBehavior;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Sets StoredProcedure, so the steps that follow reset CommandType to Text before running
        /// text queries.
        /// </summary>
        private static void UpdateIncludedGroupMembership(SqlCommand cmd)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = "spRefreshRolePersonMembership";
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.ExecuteNonQuery();
        }

        private static void UpdateHdSectionRightsCache(SqlCommand cmd)
        {
            cmd.Parameters.Clear();
            cmd.CommandText = "spUpdateHdSectionRightsCache";
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Builds a column list and a matching value list in two passes over CsvColumnPos with the
        /// same filters, then appends defaults for the absent flag and name columns in the same
        /// order in both. New people are the temp rows with no key match in tPerson. Their account
        /// is the tAccount row whose name equals Company ignoring case, or NULL.
        /// </summary>
        private static void InsertNewPeopleFromCSV(SqlCommand cmd)
        {
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.Text;
            string cols = "";
            
            foreach (MimerexCol col in CsvColumnPos.Values)
            {
                if (col.sqlname != null && col.innerId != MimerexCol.AcId.CustomColumn)
                {
                    // Login supplies two target columns, sPersonLogin and then SamAccountName,
                    // which the value pass matches with two expressions.
                    cols += String.Format("{0},", col.sqlname);
                    if (!String.IsNullOrEmpty(col.sqlname2))
                    {
                        cols += String.Format("{0},", col.sqlname2);
                    }
                }
            }
            // IsAccountDisabled, FullName, IsHidden and IsShared, when absent, get default values
            // in the same order in vals.
            if (!CsvColumns.ContainsKey((int)MimerexCol.AcId.IsAccountDisabled))
            {
                cols += String.Format("{0},", MimerexSupportedCols[MimerexCol.AcId.IsAccountDisabled.ToString().ToLower()].sqlname);
            }
            if (!CsvColumns.ContainsKey((int)MimerexCol.AcId.FullName))
            {
                cols += String.Format("{0},", MimerexSupportedCols[MimerexCol.AcId.FullName.ToString().ToLower()].sqlname);
            }
            if (!CsvColumns.ContainsKey((int)MimerexCol.AcId.IsHidden))    //bHidden
            {
                cols += String.Format("{0},", MimerexSupportedCols[MimerexCol.AcId.IsHidden.ToString().ToLower()].sqlname);
            }
            if (!CsvColumns.ContainsKey((int)MimerexCol.AcId.IsShared))    //bPersonShared
            {
                cols += String.Format("{0},", MimerexSupportedCols[MimerexCol.AcId.IsShared.ToString().ToLower()].sqlname);
            }
            // New people are never system or guest accounts, and they all share one creation time.
            cols += "bPersonSystem,bPersonGuest,dPersonCreated";

            string vals = "";
            foreach (MimerexCol col in CsvColumnPos.Values)
            {
                if (col.sqlname != null)
                {
                    if (col.id == (int)MimerexCol.AcId.FullName)    //PersonName JUST sPerson column
                    {
                        //1) i.FirstName+' '+i.LastName in case ID=1 (FullName) null or empty
                        vals += String.Format("case when isnull(i.[{0}],'')='' then i.[{1}] + ' ' + i.[{2}] else i.[{0}] end,", col.idName, MimerexCol.AcId.FirstName.ToString(), MimerexCol.AcId.LastName.ToString());
                    }
                    else
                        // login without '@' goes to SamAccountName when AdGUID is present, otherwise to sPersonLogin
                    if(col.id == (int)MimerexCol.AcId.Login) {
                        // With an AdGUID column, a login without '@' whose AdGUID is not null goes
                        // to SamAccountName and leaves sPersonLogin NULL, while a value containing
                        // '@' goes to sPersonLogin. Without an AdGUID column the test is 1=0, so
                        // the value always goes to sPersonLogin.
                        string hasAdGuid = CsvColumns.ContainsKey((int)MimerexCol.AcId.AdGUID) ? "i.[" + MimerexCol.AcId.AdGUID.ToString()+"] is not null" : "1=0";
                        vals += String.Format("case when isnull(i.[{0}],'') not like '%@%' and {1} then null else i.[{0}] end as sPersonLogin,",
                            col.idName, hasAdGuid);
                        vals += String.Format("case when isnull(i.[{0}],'') not like '%@%' and {1} then i.[{0}] else null end as SamAccountName,", col.idName, hasAdGuid);
                    }
                    else if (col.innerId != MimerexCol.AcId.CustomColumn)
                    {
                        // Other mapped columns copy the temp value unchanged; custom columns are
                        // written afterwards by UpdatePeopleByCSVCustom.
                        vals += String.Format("i.[{0}],", col.idName);
                    }
                }
            }
            if(!CsvColumns.ContainsKey((int)MimerexCol.AcId.IsAccountDisabled))
            {
                vals += "0,";
            }
            if (!CsvColumns.ContainsKey((int)MimerexCol.AcId.FullName))    //FullName missing => Compose from FirstName + LastName
            {
                // ReportBadFirstLastFullName has already rejected rows that lack either part, so
                // this concatenation has both parts for every row that reaches it.
                vals += String.Format("i.{0}+' '+i.{1},", MimerexCol.AcId.FirstName.ToString(), MimerexCol.AcId.LastName.ToString());
            }
            if (!CsvColumns.ContainsKey((int)MimerexCol.AcId.IsHidden))    //bHidden
            {
                vals += "0,";
            }
            if (!CsvColumns.ContainsKey((int)MimerexCol.AcId.IsShared))    //bPersonShared
            {
                vals += "0,";
            }
            vals += "0,0,GetUtcDate()";             //GetUtcDate => Time is same for all inserted persons (+ fast)

            cmd.CommandText = String.Format(@"insert into tPerson ({0},liAccountId) 
select 
    {1},
    ac.iAccountId
from {2} i 
    left join tPerson p on {3}
    left join tAccount ac on lower(ac.sAccount)=lower(i.[Company])
where p.iPersonId is null", cols, vals, Program.TmpTable, KeyCol.WhereCondition);
            cmd.ExecuteNonQuery();

            // There, only tPersonCust rows that already exist for a person are updated; the call
            // inserts none.
            UpdatePeopleByCSVCustom(cmd);
        }

        /// <summary>
        /// Updates every non-system, non-guest person with PersonBehaviorId 1 that the key matches,
        /// with one SET item per mapped column, then writes the custom columns. With a Company
        /// column, the account link becomes the tAccount row matching Company ignoring case, or
        /// NULL when no row matches.
        /// </summary>
        private static void UpdatePeopleByCSV(SqlCommand cmd)
        {
            cmd.Parameters.Clear();
            cmd.CommandType = CommandType.Text;
            string sQCols = "";
            foreach (MimerexCol col in CsvColumnPos.Values)
            {
                if (col.sqlname != null)
                {
                    // The key column is not rewritten because it already matched; Login is the
                    // exception and is rewritten even when it is the key.
                    if (col.id == KeyCol.id && col.innerId != MimerexCol.AcId.Login)
                        continue;   //Login updates tPerson.sPersonLogin even if KEY is ID or some other key
                    if (col.innerId == MimerexCol.AcId.FullName)
                        sQCols += string.Format("p.{0}=case when isnull(i.[{1}],'')='' then i.[{2}] + ' ' + i.[{3}] else i.[{1}] end,", col.sqlname, col.idName, MimerexCol.AcId.FirstName.ToString(), MimerexCol.AcId.LastName.ToString());
                    else
                    if (col.innerId == MimerexCol.AcId.Login) //Login -> update bot sPersonLogin/SamAccountName if empty or '%@%' 
                    {                                       //              sPersonLogin/SamAccountName 
                        // For an incoming value without '@' on a person with an AD GUID (stored,
                        // or present in the CSV), sPersonLogin keeps an old value that contains
                        // '@' and is NULLed otherwise, and SamAccountName takes the new value. In
                        // every other case sPersonLogin takes the new value, and SamAccountName
                        // keeps its old value only if it has no '@' and the person has an AD GUID.
                        // All conditions read the pre-update row.
                        string hasAdGuid = CsvColumns.ContainsKey((int)MimerexCol.AcId.AdGUID) ? "or i.[" + MimerexCol.AcId.AdGUID.ToString() + "] is not null" : "";
                        sQCols += string.Format("p.{0} = case when isnull(i.[{1}],'') not like '%@%' and (p.sPersonAdGuid is not null {2}) then case when isnull(p.{0},'') not like '%@%' and (p.sPersonAdGuid is not null {2}) then null else p.{0} end else i.[{1}] end,", col.sqlname, col.idName, hasAdGuid);
                        sQCols += string.Format("p.{0} = case when isnull(i.[{1}],'') not like '%@%' and (p.sPersonAdGuid is not null {2}) then i.[{1}] else case when isnull(p.{0},'') not like '%@%' and (p.sPersonAdGuid is not null {2}) then p.{0} else null end end,", col.sqlname2, col.idName, hasAdGuid);
                    }
                    else
                    if (col.innerId != MimerexCol.AcId.CustomColumn)
                        sQCols += string.Format("p.{0}=i.[{1}],", col.sqlname, col.idName);
                }
            }
            // When FullName isn't mapped, the name is rebuilt from FirstName and LastName on every
            // update.
            if (!CsvColumns.ContainsKey((int)MimerexCol.AcId.FullName))    //FullName missing => Compose from FirstName + LastName
            {
                sQCols += string.Format("p.{0}=i.{1}+' '+i.{2}", MimerexSupportedCols[MimerexCol.AcId.FullName.ToString().ToLower()].sqlname, MimerexCol.AcId.FirstName.ToString(), MimerexCol.AcId.LastName.ToString());
            }

            // Drops the trailing comma left by the per-column items.
            sQCols = sQCols.TrimEnd(new char[] { ',' });
            // Without a Company column the account link is left as it is.
            cmd.CommandText = string.Format(@"update p set 
    {3},
    p.liAccountId={2}        
from tPerson p 
    join {0} i on {1}
    left join tAccount ac on lower(ac.sAccount)=lower(i.[Company])
where p.bPersonSystem=0
    and p.bPersonGuest=0
    AND p.PersonBehaviorId=1
", Program.TmpTable, KeyCol.WhereCondition, CsvColumns.ContainsKey((int)MimerexCol.AcId.Company) ? "ac.iAccountId" : "p.liAccountId", sQCols);
            cmd.ExecuteNonQuery();

            UpdatePeopleByCSVCustom(cmd);
        }

        /// <summary>
        /// Writes each mapped custom column to its tPersonCust column, found by stripping the
        /// 'tPersonCust_' prefix from sqlname, so temp column tPersonCust_X feeds pc.X. Returns
        /// without running a query when no custom column is mapped.
        /// </summary>
        private static void UpdatePeopleByCSVCustom(SqlCommand cmd)
        {
            cmd.Parameters.Clear();
            string sQCols = "";
            foreach (MimerexCol col in CsvColumnPos.Values)
            {
                if (col.innerId == MimerexCol.AcId.CustomColumn)
                    sQCols += string.Format("pc.{0}=i.[{1}],", col.sqlname.Substring("tPersonCust_".Length), col.idName);
            }
            sQCols = sQCols.TrimEnd(new char[] { ',' });
            if (sQCols.Length == 0)
                return;

            cmd.CommandType = CommandType.Text;
            cmd.CommandText =
                string.Format(@"update pc set 
    {2}
from tPersonCust pc 
    join tPerson p on p.iPersonId = pc.liPersonId
    join {0} i on {1}
    left join tAccount ac on lower(ac.sAccount)=lower(i.[Company])
where p.bPersonSystem=0
    and p.bPersonGuest=0
    AND p.PersonBehaviorId=1", Program.TmpTable, KeyCol.WhereCondition, sQCols);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Checked on the mapping before any row is read.
        /// </summary>
        static Boolean CheckMissingIds()
        {
            // Links are resolved through the CSV ID, so it must be present.
            if (CsvColumns.ContainsKey((int)MimerexCol.AcId.ManagerID) || CsvColumns.ContainsKey((int)MimerexCol.AcId.DelegateID))
            {
                if (!CsvColumns.ContainsKey((int)MimerexCol.AcId.ID))
                {
                    WriteRedLine(@"CSV contains 'ManagerID' or 'DelegateID' columns, but no 'ID' column.");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The result begins 'create table #imp (lineNum Int,PersonId Int,ID Int,FullName
        /// NVarChar(255) collate DATABASE_DEFAULT,...'. Text columns take the current database's
        /// collation instead of tempdb's, so comparisons with tPerson and tAccount use one
        /// collation.
        /// </summary>
        static String GetCreateTmpTableCommand()
        {
            string cmd = string.Format("create table {0} (lineNum Int,PersonId Int,", Program.TmpTable);
            foreach (MimerexCol col in MimerexSupportedCols.Values)
            {
                if (col.type == SqlDbType.NVarChar)
                    cmd += string.Format("{0} {1}({2}) collate DATABASE_DEFAULT,", col.idName, col.type.ToString(), col.len > 0 ? col.len.ToString() : "max");
                else
                    cmd += string.Format("{0} {1},", col.idName, col.type.ToString());
            }
            cmd = cmd.TrimEnd(new char[] {','});
            cmd += ")";
            return cmd;
        }

        static String GetInsertCommand()
        {
            string cmd = string.Format("insert into {0} (lineNum,",Program.TmpTable);
            foreach (MimerexCol col in CsvColumnPos.Values)
            {
                cmd += col.idName + ",";
            }
            cmd = cmd.TrimEnd(new char[] {','});
            cmd += ") values (@lineNum,";

            foreach (MimerexCol col in CsvColumnPos.Values)
            {
                cmd += "@" + col.idName + ",";
            }

            cmd = cmd.TrimEnd(new char[] { ',' });
            cmd += ")";

            return cmd;
        }

        /// <summary>
        /// Returns DBNull for an empty cell, null for a cell that fails its type, or otherwise the
        /// typed value; Main skips the line on null. Numbers and dates are parsed with the current
        /// culture.
        /// </summary>
        static object CheckCellData(string cell, MimerexCol coldef)
        {
            object res = null;

            // Only the exact empty string counts as empty; whitespace goes on to type parsing and
            // may fail.
            if (cell == "")
                return DBNull.Value;

            if(coldef.innerId == MimerexCol.AcId.TimeZone)
            {
                try
                {
                    // Accepted only if the system knows the id; the value stored is the Id the
                    // system returns.
                    return TimeZoneInfo.FindSystemTimeZoneById(cell).Id;
                }
                catch (TimeZoneNotFoundException)
                {
                    return null;
                }
            }

            switch (coldef.type)
            {
                case SqlDbType.NVarChar:
                    res = cell;
                    break;
                case SqlDbType.Int:
                    {
                        int nInt = 0;
                        if (int.TryParse(cell, out nInt))
                            res = nInt;
                        break;
                    }
                case SqlDbType.Bit:
                    {
                        int nInt = 0;
                        if (int.TryParse(cell, out nInt))
                        {
                            // Only 0 and 1 are accepted, so '2' or 'true' returns null.
                            if (nInt == 0 || nInt == 1)
                                res = nInt == 0 ? false : true;
                        }
                        break;
                    }
                case SqlDbType.DateTime:
                    {
                        DateTime dt;
                        if (DateTime.TryParse(cell, out dt))
                        {
                            if (!CmdLine[CmdParam.utcdate].IsPresent)
                            {   //convert to UTC
                                // Converts local time to UTC unless /utcdate says the file is
                                // already in UTC; 10:00 in a UTC+2 zone is stored as 08:00.
                                dt = TimeZone.CurrentTimeZone.ToUniversalTime(dt);
                            }
                            res = dt;
                        }
                        break;
                    }
                case SqlDbType.Date:
                    {
                        DateTime dt;
                        if (DateTime.TryParse(cell, out dt))
                        {
                            // Passed on as a string in the current culture's short date format.
                            res = dt.ToString("d");
                        }
                    }
                    break;
                
                case SqlDbType.Float:
                    {
                        double nFloat = 0;
                        if (double.TryParse(cell, out nFloat))
                            res = nFloat;
                        break;
                    }
                default:
                    // Every type produced by the built-in list and by ParseDbType has a case
                    // above, so only a newly added type reaches this.
                    throw new NotSupportedException();
            }
            return res;
        }
    }
}
