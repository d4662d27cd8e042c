/*
 * Reads the user list of a SharePoint site through its SOAP web services, downloads each user's
 * picture and stores it, with its SHA-1 hash, in the person table of a SQL Server database. Main
 * parses the command-line switches, opens the database once just to check its version, then points
 * Lists, Authentication and UserProfileService clients at the portal's _vti_bin endpoints. The
 * sign-in mode comes from the server's reported authentication mode or, if that query fails, from
 * TryAllLoginModes. That mode is kept in portalLoginType and reused by createNewWebClient for
 * picture downloads. PairThemAll then matches each user by login or e-mail and writes a portrait
 * only when its hash differs from the stored one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;
using Microsoft.Data.SqlClient;
using ImportPortraits;
using ImportPortraitsSharepoint.SharePoint.Authentication;

namespace ImportPortraitsSharepoint
{
    /// <summary>
    /// Zakladna trieda programu
    /// </summary>
    class Program
    {
        /// <summary>
        /// Set by /wait; Main's final finally block then blocks on ShowWaitMsg before the process
        /// ends.
        /// </summary>
        static bool wait = false;
        /// <summary>
        /// Set by /progress; while false, WriteProgress prints nothing.
        /// </summary>
        static bool progress = false;
        /// <summary>
        /// Set by /office365 or by checkPortalUrlFor365. It decides the login type in
        /// checkPortalLoginType and, in PairThemAll, whether a failed profile lookup clears the
        /// login or skips the user.
        /// </summary>
        static bool office365 = false;
        /// <summary>
        /// True only when /username is given; the password switch is not checked here. On a
        /// Windows-only portal it turns the login type into forcedForms, which then stops the
        /// import.
        /// </summary>
        static bool formsAuthPossible = false;
        /// <summary>
        /// Cleared only when authClient.Mode() throws; GetPortraitsFromSP then goes through
        /// TryAllLoginModes instead of its switch on portalLoginType.
        /// </summary>
        static bool loginModeKnown = true; // always try windows first
        /// <summary>
        /// Assigned twice in Main: first for the version check, then for the import. Each
        /// connection is closed in its own finally block.
        /// </summary>
        static SqlConnection con;
        /// <summary>
        /// Parsed once in Main; later methods read the portal URL, username and password from it by
        /// CmdParam index.
        /// </summary>
        static CmdLineSP CmdLine = new CmdLineSP();
        /// <summary>
        /// Null or empty disables Log entirely.
        /// </summary>
        static string LogFile;

        /// <summary>
        /// Only forms365, forms and windows lead to a sign-in. The other three make
        /// GetPortraitsFromSP throw, and createNewWebClient returns null for them.
        /// </summary>
        enum loginType
        {
            forms365,
            forms,
            windows,
            inaccessible,
            inaccessible365,
            forcedForms
        }

        /// <summary>
        /// get the Connection string to the MimerexDH database
        /// </summary>
        private static string ConStr {
            // /conn wins over /server and /db. The built string uses integrated security, e.g.
            // /server S /db D gives Data Source=S;Initial Catalog=D;... Null when neither form is
            // complete.
            get {
                if (CmdLine[CmdParam.conn].IsPresent)
                    return CmdLine[CmdParam.conn].Value;
                if (CmdLine[CmdParam.server].IsPresent && CmdLine[CmdParam.db].IsPresent)
                    return "Data Source="+CmdLine[CmdParam.server].Value+";Initial Catalog="+CmdLine[CmdParam.db].Value+";Integrated Security=True;TrustServerCertificate=True";
                return null;
            }
        }
        /// <summary>
        /// Until checkPortalLoginType or TryAllLoginModes assigns it, it holds forms365, the enum's
        /// zero value.
        /// </summary>
        static loginType portalLoginType;

        /// <summary>
        /// Saves the current foreground colour, prints the prompt in white, restores the colour and
        /// then blocks until a key is pressed.
        /// </summary>
        static void ShowWaitMsg()
        {
            Console.WriteLine();          
            ConsoleColor orginalFG = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.White;            
            Console.WriteLine("Press any key to exit...");
            System.Threading.Thread.Sleep(300);
            Console.ForegroundColor = orginalFG;
            Console.ReadKey();
            return;

        }

        /// <summary>
        /// Prints the usage text; Main calls it on missing or unparsable arguments.
        /// </summary>
        static void ShowHelp()
        {
            Console.WriteLine(@"
HELP:
=====
Syntax: 
-------
ImportPortraitsSharepoint.exe (/conn <conn. string> | /db <name>  /server <name>) /portalUrl <SP url> [/log <logfile>]

Params:
-------

 /conn <conn. string> - MIMEREX Asset database connection string (see note).
 /server <name>       - SQL Server instance name (see note).
 /db <name>           - MIMEREX database name (see note).
 /portalUrl <SP url>  - SharePoint portal adress.
 /wait                - Wait for key.
 /progress            - Show import progress.
 /office365           - Import from SharePoint Online (Office 365).
 /username <login>    - SharePoint login.
 /password <pass>     - SharePoint password.
 /log <logfile>       - Create logfile
 
Note:
-----
You can use ""/conn"" switch and specify exact connection string, or just use
simple ""/server"" and ""/db"" switches with correct SQL server and database 
name.

");
        }

/// <summary>
///  write red line to the output
/// </summary>
/// <param name="str"></param>
        static void WriteRedLine(string str)
        {
            // ResetColor returns to the console default, not to whatever colour was set before the
            // call.
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine(str);
            Console.ResetColor();
        }

        /// <summary>
        /// Prints the whole percentage, then moves the cursor back to column 0 so the next call
        /// overwrites it in place.
        /// </summary>
        static void WriteProgress(int done, int count)
        {
            if (progress) {
                // Float division, then truncation: done 3 of count 8 gives 37.5, printed as 37%.
                Console.Write(((int)((float)done / count * 100)).ToString() + "%");
                Console.CursorLeft = 0;
            }
        }

        /// <summary>
        /// Log text to file
        /// </summary>
        /// <param name="text">text</param>
        /// <param name="args">args</param>
        public static void Log(string text, params object[] args) {
            // The text is a composite format string, so literal braces in it must be doubled.
            Log(string.Format(text, args));
        }

        /// <summary>
        /// Log text to file
        /// </summary>
        /// <param name="text">text</param>
        public static void Log(string text) {

            // Without /log, nothing is written and the stack walk below is skipped.
            if (LogFile == null || LogFile.Length == 0) {
                return;
            }

            // Walks the stack outward and takes the first frame whose method is not named Log.
            // That is the caller, whichever Log overload was used, and it tags the line as
            // Type.Method.
            System.Diagnostics.StackTrace r = new System.Diagnostics.StackTrace();
            string method = "";
            foreach (System.Diagnostics.StackFrame p in r.GetFrames()) {
                if (p.GetMethod().Name != "Log") {
                    method = string.Format("{0}.{1}", p.GetMethod().DeclaringType.ToString().Replace("Mimerex.ImportAD.", ""), p.GetMethod().Name);
                    break;
                }
            }
            // A custom full pattern makes "F" print year-month-day and 24-hour time regardless of
            // the machine's culture.
            DateTimeFormatInfo info = new DateTimeFormatInfo();
            info.FullDateTimePattern = "yyyy-MM-dd HH:mm:ss";

            try {
                // Each entry is appended as one line. Any write error is swallowed, so a log
                // problem never ends the import.
                System.IO.File.AppendAllText(LogFile, string.Format("[{0}]-[{1}]: {2}\r\n", DateTime.Now.ToString("F", info), method, text));
            }
            catch (Exception) {
            }
        }

        /// <summary>
        /// Main method.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        static int Main(string[] args)
        {
            // Exit codes: 3 for no arguments or a parse error, 2 for a missing portal URL, 1 for
            // missing database switches or a database failure. 0 is returned otherwise, even when
            // the import itself throws.
            if (args.Length == 0)
            {
                WriteRedLine("without params");
                ShowHelp();
                ShowWaitMsg();
                return 3;
            }
            try {
                CmdLine.Parse(args);
            } catch (Exception ex) {
                WriteRedLine(ex.Message);
                ShowHelp();
                return 3;
            }
            if (!CmdLine[CmdParam.portalUrl].IsPresent) {
                WriteRedLine(string.Format("Error: Missing parameter '{0}'", CmdLine[CmdParam.portalUrl].Name));
                return 2;
            }
            string url = CmdLine[CmdParam.portalUrl].Value;
            // Removes one trailing slash so the endpoint paths appended later don't contain a
            // double slash. A URL ending in two slashes keeps one of them.
            if (url.LastIndexOf("/") == url.Length - 1) {
                CmdLine[CmdParam.portalUrl].Value = url.Substring(0, url.Length - 1);
            }

            if (CmdLine[CmdParam.username].IsPresent) {
                formsAuthPossible = true;
            }

            if (CmdLine[CmdParam.wait].IsPresent) {
                wait = true;
            }
            if (CmdLine[CmdParam.progress].IsPresent) {
                progress = true;
            }

            if (CmdLine[CmdParam.office365].IsPresent) {
                office365 = true;
            }
            // The portal URL was already required above, so a missing one never reaches this loop.
            CmdParam[] mandatory = { CmdParam.portalUrl };
            foreach (CmdParam param in mandatory) {
                if (!CmdLine[param].IsPresent) {
                    if (param == CmdParam.portalUrl && CmdLine[CmdParam.server].IsPresent && CmdLine[CmdParam.db].IsPresent) {
                        // OK
                    } else {
                        WriteRedLine(string.Format("Error: Missing parameter '{0}'", CmdLine[param].Name));
                        ShowHelp();
                        return 1;
                    }
                }
            }
            // Server and db are each required unless /conn is present. With /conn, the break ends
            // the check at the first missing one.
            CmdParam[] oneOfMandatory = { CmdParam.db, CmdParam.server };
            foreach (CmdParam param in oneOfMandatory) {
                if (!CmdLine[param].IsPresent) {
                    if (param == CmdParam.server || param == CmdParam.db) {
                        if (CmdLine[CmdParam.conn].IsPresent) {
                            break;
                        }
                    }
                    WriteRedLine(string.Format("Error: Missing parameter '{0}'", CmdLine[param].Name));
                    ShowHelp();
                    return 1;
                }
            }

            // Logging starts here, after argument validation; nothing earlier is logged.
            LogFile = CmdLine[CmdParam.log].Value;
            Log("App started.");
            try {
                // This first connection only verifies the schema version. CheckDbVersion returns
                // false with a message in dbVer, which is printed.
                con = new SqlConnection(ConStr);
                con.Open();
                string dbVer;
                if (!Mimerex.GarteMex.CheckDbVersion(con, out dbVer)) {
                    WriteRedLine(dbVer);
                    Log("Bad DB version...exiting.");
                    return 1;
                }
            } catch (Exception) {
                // Any failure here, including a null connection string, prints the connection
                // string that was tried.
                WriteRedLine(string.Format("Cannot open database \"{0}\".", ConStr));
                Log("Error in checking DB version...exiting.");
                return 1;
            } finally {
                // con can be null if the SqlConnection constructor threw.
                con?.Close();
            }
            try {
                // A fresh connection stays open for the whole import and is shared with
                // PairThemAll's queries. It is closed in the finally block below.
                con = new SqlConnection(ConStr);
                con.Open();
                string portalUrl = CmdLine[CmdParam.portalUrl].Value;
                Log(@"PortalURL: {0}", portalUrl);

                ImportPortraitsSharepoint.SharePoint.Lists.Lists client = new ImportPortraitsSharepoint.SharePoint.Lists.Lists();
                Log("New lists client alocated.");

                ImportPortraitsSharepoint.SharePoint.Authentication.Authentication authClient = new ImportPortraitsSharepoint.SharePoint.Authentication.Authentication();
                Log("New authentication client alocated");

                // Every service client targets an endpoint under the trimmed portal URL plus
                // /_vti_bin.
                client.Url = portalUrl + "/_vti_bin/Lists.asmx";
                Log(@"Client URL: {0}", client.Url);

                authClient.Url = portalUrl + "/_vti_bin/Authentication.asmx";
                Log(@"AuthClient URL: {0}", authClient.Url);

                ImportPortraitsSharepoint.SharePoint.UserProfileService.UserProfileService profile = new ImportPortraitsSharepoint.SharePoint.UserProfileService.UserProfileService();
                Log("New profile client alocated.");

                profile.Url = portalUrl + "/_vti_bin/UserProfileService.asmx";
                Log(@"Profile client URL: {0}", profile.Url);

                // priprava pre prihlasenie credentios
                authClient.AllowAutoRedirect = true;
                Log("AuthClient allow redirect done");
                // Cookies from a later authClient.Login land in this container; forms login then
                // hands the same container to the list and profile clients.
                authClient.CookieContainer = new CookieContainer();
                Log("AuthClient CookieContainer alocated");

                AuthenticationMode authMode;

                try {
                    // Asks the server which authentication mode it uses. Any failure, such as an
                    // unreachable server or a rejected request, leaves the mode unknown.
                    authMode = authClient.Mode();
                    Log("SP authentication mode set");
                } catch (Exception) {
                    // if we can't connect to server, try windows auth
                    authMode = AuthenticationMode.None;
                    loginModeKnown = false;
                    Log("SP authentication mode is unknown");
                }

                // With /progress, prints 0% before any work starts.
                WriteProgress(0, 1);
                Log(@"WriteProgress done");

                // Must run before checkPortalLoginType, which reads office365.
                checkPortalUrlFor365();
                Log(@"Office365 mode: {0}", office365 ? "yes" : "no");

                // When the mode is unknown, portalLoginType is assigned later by TryAllLoginModes,
                // to the sign-in that worked. createNewWebClient later switches on that value.
                if (loginModeKnown) {
                    checkPortalLoginType(authMode);
                    Log(@"Portal login type: {0}", portalLoginType.ToString());
                }

                GetPortraitsFromSP(con, client, authClient, profile);

            } catch (System.InvalidOperationException exc) {
                // An InvalidOperationException is logged with its inner exception, and the user
                // sees a hint to recheck the URL. Main still returns 0.
                string logmsg = @"Exception type " + exc.GetType()?.ToString() + Environment.NewLine +
                    "Exception message: " + exc.Message + Environment.NewLine + "Stack trace: " + exc.StackTrace + Environment.NewLine;
                if (exc.InnerException != null) {
                    logmsg += "---BEGIN InnerException--- " + Environment.NewLine + "Exception type " + exc.InnerException.GetType()?.ToString() + Environment.NewLine +
                     "Exception message: " + exc.InnerException.Message + Environment.NewLine + "Stack trace: " + exc.InnerException.StackTrace + Environment.NewLine +
                     "---END Inner Exception";
                }
                Log(logmsg);
                WriteRedLine("Your portal URL is probably wrong. Check for typing errors and run it again.");
            } catch (Exception exc) {
                // Any other exception is logged the same way, and only its message is shown on the
                // console.
                string logmsg = @"Exception type " + exc.GetType()?.ToString() + Environment.NewLine +
                    "Exception message: " + exc.Message + Environment.NewLine + "Stack trace: " + exc.StackTrace + Environment.NewLine;
                if (exc.InnerException != null) {
                    logmsg += "---BEGIN InnerException--- " + Environment.NewLine + "Exception type " + exc.InnerException.GetType()?.ToString() + Environment.NewLine +
                     "Exception message: " + exc.InnerException.Message + Environment.NewLine + "Stack trace: " + exc.InnerException.StackTrace + Environment.NewLine +
                     "---END Inner Exception";
                }
                Log(logmsg);
                WriteRedLine(exc.Message);
            } finally {
                con?.Close();
                if (wait) {
                    ShowWaitMsg();
                }
            }
            
            // Reached after either handler too, so 0 does not by itself mean portraits were
            // imported.
            return 0;
        }

        /// <summary>
        /// Try to get the use of all problematit login modes
        /// Logs button username and password are set, it's probably Office365 site
        /// It's also possible that server supports Windows and Forms at the same time
        /// </summary>
        /// <param name="authMode">Authentication type</param>
        private static void checkPortalLoginType(AuthenticationMode authMode) {
            // Forms with a username gives forms365 or forms. Windows on premises gives windows, or
            // forcedForms when a username was given. Windows with office365 gives inaccessible365,
            // and any other mode gives inaccessible. For example, a Forms server run without
            // /username ends as inaccessible and the import stops with "Server requires username
            // and password."
            if(authMode == AuthenticationMode.Forms && formsAuthPossible) {
                if (office365) {
                    portalLoginType = loginType.forms365;
                } else {
                    portalLoginType = loginType.forms;
                }
            } else if (authMode == AuthenticationMode.Windows && !office365) {
                // Setting login and password for windows site will ask user 
                // about these credentials for every request.
                // Using current user and simply set no credentials
                if(formsAuthPossible) {
                    portalLoginType = loginType.forcedForms;
                } else {
                    portalLoginType = loginType.windows;
                }
            } else if (authMode == AuthenticationMode.Windows && office365) {
                portalLoginType = loginType.inaccessible365;
            } else {
                portalLoginType = loginType.inaccessible;
            }
        }

        /// <summary>
        /// Main data exchange method
        /// </summary>
        /// <param name="con">SQL connection</param>
        /// <param name="client">Lists web service client</param>
        /// <param name="authClient">Authentication webs ervice client</param>
        /// <param name="profile">User profiles web service client</param>
        private static void GetPortraitsFromSP(SqlConnection con, ImportPortraitsSharepoint.SharePoint.Lists.Lists client, ImportPortraitsSharepoint.SharePoint.Authentication.Authentication authClient, ImportPortraitsSharepoint.SharePoint.UserProfileService.UserProfileService profile) {
            // Signs in according to portalLoginType, reads up to 1000 rows of the UserInfo list
            // and passes them to PairThemAll. The list and profile clients keep the same cookies
            // or credentials for the later profile lookups.
            Log("begin");
            string portalUrl = CmdLine[CmdParam.portalUrl].Value;
            XmlDocument xmlDoc = new XmlDocument();
            Log(@"Creating XML req");
            // Restricts the returned columns. Rows come back with ows_-prefixed attributes such as
            // ows_Name, ows_EMail, ows_Title and ows_Picture, which PairThemAll reads.
            XmlElement viewFields = xmlDoc.CreateElement("ViewFields");
            viewFields.InnerXml =
                    "<FieldRef Name=\"ID\" />\r\n                            " +
                    @"<FieldRef Name=""InstanceID"" />
                            <FieldRef Name=""Name"" />
                            <FieldRef Name=""Title"" />
                            <FieldRef Name=""EMail"" />
                            <FieldRef Name=""Picture"" />
                            <FieldRef Name=""UserName"" />
                            <FieldRef Name=""IsActive"" />
                            <FieldRef Name=""Deleted"" />";

            XmlNode listItems;
            if (loginModeKnown) {
                // The three unusable login types throw before any list request is made.
                switch (portalLoginType)
                {
                    case loginType.inaccessible:
                        throw new Exception("Server requires username and password.");
                    case loginType.inaccessible365:
                        throw new Exception("Office365 doesn't support \"current user\" authentication. It's probably not an Office365 server.");
                    case loginType.forcedForms:
                        throw new Exception("Server supports only \"current user\" authentication.");
                    case loginType.forms365:
                        // The helper signs in while it is being constructed; a null cookie
                        // container means that sign-in failed.
                        MsOnlineClaimsHelper claimsHelper = new MsOnlineClaimsHelper(portalUrl, CmdLine[CmdParam.username].Value, CmdLine[CmdParam.password].Value);
                        if (claimsHelper.CookieContainer == null) {
                            throw new Exception("Username or password is not correct.");
                        }
                        client.CookieContainer = claimsHelper.CookieContainer;
                        profile.CookieContainer = claimsHelper.CookieContainer;
                        break;
                    case loginType.forms:
                        // A login error code other than NoError ends the import; on success
                        // authClient's container now holds the session cookies.
                        var authResult = authClient.Login(CmdLine[CmdParam.username].Value, CmdLine[CmdParam.password].Value);
                        if (authResult.ErrorCode != LoginErrorCode.NoError) {
                            throw new Exception("Username or password is not correct.");
                        }
                        client.CookieContainer = authClient.CookieContainer;
                        profile.CookieContainer = authClient.CookieContainer;
                        break;
                    case loginType.windows:
                        // Current-user credentials only, matching the note in
                        // checkPortalLoginType.
                        client.Credentials = CredentialCache.DefaultCredentials;
                        profile.Credentials = CredentialCache.DefaultCredentials;
                        break;
                }

                Log(@"Calling client.GetListItem...");

                // The empty view name selects the list's default view, and the row limit of 1000
                // caps how many users one run can see.
                listItems = client.GetListItems("UserInfo", string.Empty, null, viewFields, "1000", null, null);
            } else {
                Log("Trying all login modes");
                // Also sets portalLoginType, which createNewWebClient reads later for picture
                // downloads.
                listItems = TryAllLoginModes(client, profile, authClient, portalUrl, viewFields);
                if (listItems == null) {
                    throw new Exception("Server doesn't support any known login method. Try to set login and password if possible.");
                }
            }

            // Counts the direct children of the returned root; the rows sit one level deeper.
            Log(@"listItems array contains {0} items", listItems.ChildNodes.Count);

            PairThemAll(con, listItems, client, profile);

            Log("end");
        }

        /// <summary>
        /// Tries current-user Windows credentials, then the Authentication.asmx forms login, then
        /// claims sign-in, in that order. Every failure, including a wrong password, is swallowed
        /// so the next mode is tried. Null means none of the three returned list items; otherwise
        /// portalLoginType is set to the mode that returned them.
        /// </summary>
        private static XmlNode TryAllLoginModes(ImportPortraitsSharepoint.SharePoint.Lists.Lists client, ImportPortraitsSharepoint.SharePoint.UserProfileService.UserProfileService profile, ImportPortraitsSharepoint.SharePoint.Authentication.Authentication authClient, string portalUrl, XmlElement view) {
            XmlNode listItems;
            try {
                // Credentials set here stay on both clients if a later mode is tried; later modes
                // add cookies on top of them.
                client.Credentials = CredentialCache.DefaultCredentials;
                profile.Credentials = CredentialCache.DefaultCredentials;
                listItems = client.GetListItems("UserInfo", string.Empty, null, view, "1000", null, null);
                if (listItems != null) {
                    portalLoginType = loginType.windows;
                    return listItems;
                }
            }
            catch (Exception) { }

            try {
                // A failed login throws into the empty catch, so the claims attempt still runs.
                var authResult = authClient.Login(CmdLine[CmdParam.username].Value, CmdLine[CmdParam.password].Value);
                if (authResult.ErrorCode != LoginErrorCode.NoError) {
                    throw new Exception("Username or password is not correct.");
                }
                client.CookieContainer = authClient.CookieContainer;
                profile.CookieContainer = authClient.CookieContainer;
                listItems = client.GetListItems("UserInfo", string.Empty, null, view, "1000", null, null);
                if (listItems != null) {
                    portalLoginType = loginType.forms;
                    return listItems;
                }
            }
            catch (Exception) { }

            try {
                // Same sign-in as the forms365 case in GetPortraitsFromSP, against the portal URL.
                MsOnlineClaimsHelper claimsHelper = new MsOnlineClaimsHelper(portalUrl, CmdLine[CmdParam.username].Value, CmdLine[CmdParam.password].Value);
                if (claimsHelper.CookieContainer == null) {
                    throw new Exception("Username or password is not correct.");
                }
                client.CookieContainer = claimsHelper.CookieContainer;
                profile.CookieContainer = claimsHelper.CookieContainer;
                listItems = client.GetListItems("UserInfo", string.Empty, null, view, "1000", null, null);
                if (listItems != null) {
                    portalLoginType = loginType.forms365;
                    return listItems;
                }
            }
            catch (Exception) { }
            return null;
        }

        /// <summary>
        /// Goes through every row of every element child of the list result. For each user it gets
        /// a picture URL from the profile service or the row, downloads the image, and updates the
        /// matching tPerson row when the hash differs. Errors for one user are reported and the
        /// loop moves on.
        /// </summary>
        private static void PairThemAll(SqlConnection con, XmlNode listItems, ImportPortraitsSharepoint.SharePoint.Lists.Lists client, ImportPortraitsSharepoint.SharePoint.UserProfileService.UserProfileService profile) {
            Log("begin");
            string foundList = "";
            // Created lazily on the first picture and reused for later users. It is replaced only
            // when a large-thumbnail download fails.
            WebClient webClient = null;


            Log(@"Enumerating nodes");
            //za kazdeho usera zo SharePointu hladame v DB usera s rovnakym loginom alebo adresou
            foreach (XmlNode xn in listItems.ChildNodes) {
                switch (xn.NodeType)
                {
                    case XmlNodeType.Element:
                        // Progress is counted per element group, over all its child nodes.
                        int count = xn.ChildNodes.Count;
                        int done = 0;
                        foreach (XmlNode person in xn.ChildNodes) {
                            switch (person.NodeType) {
                                case XmlNodeType.Element:
                                    Log(@"Getting node info");
                                    // get name of the item
                                    string name = person.Attributes.GetNamedItem("ows_Name").InnerText;
                                    // get the email for matching
                                    XmlNode email = person.Attributes.GetNamedItem("ows_EMail");
                                    // A missing e-mail attribute becomes an empty string, which is
                                    // bound to @email and matches nobody by e-mail.
                                    string emailVal = email == null ? string.Empty : email.InnerText;
                                    // get the Title of user for better info in log
                                    XmlNode title = person.Attributes.GetNamedItem("ows_Title");

                                    Log(@"Getting node info for: {0}", string.Format("{0} <{1}>", name, emailVal));
                                    string pictureUrl = null;
                                    byte[] profileBinary = new byte[0];
                                    string hash = string.Empty;
                                    bool profileRead = false;
                                    try {
                                        // profileRead becomes true only after the service call
                                        // returns, so the catch can tell a failed call apart from
                                        // a failure in the steps after it.
                                        ImportPortraitsSharepoint.SharePoint.UserProfileService.PropertyData profileProperty = profile.GetUserPropertyByAccountName(name, "PictureUrl");
                                        profileRead = true;
                                        if (profileProperty.Values.Count() > 0) {
                                            pictureUrl = profileProperty.Values[0].Value.ToString();
                                        }
                                        // ak profil nevratil ziadnu URL, pouzi atribut Picture z polozky zoznamu
                                        if (pictureUrl == null) {
                                            // If the profile gave no value and the row has no
                                            // ows_Picture attribute, this throws with profileRead
                                            // already true. The user is not skipped, pictureUrl
                                            // stays null, and the portrait is later cleared to
                                            // NULL.
                                            pictureUrl = person.Attributes.GetNamedItem("ows_Picture").InnerText;
                                        }
                                    }
                                    catch (Exception exc) {
                                        // On Office 365 a lookup failure clears the login, so the
                                        // DB match falls back to e-mail only. On premises, when
                                        // the profile service call itself failed, the user is
                                        // skipped and a stored portrait is left as it was.
                                        if (office365) {
                                            // If user don't exist, office365 will still return it as correct so we must clear name
                                            name = string.Empty;
                                        } else if (!profileRead) {
                                            Log(@"Getting picture URL failed: {0}", exc.Message);
                                            WriteProgress(++done, count);
                                            continue;
                                        }
                                    }
                                    if (pictureUrl != null) {
                                        Log(@"Getting picture");

                                        // Text from the first comma on is dropped; a comma at
                                        // position 0 keeps the whole string.
                                        int indexOf = pictureUrl.IndexOf(",");
                                        string imageUrl = pictureUrl.Substring(0, indexOf > 0 ? indexOf : pictureUrl.Length);
                                        // Tries the larger thumbnail first. For example,
                                        // .../MThumb/x.jpg becomes .../LThumb/x.jpg, and on
                                        // failure the original URL is used.
                                        string largeThumbUrl = imageUrl.Replace("MThumb", "LThumb");

                                        // For forms365 the claims sign-in is made against this
                                        // first picture URL.
                                        if (webClient == null) {
                                            webClient = createNewWebClient(largeThumbUrl, client);
                                        }
                                        // Null when the login type has no download case or the
                                        // claims sign-in failed; the user is then skipped.
                                        if (webClient == null) {
                                            WriteProgress(++done, count);
                                            continue;
                                        }
                                        if (!TryDownloadPicture(webClient, title, ref profileBinary, ref hash, largeThumbUrl)) {
                                            // The fallback client replaces the shared one and is
                                            // reused for later users.
                                            webClient = createNewWebClient(imageUrl, client);
                                            if (webClient == null) {
                                                WriteProgress(++done, count);
                                                continue;
                                            }
                                            if (!TryDownloadPicture(webClient, title, ref profileBinary, ref hash, imageUrl)) {
                                                // When both downloads fail, the user is skipped and
                                                // nothing is written to the database.
                                                continue;
                                            }
                                        }
                                    }

                                    //najdeme v DB usera s rovnakym loginom alebo emailom
                                    //prioritize login

                                    Log(@"Finding user in DB...");
                                    SqlCommand cmd = null;
                                    SqlDataReader reader = null;
                                    try {
                                        // Returns the tPerson row with the id that top 1 takes
                                        // from the union of login matches and e-mail matches. A
                                        // row is returned only if its stored hash differs from the
                                        // new one or is NULL, so an unchanged portrait gives no
                                        // row and no update.
                                        string querystring = @"
                                    SELECT
                                        P.iPersonId, P.sPersonLogin, P.sPersonEmail, P.Email2
                                    FROM
                                        tPerson P
                                    WHERE 
                                        P.iPersonId = 
                                            (select top 1 iPersonId from (";

                                        // login
                                        if (name != string.Empty) {
                                            // Added only when name is non-empty. A cleared name on
                                            // Office 365 leaves just the e-mail branch, and
                                            // @UserLogin is then bound but not referenced.
                                            querystring +=  @"
                                                SELECT iPersonId
                                                FROM dbo.ftPersonFromLogin(@UserLogin) PFL
                                                INNER JOIN tPerson P ON P.iPersonId = PFL.id

                                                UNION
                                    ";
                                        }

                                        // email
                                        querystring += @"SELECT iPersonId
                                                FROM (select iPersonId as id from tPerson P where @email <> '' AND (P.sPersonEmail = @email OR P.Email2 = @email)) PFL
                                                INNER JOIN tPerson P ON P.iPersonId = PFL.id
                                            ) PFL
                                        ) 
                                        AND    
                                        ( 
                                            P.PersonPortraitHash <> @portraitHash
                                            OR
                                            P.PersonPortraitHash IS NULL
                                        )       
                                    ;";
                                        cmd = new SqlCommand(querystring, con);
                                        cmd.Parameters.Add("@UserLogin", SqlDbType.NVarChar, 255).Value = name; //login
                                        // hash is empty when no picture was downloaded, so a row
                                        // with any non-empty stored hash or a NULL hash matches.
                                        cmd.Parameters.Add("@portraitHash", SqlDbType.NVarChar, 255).Value = hash;
                                        cmd.Parameters.Add("@email", SqlDbType.NVarChar, 255).Value = emailVal;
                                        reader = cmd.ExecuteReader();

                                        // as we have "top 1", there ca be only one usr
                                        if (reader.Read() && !reader.IsDBNull(0)) {
                                            int personId = (int)reader[0];
                                            Log(@"Found user with ID: {0}", personId);
                                            foundList += personId.ToString() + ", ";

                                            // The reader must be closed before the UPDATE runs,
                                            // because a SqlConnection without multiple active
                                            // result sets can't run a second command while a
                                            // reader is open.
                                            reader.Close();
                                            cmd.Dispose();
                                            cmd = null;

                                            // and we update his PortraitURL
                                            cmd = new SqlCommand(@"
                                            UPDATE
                                                tPerson
                                            SET
                                                tPerson.PersonPortrait = @portrait,
                                                tPerson.PersonPortraitHash = @portraitHash
                                            WHERE
                                                tPerson.iPersonId = @personId
     
                                            ;
                                         ", con);

                                            // No downloaded bytes means the picture was absent.
                                            // Both columns become NULL, so the IS NULL branch
                                            // matches that person again on every later run.
                                            if (profileBinary.Length == 0) {
                                                // when no profile, store null value
                                                cmd.Parameters.Add("@portrait", SqlDbType.VarBinary, 0).Value = DBNull.Value;
                                                cmd.Parameters.Add("@portraitHash", SqlDbType.NVarChar, 255).Value = DBNull.Value;
                                            } else {
                                                // The hash stored here is the one computed from
                                                // these same bytes in TryDownloadPicture.
                                                cmd.Parameters.Add("@portrait", SqlDbType.VarBinary, profileBinary.Length).Value = profileBinary;
                                                cmd.Parameters.Add("@portraitHash", SqlDbType.NVarChar, 255).Value = hash;
                                            }

                                            cmd.Parameters.Add("@personId", SqlDbType.Int).Value = personId;

                                            cmd.ExecuteNonQuery();

                                            cmd.Dispose();
                                            cmd = null;

                                            Log(@"User picture updated");
                                        }
                                    } catch (Exception exc) {
                                        // A query or update failure affects only this user; the
                                        // message is printed and the loop continues.
                                        Log(@"Updating person in DB failed");
                                        WriteRedLine(exc.Message);
                                    } finally {
                                        // Releases whatever an exception left open; on the success
                                        // path both were already closed and nulled.
                                        if (reader != null) {
                                            reader.Close();
                                            reader = null;
                                        }
                                        if (cmd != null) {
                                            cmd.Dispose();
                                            cmd = null;
                                        }
                                    }

                                    break;
                            }

                            // Runs after every child node, element or not.
                            WriteProgress(++done, count);
                        }
                        break;
                }
            }

            Log("end");
        }

        /// <summary>
        /// Downloads path with wb. On success it replaces portrait with the bytes and hash with
        /// their SHA-1 hex, and returns true. On any failure, including a relative or malformed
        /// URL, both ref values keep what they held and it returns false.
        /// </summary>
        private static bool TryDownloadPicture(WebClient wb, XmlNode title, ref byte[] portrait, ref string hash, string path) {
            try {
                Uri url = new Uri(path);
                Log(@"Trying download picture from path: {0}", path);

                portrait = wb.DownloadData(url);
                // Logs the length of the downloaded byte array.
                Log(@"Downloaded {0} bytes", portrait.GetLength(0));
                hash = CalculateSHA1Hash(portrait);
                Log(@"Calculated hash: {0}", hash);
            }
            catch (Exception) {
                Log(@"Download picture at url: {0} failed", path);
                // title is used only in this message.
                Log(@"Portrait of user: ""{0}"" at url: ""{1}"" was not found.", title.InnerText, path);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a download client that reuses the chosen login. forms365 signs in again against
        /// path, forms shares the list client's cookie container so the Login session carries over,
        /// and windows copies the list client's credentials. Any other type returns null. Both
        /// cookie-based clients send a fixed browser-style user-agent header.
        /// </summary>
        private static WebClient createNewWebClient(string path, ImportPortraitsSharepoint.SharePoint.Lists.Lists client) {
            WebClient webClient = null;
            switch (portalLoginType) {
                case loginType.forms365:
                    MsOnlineClaimsHelper claimsHelper = new MsOnlineClaimsHelper(path, CmdLine[CmdParam.username].Value, CmdLine[CmdParam.password].Value);
                    if (claimsHelper.CookieContainer != null) {
                        webClient = new WebClientEx(claimsHelper.CookieContainer);
                        webClient.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
                    }
                    break;
                case loginType.forms:
                    webClient = new WebClientEx(client.CookieContainer);
                    webClient.Headers.Add("user-agent", "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.2; .NET CLR 1.0.3705;)");
                    break;
                case loginType.windows:
                    webClient = new WebClient();
                    webClient.Credentials = client.Credentials;
                    break;
                default:
                    break;
            }
            return webClient;
        }

        /// <summary>
        /// Hashes the image with SHA-1 and writes each of the 20 bytes as two uppercase hex digits,
        /// giving 40 characters; for example a byte of 10 becomes 0A. A null image gives an empty
        /// string.
        /// </summary>
        private static string CalculateSHA1Hash(byte[] img) {
            SHA1CryptoServiceProvider sha1 = new SHA1CryptoServiceProvider();
            if (img != null) {
                byte[] hash = sha1.ComputeHash(img);
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < hash.Length; i++) {
                    sb.Append(hash[i].ToString("X2"));
                }

                return sb.ToString();
            }
            return "";
        }

        /// <summary>
        /// A case-sensitive substring test on the portal URL against two online host suffixes. It
        /// can only set office365, never clear it, so the /office365 switch still applies.
        /// </summary>
        private static void checkPortalUrlFor365()
        {
            if (CmdLine[CmdParam.portalUrl].Value.Contains("sharepoint.com")
                || CmdLine[CmdParam.portalUrl].Value.Contains("onmicrosoft.com"))
            {
                office365 = true;
            }
        }
    }

    /// <summary>
    /// A WebClient that attaches a given cookie container to each HTTP request and adds each
    /// response's cookies back into it. The container is the instance passed in, so in forms mode
    /// it is shared with the list client.
    /// </summary>
    public class WebClientEx : WebClient {
        /// <summary>
        /// The constructor overwrites this initial container with the one passed in.
        /// </summary>
        private readonly CookieContainer container = new CookieContainer();

        public WebClientEx(CookieContainer container) {
            this.container = container;
        }

        /// <summary>
        /// Only HTTP requests carry cookies; other request types pass through unchanged.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address) {
            WebRequest r = base.GetWebRequest(address);
            var request = r as HttpWebRequest;
            if (request != null) {
                request.CookieContainer = container;
            }
            return r;
        }

        /// <summary>
        /// Asynchronous path: copies the response's cookies into the container before returning the
        /// response.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result) {
            WebResponse response = base.GetWebResponse(request, result);
            ReadCookies(response);
            return response;
        }

        /// <summary>
        /// Synchronous path: a request exception is swallowed here, and null is returned in place
        /// of a response.
        /// </summary>
        protected override WebResponse GetWebResponse(WebRequest request) {
            WebResponse response = null;
            try {
                response = base.GetWebResponse(request);
                ReadCookies(response);
            } catch (Exception) { }
            return response;
        }

        /// <summary>
        /// Non-HTTP responses carry no cookie collection and are ignored.
        /// </summary>
        private void ReadCookies(WebResponse r) {
            var response = r as HttpWebResponse;
            if (response != null) {
                CookieCollection cookies = response.Cookies;
                container.Add(cookies);
            }
        }
    }
}
