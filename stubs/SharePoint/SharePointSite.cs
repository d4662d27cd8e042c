// STAND-IN of a SharePoint site for the tests and tries of part 005 (ImportPortraitsSharepoint): the
// web services the program calls (Authentication.asmx, Lists.asmx, UserProfileService.asmx), the
// users' pictures, a security token service (/extSTS.srf) and the claims sign-in page.
//   mono SharePointSite.exe <port> <users file> windows|forms|unknown|unknown-windows|office365
// The users file has one user a line, read at each request: account;title;e-mail;password;picture file
// (the picture file empty when the user has none), and a sixth field, any text, for a user with no
// user profile.
// windows and unknown-windows answer any request; forms and unknown answer only requests with the
// cookie that Login or the claims sign-in set (unknown and unknown-windows fail Mode); office365 only
// those with the claims sign-in's cookies.
// Authentication.asmx answers under any path; the other services only at the root site.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Xml;

namespace SharePointSite
{
    static class Site
    {
        const string Sp = "http://schemas.microsoft.com/sharepoint/soap/";
        const string Ups = "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService";
        const string Wsse = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
        const string Photos = "/User Photos/Profile Pictures/";
        static string mode, usersFile;
        static readonly Dictionary<string, string> tokens = new Dictionary<string, string>(); // token -> the site it applies to
        static readonly HashSet<string> sessions = new HashSet<string>(); // FedAuth cookie values

        static int Main(string[] args)
        {
            if (args.Length != 3 || !new[] { "windows", "forms", "unknown", "unknown-windows", "office365" }.Contains(args[2])) {
                Console.Error.WriteLine("usage: SharePointSite.exe <port> <users file> windows|forms|unknown|unknown-windows|office365");
                return 1;
            }
            usersFile = args[1];
            mode = args[2];
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("SharePoint stand-in listening on http://127.0.0.1:{0}/ in the mode {1}", args[0], mode);
            while (true) {
                HttpListenerContext context = listener.GetContext();
                try {
                    Answer(context.Request, context.Response);
                } catch (Exception e) {
                    Console.Error.WriteLine(e);
                    context.Response.StatusCode = 500;
                }
                context.Response.Close();
            }
        }

        static string[][] Users() => File.ReadAllLines(usersFile).Where(l => l.Trim() != "").Select(l => l.Split(';')).ToArray();

        static string[] User(string name, string password) => Users().FirstOrDefault(u => (u[0] == name || u[2] == name) && u[3] == password);

        static string PictureUrl(string site, string[] user) => user[4] == "" ? "" : site + Photos + user[0].Replace('\\', '_') + "_MThumb.jpg";

        static string E(string s) => SecurityElement.Escape(s);

