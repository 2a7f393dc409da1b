// Client of the lease web service, in the form of a Visual Studio web reference.
namespace BeltaNia.ws_lease
{
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [WebServiceBinding(Name = "ws_leaseSoap", Namespace = "http://tempuri.org/")]
    public partial class LeaseService : SoapHttpClientProtocol
    {
        [SoapDocumentMethod("http://tempuri.org/leaseLicense", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/",
            Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public TLeaseResult leaseLicense(string companyCode, string serialNumber, string productName, string productInfo, string computerAndUser, bool longLicense)
        {
            object[] results = this.Invoke("leaseLicense", new object[] { companyCode, serialNumber, productName, productInfo, computerAndUser, longLicense });
            return ((TLeaseResult)(results[0]));
        }

        [SoapDocumentMethod("http://tempuri.org/freeLicense", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/",
            Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public bool freeLicense(string companyCode, string serialNumber, string productName, string licenseCode, string computerAndUser)
        {
            object[] results = this.Invoke("freeLicense", new object[] { companyCode, serialNumber, productName, licenseCode, computerAndUser });
            return ((bool)(results[0]));
        }

        [SoapDocumentMethod("http://tempuri.org/getProductVersion", RequestNamespace = "http://tempuri.org/", ResponseNamespace = "http://tempuri.org/",
            Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public TProductVersion getProductVersion(string productName)
        {
            object[] results = this.Invoke("getProductVersion", new object[] { productName });
            return ((TProductVersion)(results[0]));
        }
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class TLeaseResult
    {
        public string licenseCode;
        public System.DateTime leaseValidStart;
        public System.DateTime leaseValidUntil;
    }

    [XmlType(Namespace = "http://tempuri.org/")]
    public partial class TProductVersion
    {
        public string dk_productVersion;
        public string dk_downloadLocation;
    }
}
