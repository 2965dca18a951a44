/*
 * Turns console response text into the shared result types, one method per kind of reply: alerts,
 * devices as assets, the current user's type, permission ids, agent ids, the last alert id, NIC
 * and pingable addresses, switch serial numbers, enclosures and Idrac version support. Each takes
 * a string, the type an invoker's MakeWebRequest returns.
 */
using System.Collections.Generic;
using Torritix.Services.PHome.SharedLibrary;

namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    public interface IWebRequestProcessor
    {
        List<PhoneHomeAlertsResult> ConvertAlertsResponseToPhomeAlerts(string webResponse);

        List<PhoneHomeAssetsResult> ConvertDeviceResponseToPhomeAssets(string webResponse);

        SystemCredentialUserType ConvertCurrentUserResponseToSysCredsType(string sysUserResponse);

        IEnumerable<int> ConvertUserPermissionResponse(string webResponse);

        string ConvertAgentResponseToAgentId(string agentResponse);

        List<int> ConvertAgentResponseToListOfAgentId(string agentResponse);

        int? ConvertLastAlertIdResponse(string lastAlertIdResponse);

        string ConvertNicResponseToIpAddress(string webResponse);

        List<SwitchDeviceSerialNumber> ConvertSwitchInfosResponseToSwitchDeviceSerialNumber(string webResponse);

        List<Enclosure> ConvertEnclosuresResponseToEnclosures(string webResponse);

        string ConvertPingableIpResponseToIpAddress(string webResponse);

        bool ConvertAgentResponseToSupportedIdracVersion(string webResponse);
    }
}
