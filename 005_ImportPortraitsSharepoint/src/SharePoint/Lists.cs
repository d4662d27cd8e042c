/*
 * Calls GetListItems on the site's Lists.asmx over SOAP and returns the answer as raw XML for the
 * caller to read.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;

namespace ImportPortraitsSharepoint.SharePoint.Lists
{
    /// <summary>
    /// Web-reference proxy of the site's Lists.asmx, with the one operation the program calls.
    /// </summary>
    [WebServiceBinding(Name = "ListsSoap", Namespace = "http://schemas.microsoft.com/sharepoint/soap/")]
    public class Lists : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://schemas.microsoft.com/sharepoint/soap/GetListItems", RequestNamespace = "http://schemas.microsoft.com/sharepoint/soap/", ResponseNamespace = "http://schemas.microsoft.com/sharepoint/soap/", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public XmlNode GetListItems(string listName, string viewName, XmlNode query, XmlNode viewFields, string rowLimit, XmlNode queryOptions, string webID)
        {
            // Invoke pairs this array with the method's parameters by position, so the array must
            // stay in the order of the parameter list.
            object[] results = Invoke("GetListItems", new object[] { listName, viewName, query, viewFields, rowLimit, queryOptions, webID });
            // The result is the returned element itself, not the SOAP envelope around it.
            return (XmlNode)results[0];
        }
    }
}
