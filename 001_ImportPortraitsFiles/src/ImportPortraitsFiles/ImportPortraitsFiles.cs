/*
 * Imports JPEG portraits from a folder tree into person records in a SQL Server database, driven
 * by command-line switches. Main parses and checks the switches, verifies the database version
 * with CheckDbVersion on one connection, then opens a second connection for the import.
 * GetPortraitsFromPathToDb walks every .jpg under /path and builds a Person from the file name.
 * With /email the name is an e-mail address; otherwise the folder and file name are a domain and a
 * login. It re-encodes the image, and it overwrites the stored portrait and hash only when the
 * hash differs.
 */
using System;
using Microsoft.Data.SqlClient;
using Mimerex.ImportPortraitsFiles.Util;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace ImportPortraitsFiles
{

    /// <summary>
    /// Each value is the integer key under which CmdLine registers the switch of the same name, so
    /// the enum and the AddParam calls must stay in step.
    /// </summary>
    public enum CmdParam
    {
        db, server, conn, path, wait, email
    }

    /// <summary>
    /// Registers every switch of CmdParam once and exposes the parsed results by enum value instead
    /// of by raw integer.
    /// </summary>
    class CmdLine : Mimerex.ImportPortraitsFiles.Util.CmdLine
    {
        public CmdLine()
        {
            AddParam("db", (int)CmdParam.db);
            AddParam("server", (int)CmdParam.server);
            AddParam("conn", (int)CmdParam.conn);
            AddParam("path", (int)CmdParam.path);
            AddParam("wait", (int)CmdParam.wait);
            AddParam("email", (int)CmdParam.email);

        }
        /// <summary>
        /// Hides the base integer indexer so callers can write CmdLine[CmdParam.path]; an
        /// unregistered value would fail in the base dictionary lookup.
        /// </summary>
        public new CmdLineParameter this[CmdParam cmdParam]
        {
            get { return base[(int)cmdParam]; }
        }
    }

    class Program
    {
        /// <summary>
        /// Set only by /wait; it makes Main pause for a key after a successful run.
        /// </summary>
        static private bool wait = false;

        static List<Person> Persons = new List<Person>();

        /// <summary>
        /// Shared by both phases of Main: it is reassigned to a fresh connection for the import
        /// after the version-check connection has been closed.
        /// </summary>
        static private SqlConnection con;

        /// <summary>
        /// /conn takes precedence; otherwise both /server and /db are needed, and null is returned
        /// when neither form is complete.
        /// </summary>
        static private string ConStr
        {
            get
            {
                if (CmdLine[CmdParam.conn].IsPresent)
                {
                    return CmdLine[CmdParam.conn].Value;
                }
                else if (CmdLine[CmdParam.server].IsPresent && CmdLine[CmdParam.db].IsPresent)
                {
                    // For example, "/server sql1 /db assets" yields "Data Source=sql1;Initial
                    // Catalog=assets;Integrated Security=True;TrustServerCertificate=True", so the
                    // Windows account running the program is used to log in.
                    return @"Data Source=" + CmdLine[CmdParam.server].Value + @";Initial Catalog=" + CmdLine[CmdParam.db].Value + @";Integrated Security=True;TrustServerCertificate=True";
                }
                return null;
            }
        }

        const string Company = "MIMEREX s.r.o.";
        const string ProductName = "MIMEREX";

        static CmdLine CmdLine = new CmdLine();

        static private void ShowWaitMsg()
        {
            Console.WriteLine();
            ConsoleColor oldColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.White;
            Console.WriteLine("Press any key to exit...");
            System.Threading.Thread.Sleep(300);      // wait for the keyboard buffer to be updated
            Console.ForegroundColor = oldColor;
            Console.ReadKey();
        }

        static private void ShowHelp()
        {
            Console.WriteLine(@"
HELP:
=====
Syntax: 
-------
ImportPortraitsFiles.exe (/conn <conn. string> | /db <name>  /server <name>) /path

Params:
-------

 /conn <conn. string> - MIMEREX Asset database connection string (see note).
 /db <name>           - MIMEREX database name (see note).
 /server <name>       - SQL Server instance name (see note).
 /path                - Path files on local
 /wait                - Wait for key
 
Note:
-----
You can use ""/conn"" switch and specify exact connection string, or just use
simple ""/server"" and ""/db"" switches with correct SQL server and database 
name.

");
        }

        static private void WriteRedLine(string str)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(str);
            Console.ResetColor();
        }

        /// <summary>
        /// Exit codes: 3 for no arguments or a parse error, 2 for a missing /path, 1 for missing
        /// connection switches or any database failure, and 0 after the import finishes.
        /// </summary>
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                WriteRedLine("without params");
                ShowHelp();
                ShowWaitMsg();
                return 3;
            }

            try
            {
                CmdLine.Parse(args);
            }
            catch (System.Exception ex)
            {
                WriteRedLine(ex.Message);
                ShowHelp();
                return 3;
            }

            // /path is checked before the connection switches, so a run lacking both reports the
            // path and returns 2.
            if(!CmdLine[CmdParam.path].IsPresent)
            {
                WriteRedLine(string.Format("Error: Missing parameter '{0}'", CmdLine[CmdParam.path].Name));
                return 2;
            }

            if (CmdLine[CmdParam.wait].IsPresent)
            {
                wait = true;
            }

            // Fails with 1 unless /conn is given or both /server and /db are; the single-element
            // array keeps the same loop shape as the check below.
            foreach (CmdParam param in new CmdParam[] { CmdParam.conn })
            {
                if (!CmdLine[param].IsPresent && (param != CmdParam.conn || !CmdLine[CmdParam.server].IsPresent || !CmdLine[CmdParam.db].IsPresent))
                {
                    WriteRedLine(string.Format("Error: Missing parameter '{0}'", CmdLine[param].Name));
                    ShowHelp();
                    return 1;
                }
            }

            // Reports the first of /db or /server that is missing when /conn is also absent, so
            // "/server sql1" alone is rejected naming db.
            foreach (CmdParam param in new CmdParam[] { CmdParam.db, CmdParam.server })
            {
                if (!CmdLine[param].IsPresent && (param != CmdParam.server && param != CmdParam.db || !CmdLine[CmdParam.conn].IsPresent))
                {
                    WriteRedLine(string.Format("Error: Missing parameter '{0}'", CmdLine[param].Name));
                    ShowHelp();
                    return 1;
                }
            }
            
            // The version check runs and closes its own connection first, so the import never
            // starts against a database whose tDb version does not match.
            try
            {
                con = new SqlConnection(ConStr); con.Open();
                if (!Mimerex.GarteMex.CheckDbVersion(con, out string version))
                {
                    WriteRedLine(version);
                    return 1;
                }
            }
            catch (System.Exception ex)
            {
                WriteRedLine(ex.ToString());
                return 1;
            }
            finally
            {
                con?.Close();
            }

            try
            {
                // A new connection is needed because the finally block above closed the previous
                // one.
                con = new SqlConnection(ConStr); con.Open();
                GetPortraitsFromPathToDb(con);
            }
            catch (System.Exception ex)
            {
                WriteRedLine(ex.ToString());
                return 1;
            }
            finally
            {
                con?.Close();
            }

            if (wait)
                ShowWaitMsg();
            return 0;
        }

        /// <summary>
        /// Each file is handled on its own: an unreadable image or a database error is printed and
        /// the loop moves to the next file, so one bad file does not stop the import. The optional
        /// transaction is passed to every command.
        /// </summary>
        static private void GetPortraitsFromPathToDb(SqlConnection con, SqlTransaction tran = null)
        {
            // Searches all subfolders; the pattern selects files whose extension is .jpg.
            string [] fileNames = Directory.GetFiles(CmdLine[CmdParam.path].Value, "*.jpg", SearchOption.AllDirectories);
            bool searchByEmail = CmdLine[CmdParam.email].IsPresent;
            // For a file directly under the root, "\jsmith.jpg" matches with an empty first group,
            // so the domain is "" and Login becomes just "jsmith"; with deeper nesting only the
            // last folder and the file name are captured.
            var regex = new Regex(@"\\?([^\\]*)?\\([^\\]*)\.jpg", RegexOptions.IgnoreCase);
            foreach (string fileName in fileNames)
            {
                Person p = null;
                if (searchByEmail)
                {
                    int startChar = fileName.Replace(Path.DirectorySeparatorChar, '\\').LastIndexOf('\\') + 1;
                    int nameLength = fileName.Length - startChar - 4; // 4 = .jpg length
                    p = new Person(fileName.Substring(startChar, nameLength), fileName);
                }
                else
                {
                    // Matching runs on the part of the path after the root folder, with the
                    // platform's separator read as '\', so "root\dom\jsmith.jpg" (or
                    // "root/dom/jsmith.jpg") gives domain "dom" and login "jsmith".
                    Match m = regex.Match(fileName.Substring(CmdLine[CmdParam.path].Value.Length).Replace(Path.DirectorySeparatorChar, '\\'));
                    // Paths the pattern cannot split leave p null, and the file is skipped without
                    // a message.
                    if (m.Success)
                    {
                        p = new Person(m.Groups[1].Value, m.Groups[2].Value, fileName);
                    }
                }

                if (p != null) {
                    try
                    {
                        // The image is loaded and saved again as JPEG, so the stored bytes and
                        // their hash come from the re-encoded image rather than the raw file;
                        // setting Portrait also computes p.Hash.
                        using (System.Drawing.Image img = System.Drawing.Image.FromFile(fileName))
                        using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                        {
                            img.Save(memoryStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                            p.Portrait = memoryStream.ToArray();
                        }
                    }
                    catch (Exception)
                    {
                        WriteRedLine("The portrait file " + fileName + " is probably corrupted.\nIt cannot be imported.");
                        continue;
                    }
                    SqlCommand cmd = null;
                    SqlDataReader reader = null;
                    try
                    {
                        // Both lookups exclude persons whose stored hash already equals the new
                        // one, so an unchanged portrait finds no row and is not rewritten; TOP 1
                        // means at most one person is updated per file.
                        if (searchByEmail)
                        {
                            // The e-mail lookup checks both address columns and ignores hidden or
                            // removed persons; the login lookup resolves the person through the
                            // ftPersonFromLogin function.
                            cmd = new SqlCommand(@"
                            SELECT TOP 1 P.iPersonId 
                            FROM tPerson P
                            WHERE (P.sPersonEmail = @Email OR P.Email2 = @Email)
									AND P.bHidden <> 1 AND P.dPersonRemoved IS NULL
                                AND (P.PersonPortraitHash <> @portraitHash OR P.PersonPortraitHash IS NULL)", con, tran);
                            cmd.Parameters.Add("@Email", System.Data.SqlDbType.NVarChar, 255).Value = p.Email;
                            cmd.Parameters.Add("@portraitHash", System.Data.SqlDbType.NVarChar, 255).Value = p.Hash;
                        }
                        else
                        {
                            cmd = new SqlCommand(@"
                            SELECT TOP 1 P.iPersonId 
                            FROM tPerson P
                            WHERE P.iPersonId IN (SELECT iPersonId FROM dbo.ftPersonFromLogin(@UserLogin) PFL INNER JOIN tPerson P ON P.iPersonId = PFL.id)
                                AND (P.PersonPortraitHash <> @portraitHash OR P.PersonPortraitHash IS NULL)", con, tran);
                            cmd.Parameters.Add("@UserLogin", System.Data.SqlDbType.NVarChar, 255).Value = p.Login;
                            cmd.Parameters.Add("@portraitHash", System.Data.SqlDbType.NVarChar, 255).Value = p.Hash;
                        }
                        
                        // No row, or a null id, leaves the person untouched.
                        reader = cmd.ExecuteReader();
                        if (reader.Read() && !reader.IsDBNull(0))
                        {
                            p.Id = (int)reader[0];
                            // The reader is closed before the UPDATE runs because the connection
                            // cannot execute another command while a reader is still open on it.
                            reader.Close(); cmd.Dispose(); cmd = null;
                            cmd = new SqlCommand(@"
                                    UPDATE
                                        tPerson
                                    SET
                                        tPerson.PersonPortrait = @portrait,
                                        tPerson.PersonPortraitHash = @portraitHash
                                    WHERE
                                        tPerson.iPersonId = @personId
     
                                    ;
                                 ", con, tran);
                            // The binary parameter is sized to the exact length of the portrait
                            // bytes.
                            cmd.Parameters.Add("@portrait", System.Data.SqlDbType.VarBinary, p.Portrait.Length).Value = p.Portrait;
                            cmd.Parameters.Add("@portraitHash", System.Data.SqlDbType.NVarChar, 255).Value = p.Hash;
                            cmd.Parameters.Add("@personId", System.Data.SqlDbType.Int).Value = p.Id;
                            cmd.ExecuteNonQuery(); cmd.Dispose(); cmd = null;
                        }
                    }
                    catch (System.Exception ex)
                    {
                        WriteRedLine(ex.ToString());
                        continue;
                    }
                    finally
                    {                        
                        // Releases whatever the try block left open, including after an exception
                        // thrown between creating and disposing a command.
                        if (reader != null) { reader.Close(); reader = null; }
                        if (cmd != null) { cmd.Dispose(); cmd = null; }
                    }
                }
            }
        }
    }
}
