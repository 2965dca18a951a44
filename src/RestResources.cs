/*
 * Holds relative REST resource paths as compile-time string constants; most are single segments,
 * while the last alert id and inventory paths sit under the Alerts and Devices resources.
 */
namespace Torritix.Services.PHome.Connectors
{
    public class RestResources
    {
        public const string Devices = "Devices";
        public const string LastAlertId = "Alerts/LastAlertId";
        public const string AllAlerts = "Alerts";
        public const string AlertsSince = "AlertsSince";
        public const string Agents = "Agents";
        public const string CurrentUser = "CurrentUser";
        public const string UserPermissions = "UserPermissions";
        public const string Inventory = @"Devices/TableInventory";
        public const string Nic = @"Nic";
    }
}
