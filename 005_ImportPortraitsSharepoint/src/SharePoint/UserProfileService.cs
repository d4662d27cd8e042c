/*
 * Reads one user-profile property of an account from the site's UserProfileService.asmx over SOAP
 * and returns it as PropertyData, whose Values hold the property's values.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace ImportPortraitsSharepoint.SharePoint.UserProfileService
{
    /// <summary>
    /// Web-reference proxy of the site's UserProfileService.asmx, with the one operation the program calls.
    /// </summary>
    [WebServiceBinding(Name = "UserProfileServiceSoap", Namespace = "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService")]
    public class UserProfileService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://microsoft.com/webservices/SharePointPortalServer/UserProfileService/GetUserPropertyByAccountName", RequestNamespace = "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService", ResponseNamespace = "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public PropertyData GetUserPropertyByAccountName(string accountName, string propertyName)
        {
            object[] results = Invoke("GetUserPropertyByAccountName", new object[] { accountName, propertyName });
            return (PropertyData)results[0];
        }
    }

    [XmlType(Namespace = "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService")]
    public class PropertyData
    {
        /// <summary>
        /// An empty Values element deserializes to an empty array, while a missing one leaves this
        /// field null.
        /// </summary>
        public ValueData[] Values;
    }

    [XmlType(Namespace = "http://microsoft.com/webservices/SharePointPortalServer/UserProfileService")]
    public class ValueData
    {
        /// <summary>
        /// Typed as object so that XmlSerializer chooses the .NET type from the answer's xsi:type;
        /// for example, an xsd:string value arrives as a string.
        /// </summary>
        public object Value;
    }
}
