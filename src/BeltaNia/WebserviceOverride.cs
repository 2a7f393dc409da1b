namespace BeltaNia
{
    /// <summary>
    /// The lease web service at the address stored under the registry value LeaseServiceUrl.
    /// </summary>
    public class WebserviceOverride : ws_lease.LeaseService
    {
        public const string regkey_LeaseServiceUrl = "LeaseServiceUrl";

        public WebserviceOverride()
        {
            this.Url = uRegistry.getRegistryData(uLicenses.regKey_GARTENIASoftware, regkey_LeaseServiceUrl, "http://lease.example/Lease/ws_lease.asmx");
        }
    }
}
