/*
 * Calls the site's Authentication.asmx over SOAP. Mode asks which authentication the site uses,
 * and Login sends a user name and password for a forms sign-in and gets back the cookie name with
 * an error code. Each method passes its arguments to Invoke under the operation name and casts the
 * first result. The proxy's Url must be set before a call, and the cookie Login yields is kept
 * only if a CookieContainer is set on the proxy.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ImportPortraitsSharepoint.SharePoint.Authentication
{
    /// <summary>
    /// Web-reference proxy of the site's Authentication.asmx, with the operations the program calls.
    /// </summary>
    [WebServiceBinding(Name = "AuthenticationSoap", Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class Authentication : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://schemas.microsoft.com/sharepoint/soap/Mode", RequestNamespace = "http://schemas.microsoft.com/sharepoint/soap/", ResponseNamespace = "http://schemas.microsoft.com/sharepoint/soap/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public AuthenticationMode Mode()
        {
            object[] results = Invoke("Mode", new object[0]);
            return (AuthenticationMode)results[0];
        }

        [SoapDocumentMethod("http://schemas.microsoft.com/sharepoint/soap/Login", RequestNamespace = "http://schemas.microsoft.com/sharepoint/soap/", ResponseNamespace = "http://schemas.microsoft.com/sharepoint/soap/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public LoginResult Login(string username, string password)
        {
            object[] results = Invoke("Login", new object[] { username, password });
            return (LoginResult)results[0];
        }
    }

    /// <summary>
    /// XmlSerializer matches these member names to the text of the answer, so they must spell the
    /// service's values exactly; an unknown value makes deserialization throw.
    /// </summary>
    [XmlType(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public enum AuthenticationMode
    {
        Windows, Passport, Forms, None
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class LoginResult
    {
        public string CookieName;
        public LoginErrorCode ErrorCode;
    }

    [XmlType(Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public enum LoginErrorCode
    {
        NoError, NotInFormsAuthenticationMode, PasswordNotMatch
    }
}
