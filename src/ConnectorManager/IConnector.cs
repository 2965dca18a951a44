/*
 * Lookups against the management console: alerts, assets, an inventory, user permissions, the last
 * event id and, per device id, agents, IP addresses, switch serial numbers, enclosures and Idrac
 * version support. GetPhoneHomeAlerts takes an optional id of the alert after which to start, and
 * GetSystemCredentialUserType checks a user name and password passed to it.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Torritix.Services.PHome.SharedLibrary;

namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    public interface IConnector
    {
        string GetInventory(InventoryType inventoryType);

        int? GetLastEventId();

        IEnumerable<int> GetUserPermissionsBySid(String securityIdentifier);

        List<PhoneHomeAlertsResult> GetPhoneHomeAlerts(int? startAfterEventId = null);

        List<PhoneHomeAssetsResult> GetPhoneHomeAssets();

        string GetAgentIdForDevice(string deviceId);

        List<int> GetAllAgentIdForDevice(string deviceId);

        SystemCredentialUserType GetSystemCredentialUserType(string sysUserName, SecureString sysPassword);

        string GetIpAddressForDevice(string deviceId);

        List<SwitchDeviceSerialNumber> GetSwitchDeviceSerialNumber(string deviceId);

        List<Enclosure> GetEnclosures(string deviceId);

        string GetPingableIPforEQL(string deviceId);

        bool IsIdracVersionSupported(string deviceId);
    }
}
