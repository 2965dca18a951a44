/*
 * Connects the shared connector to a console endpoint and checks the given user name and password.
 * It then prints each asset with its IP address, followed by the alerts after an optional id. The
 * exit code is 2 for too few arguments, 1 when the credential check gives None, and 0 otherwise.
 */
using System;
using System.Net;
using System.Security;
using Torritix.Services.PHome.Connectors;
using Torritix.Services.PHome.SharedLibrary;

namespace Torritix.Services.PHome.Example
{
    /// <summary>
    /// Reads the console's assets and alerts through the shared connector.
    /// Arguments: endpoint (for example http://localhost:8080/api), user name, password, and
    /// optionally the alert id after which alerts are listed.
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: Example <endpoint> <user name> <password> [alert id]");
                return 2;
            }
            OmeConnector connector = OmeConnector.CreateInstance();
            connector.WebRequestEndPoint = args[0];
            connector.WebRequestCredentials = new NetworkCredential(args[1], args[2]);

            // GetSystemCredentialUserType takes its password as a SecureString, so the characters
            // already set in the NetworkCredential above are copied into one.
            SecureString password = new SecureString();
            foreach (char c in args[2])
            {
                password.AppendChar(c);
            }
            SystemCredentialUserType userType = connector.GetSystemCredentialUserType(args[1], password);
            Console.WriteLine("Credential user type: {0}", userType);
            if (userType == SystemCredentialUserType.None)
            {
                return 1;
            }

            Console.WriteLine("Assets:");
            foreach (PhoneHomeAssetsResult asset in connector.GetPhoneHomeAssets())
            {
                Console.WriteLine("  {0} {1} type {2} service tag {3} system id {4} IP {5}", asset.DeviceId, asset.Name,
                    asset.DeviceTypeId, asset.ServiceTag, asset.SystemId, connector.GetIpAddressForDevice(asset.DeviceId));
            }

            Console.WriteLine("Alerts:");
            // A fourth argument must be an integer, or int.Parse throws; without it, null is
            // passed and no starting alert id is given.
            foreach (PhoneHomeAlertsResult alert in connector.GetPhoneHomeAlerts(args.Length > 3 ? int.Parse(args[3]) : (int?)null))
            {
                // The s format writes the date in sortable form, year-month-day then the time.
                Console.WriteLine("  {0} {1:s} {2} {3} {4}: {5}", alert.AlertId, alert.DateTime, alert.Severity, alert.Device,
                    alert.Category, alert.Message);
            }
            return 0;
        }
    }
}
