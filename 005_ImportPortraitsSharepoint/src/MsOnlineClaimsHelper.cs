/*
 * Signs in to a SharePoint Online site by claims, with all the work done in the constructor.
 * GetToken posts a WS-Trust request to the token service and takes the BinarySecurityToken out of
 * the answer, and the constructor then posts that token to the site's sign-in page with a cookie
 * container attached. Post does the HTTP part of both steps. The constructor catches every
 * exception, from a missing setting, the network, an error status or an answer with no token, so
 * callers must test CookieContainer instead of expecting a throw.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

namespace ImportPortraits
{
    /// <summary>
    /// Claims sign-in to SharePoint Online: a WS-Trust issue request with the user name and password
    /// to the security token service (its address is the App.config setting "StsUrl"), the token
    /// posted to the site's /_forms/default.aspx?wa=wsignin1.0, and the cookies that come back
    /// (FedAuth, rtFa). CookieContainer is null when any step fails.
    /// </summary>
    class MsOnlineClaimsHelper
    {
        public CookieContainer CookieContainer { get; private set; }

        public MsOnlineClaimsHelper(string url, string username, string password)
        {
            try {
                Uri site = new Uri(new Uri(url).GetLeftPart(UriPartial.Authority) + "/");
                string token = GetToken(site.ToString(), username, password);
                CookieContainer cookies = new CookieContainer();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(site, "_forms/default.aspx?wa=wsignin1.0"));
                request.Method = "POST";
                request.ContentType = "application/x-www-form-urlencoded";
                request.CookieContainer = cookies;
                // The answer to this post is read as it is and no redirect is followed, so the
                // Set-Cookie headers of that answer go into cookies.
                request.AllowAutoRedirect = false;
                // The returned body is not used, because only the cookies the answer sets matter;
                // an error status makes GetResponse throw into the catch.
                Post(request, token);
                // Only FedAuth is tested: rtFa stays in the container if it was sent, but its
                // absence does not stop the sign-in.
                if (cookies.GetCookies(site)["FedAuth"] != null) {
                    CookieContainer = cookies;
                }
            } catch (Exception) {
            }
        }

        private static string GetToken(string site, string username, string password)
        {
            string sts = ConfigurationManager.AppSettings["StsUrl"];
            // Each inserted value goes through SecurityElement.Escape, so a password that holds &
            // or < still gives well-formed XML; {0} puts the token service's own address in To and
            // {3} puts the site root in AppliesTo.
            string rst = string.Format(@"<s:Envelope xmlns:s=""http://www.w3.org/2003/05/soap-envelope"" xmlns:a=""http://www.w3.org/2005/08/addressing"" xmlns:o=""http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd"">
<s:Header>
<a:Action s:mustUnderstand=""1"">http://schemas.xmlsoap.org/ws/2005/02/trust/RST/Issue</a:Action>
<a:To s:mustUnderstand=""1"">{0}</a:To>
<o:Security s:mustUnderstand=""1""><o:UsernameToken><o:Username>{1}</o:Username><o:Password>{2}</o:Password></o:UsernameToken></o:Security>
</s:Header>
<s:Body>
<t:RequestSecurityToken xmlns:t=""http://schemas.xmlsoap.org/ws/2005/02/trust"">
<wsp:AppliesTo xmlns:wsp=""http://schemas.xmlsoap.org/ws/2004/09/policy""><a:EndpointReference><a:Address>{3}</a:Address></a:EndpointReference></wsp:AppliesTo>
<t:KeyType>http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey</t:KeyType>
<t:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Issue</t:RequestType>
<t:TokenType>urn:oasis:names:tc:SAML:1.0:assertion</t:TokenType>
</t:RequestSecurityToken>
</s:Body>
</s:Envelope>", SecurityElement.Escape(sts), SecurityElement.Escape(username), SecurityElement.Escape(password), SecurityElement.Escape(site));
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(sts);
            request.Method = "POST";
            request.ContentType = "application/soap+xml; charset=utf-8";
            XmlDocument response = new XmlDocument();
            response.LoadXml(Post(request, rst));
            // a fault carries no token, and the sign-in fails
            return response.GetElementsByTagName("BinarySecurityToken", "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd")[0].InnerText;
        }

        private static string Post(HttpWebRequest request, string body)
        {
            // Encoding.UTF8.GetBytes adds no byte-order mark, which fits the charset=utf-8 content
            // type set on the token request.
            byte[] data = Encoding.UTF8.GetBytes(body);
            using (Stream stream = request.GetRequestStream()) {
                stream.Write(data, 0, data.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
                return reader.ReadToEnd();
            }
        }
    }
}