        static void Answer(HttpListenerRequest req, HttpListenerResponse res)
        {
            string path = Uri.UnescapeDataString(req.Url.AbsolutePath);
            string site = req.Url.GetLeftPart(UriPartial.Authority);
            string body = new StreamReader(req.InputStream).ReadToEnd();
            XmlElement op = null;
            if (req.HttpMethod == "POST" && body.StartsWith("<")) {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(body);
                op = (XmlElement)doc.DocumentElement.ChildNodes.OfType<XmlElement>().First(e => e.LocalName == "Body").FirstChild;
            }

            if (path == "/extSTS.srf") {
                // WS-Trust issue: the user name and password in the header, the site in AppliesTo
                XmlDocument rst = op.OwnerDocument;
                string[] user = User(rst.GetElementsByTagName("Username", Wsse)[0].InnerText, rst.GetElementsByTagName("Password", Wsse)[0].InnerText);
                res.ContentType = "application/soap+xml; charset=utf-8";
                if (user == null) {
                    res.StatusCode = 500;
                    Write(res, "<S:Envelope xmlns:S=\"http://www.w3.org/2003/05/soap-envelope\"><S:Body><S:Fault><S:Code><S:Value>S:Sender</S:Value></S:Code><S:Reason><S:Text xml:lang=\"en-US\">Authentication Failure</S:Text></S:Reason></S:Fault></S:Body></S:Envelope>");
                    return;
                }
                string token = "t=" + Guid.NewGuid().ToString("N");
                tokens[token] = op.GetElementsByTagName("Address", "http://www.w3.org/2005/08/addressing")[0].InnerText;
                Write(res, "<S:Envelope xmlns:S=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:wst=\"http://schemas.xmlsoap.org/ws/2005/02/trust\" xmlns:wsse=\"" + Wsse + "\"><S:Body><wst:RequestSecurityTokenResponse><wst:RequestedSecurityToken><wsse:BinarySecurityToken Id=\"Compact0\">" + token + "</wsse:BinarySecurityToken></wst:RequestedSecurityToken></wst:RequestSecurityTokenResponse></S:Body></S:Envelope>");
                return;
            }
            if (path == "/_forms/default.aspx" && req.QueryString["wa"] == "wsignin1.0") {
                // the token, once, for this site
                if (!tokens.TryGetValue(body, out string appliesTo) || appliesTo != site + "/") {
                    res.StatusCode = 403;
                    return;
                }
                tokens.Remove(body);
                SignIn(res);
                res.Headers.Add("Set-Cookie", "rtFa=" + Guid.NewGuid().ToString("N") + "; path=/");
                return;
            }
            if (path.EndsWith("/_vti_bin/Authentication.asmx") && op?.LocalName == "Mode") {
                if (mode.StartsWith("unknown")) {
                    Fault(res, "Mode is not available.");
                } else {
                    Soap(res, Sp, "Mode", mode == "windows" ? "Windows" : "Forms");
                }
                return;
            }
            if (path.EndsWith("/_vti_bin/Authentication.asmx") && op?.LocalName == "Login") {
                string code = "NoError";
                if (mode.EndsWith("windows") || mode == "office365") {
                    code = "NotInFormsAuthenticationMode";
                } else if (User(op["username"]?.InnerText, op["password"]?.InnerText) == null) {
                    code = "PasswordNotMatch";
                } else {
                    SignIn(res);
                }
                Soap(res, Sp, "Login", "<CookieName>FedAuth</CookieName><ErrorCode>" + code + "</ErrorCode>");
                return;
            }

            if (!mode.EndsWith("windows") && !(sessions.Contains(req.Cookies["FedAuth"]?.Value ?? "") && (mode != "office365" || req.Cookies["rtFa"] != null))) {
                res.StatusCode = 403;
                return;
            }
            if (path == "/_vti_bin/Lists.asmx" && op?.LocalName == "GetListItems") {
                if (op["listName"]?.InnerText != "UserInfo") {
                    Fault(res, "List does not exist.");
                    return;
                }
                string[][] users = Users();
                string rows = string.Concat(users.Select((u, i) => "<z:row ows_ID=\"" + (i + 1) + "\"" + Attr("ows_Name", u[0]) + Attr("ows_Title", u[1]) + Attr("ows_EMail", u[2])
                    + Attr("ows_Picture", u[4] == "" ? "" : PictureUrl(site, u) + ", " + PictureUrl(site, u)) + " />"));
                Soap(res, Sp, "GetListItems", "<listitems xmlns:rs=\"urn:schemas-microsoft-com:rowset\" xmlns:z=\"#RowsetSchema\"><rs:data ItemCount=\"" + users.Length + "\">" + rows + "</rs:data></listitems>");
                return;
            }
            // The real service returns many profile properties, but here only PictureUrl is
            // answered and any other property name gives a fault.
            if (path == "/_vti_bin/UserProfileService.asmx" && op?.LocalName == "GetUserPropertyByAccountName") {
                string[] user = Users().FirstOrDefault(u => string.Equals(u[0], op["accountName"]?.InnerText, StringComparison.OrdinalIgnoreCase) && u.Length < 6);
                if (user == null || op["propertyName"]?.InnerText != "PictureUrl") {
                    Fault(res, user == null ? "A user with the account name " + op["accountName"]?.InnerText + " could not be found." : "Property Not Found");
                    return;
                }
                string url = PictureUrl(site, user);
                Soap(res, Ups, "GetUserPropertyByAccountName", "<Name>PictureUrl</Name><Values>"
                    + (url == "" ? "" : "<ValueData><Value xsi:type=\"xsd:string\">" + E(url) + "</Value></ValueData>") + "</Values>");
                return;
            }
            // Both thumbnail sizes return the same file here. The name is cut by the length of
            // "_MThumb.jpg", which "_LThumb.jpg" shares.
            if (path.StartsWith(Photos) && (path.EndsWith("_MThumb.jpg") || path.EndsWith("_LThumb.jpg"))) {
                string name = path.Substring(Photos.Length, path.Length - Photos.Length - "_MThumb.jpg".Length);
                string[] user = Users().FirstOrDefault(u => u[4] != "" && u[0].Replace('\\', '_') == name && File.Exists(u[4]));
                if (user != null) {
                    res.ContentType = "image/jpeg";
                    byte[] picture = File.ReadAllBytes(user[4]);
                    res.OutputStream.Write(picture, 0, picture.Length);
                    return;
                }
            }
            res.StatusCode = 404;
        }

        static string Attr(string name, string value) => value == "" ? "" : " " + name + "=\"" + E(value) + "\"";

        static void SignIn(HttpListenerResponse res)
        {
            string session = Guid.NewGuid().ToString("N");
            sessions.Add(session);
            // the headers, as the response's cookie list keeps only its last cookie under Mono
            res.Headers.Add("Set-Cookie", "FedAuth=" + session + "; path=/");
        }

        static void Soap(HttpListenerResponse res, string ns, string operation, string result) =>
            Envelope(res, "<" + operation + "Response xmlns=\"" + ns + "\"><" + operation + "Result>" + result + "</" + operation + "Result></" + operation + "Response>");

        static void Fault(HttpListenerResponse res, string message)
        {
            res.StatusCode = 500;
            Envelope(res, "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + E(message) + "</faultstring></soap:Fault>");
        }

        static void Envelope(HttpListenerResponse res, string body)
        {
            res.ContentType = "text/xml; charset=utf-8";
            Write(res, "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>" + body + "</soap:Body></soap:Envelope>");
        }

        static void Write(HttpListenerResponse res, string text)
        {
            byte[] data = new System.Text.UTF8Encoding(false).GetBytes(text);
            res.OutputStream.Write(data, 0, data.Length);
        }
    }
}
