/*
 * Fetches inventory, alerts, devices, agents, permissions and credential checks from a REST
 * service. Each query builds a resource path and passes it, with the stored endpoint and
 * credential, to a shared request invoker. A shared processor then turns the raw response string
 * into results. The single instance, the endpoint and the credential are all static, so the two
 * setters must be called before any query, and a later set changes what every caller uses.
 * Per-device lookups log failures and return null, or false for the version check, while the other
 * queries pass any exception on to the caller.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Torritix.Services.Ph.Ome.ConnectorManager;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.SharedLibrary;
using System.Linq;

namespace Torritix.Services.PHome.Connectors
{
    public class OmeConnector : ConnectorFactory, IConnector
    {
        private static Logger logger = Logger.GetInstance();
        public const string Provider = "OME";
        /// <summary>
        /// Held statically, so every call to CreateInstance returns the same object once it has
        /// been made.
        /// </summary>
        private static OmeConnector instance;
        /// <summary>
        /// Static, so the value written through WebRequestEndPoint is used by every request from
        /// any reference to this class; it stays null until set.
        /// </summary>
        private static string _restEndPoint;
        /// <summary>
        /// Used by all queries except GetSystemCredentialUserType, which builds its own credential
        /// from the user name and password it is given.
        /// </summary>
        private static NetworkCredential _systemCredential;
        private static WebRequestInvoker wbRequestInvoker = WebRequestInvoker.GetInstance();
        private static WebRequestProcessor wbRequestProcessor = WebRequestProcessor.GetInstance();

        /// <summary>
        /// Private so that CreateInstance is the only way to get an object; the log line is
        /// therefore written once, when the instance is first made.
        /// </summary>
        private OmeConnector()
        {
            logger.LogEvent(GetType().Name, LogLevel.INFO, "Connecting to OME REST Web Service...");
        }

        #region ConnectorFactory Implementation

        public static OmeConnector CreateInstance()
        {
            // Creates the object on the first call and returns the stored one on every later call.
            return instance ?? (instance = new OmeConnector());
        }

        public string WebRequestEndPoint
        {
            // Write-only: there is no getter, so the value is read only by the requests that use
            // it.
            set { _restEndPoint = value; }
        }

        public NetworkCredential WebRequestCredentials
        {
            set { _systemCredential = value; }
        }

        #endregion

        #region IConnector Implementation
        /// <summary>
        /// Gets inventory job results from OME
        /// </summary>
        public string GetInventory(InventoryType inventoryType)
        {
            try
            {
                // Convert.ToInt32 takes the enum's underlying number, so a member whose value is 3
                // is requested as Inventory/3 rather than by its name.
                var inventoryAsIndex = Convert.ToString(Convert.ToInt32(inventoryType));
                var response = wbRequestInvoker.MakeWebRequest(_restEndPoint,
                    RestResources.Inventory + "/" + inventoryAsIndex, _systemCredential);

                return response;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Gets the last event id from OME
        /// </summary>
        /// <returns></returns>
        public int? GetLastEventId()
        {
            try
            {
                var response = wbRequestInvoker.MakeWebRequest(_restEndPoint, RestResources.LastAlertId,
                    _systemCredential);
                // The return type is nullable, so callers must allow for a missing id as well as a
                // number.
                var lastEventId = wbRequestProcessor.ConvertLastAlertIdResponse(response);
                logger.LogEvent(typeof (OmeConnector).Name, LogLevel.DEBUG, $"Returning Last Event Id  {lastEventId} ");
                return lastEventId;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        public IEnumerable<int> GetUserPermissionsBySid(String securityIdentifier)
        {
            try
            {
                var response = wbRequestInvoker.MakeWebRequest(_restEndPoint,
                    RestResources.UserPermissions + "/" + securityIdentifier, _systemCredential);
                var userPrivileges = wbRequestProcessor.ConvertUserPermissionResponse(response);
                return userPrivileges;
            }
            catch (Exception ex)
            {
                // Unlike the other rethrowing methods, this one also logs before passing the
                // exception on.
                logger.LogEvent(GetType().Name, LogLevel.ERROR, "Error getting User Permissions from Rest");
                throw ex;
            }
        }

        public List<PhoneHomeAlertsResult> GetPhoneHomeAlerts(int? startAfterEventId = null)
        {
            try
            {
                string webResponse;
                // With an id such as 42, the path becomes AlertsSince/42; with null, the AllAlerts
                // resource is requested instead.
                if (startAfterEventId.HasValue)
                    webResponse = wbRequestInvoker.MakeWebRequest(_restEndPoint,
                        RestResources.AlertsSince + "/" + Convert.ToString(startAfterEventId), _systemCredential);
                else
                    webResponse = wbRequestInvoker.MakeWebRequest(_restEndPoint, RestResources.AllAlerts, _systemCredential);

                var solutionResult = wbRequestProcessor.ConvertAlertsResponseToPhomeAlerts(webResponse);

                //changed made here to ensure the record returned by OME is ordered by AlertId ASC or else it might insert record in
                //incorrect sequencealert end  to last id
                var orderedAlerts = solutionResult.OrderBy(t => t.AlertId).ToList();
                // OrderBy is stable, so alerts that share an AlertId keep the order the processor
                // returned them in.
                return orderedAlerts;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Get PhoneHome Assets
        /// </summary>
        /// <returns></returns>
        public List<PhoneHomeAssetsResult> GetPhoneHomeAssets()
        {
            try
            {
                // Fetches every device in one request, then rewrites each SystemId in place on the
                // returned objects.
                var webResponse = wbRequestInvoker.MakeWebRequest(_restEndPoint, RestResources.Devices, _systemCredential);

                var solutionResult = wbRequestProcessor.ConvertDeviceResponseToPhomeAssets(webResponse);

                //convert the Service Tag/System Id to Hexa-Decimal
                foreach (var phoneHomeAssetsResult in solutionResult)
                {
                    // Null or empty ids are skipped; a negative number also parses, so "-1"
                    // becomes "FFFFFFFF".
                    if (!string.IsNullOrEmpty(phoneHomeAssetsResult.SystemId))
                    {
                        var serviceTag = 0;
                        // A non-numeric value or one beyond the int range is kept as it is.
                        // The numeric id is rewritten in uppercase hex, so "255" becomes "FF".
                        if (int.TryParse(phoneHomeAssetsResult.SystemId, out serviceTag))
                            phoneHomeAssetsResult.SystemId = serviceTag.ToString("X");
                    }
                }

                return solutionResult;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Shares the Devices/{id}/Agents path with GetAllAgentIdForDevice and
        /// IsIdracVersionSupported; only the conversion of the response differs.
        /// </summary>
        public string GetAgentIdForDevice(string deviceId)
        {
            try
            {
                var webResponse = wbRequestInvoker.MakeWebRequest(_restEndPoint,
                    RestResources.Devices + "/" + deviceId + "/" + RestResources.Agents, _systemCredential);
                var agentId = wbRequestProcessor.ConvertAgentResponseToAgentId(webResponse);
                return agentId;
            }
            catch (Exception)
            {
                // A failure in either the request or the conversion is swallowed here, so callers
                // must treat null as "no agent id".
                logger.LogEvent(GetType().Name, LogLevel.ERROR, "Error getting AgentId from REST. Returning NULL");
                return null;
            }
        }


        /// <summary>
        /// Get latest Agent IDs for the  devices
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public List<int> GetAllAgentIdForDevice(string deviceId)
        {
            try
            {
                var webResponse = wbRequestInvoker.MakeWebRequest(_restEndPoint,
                    RestResources.Devices + "/" + deviceId + "/" + RestResources.Agents, _systemCredential);
                var agentIdList = wbRequestProcessor.ConvertAgentResponseToListOfAgentId(webResponse);
                return agentIdList;
            }
            catch (Exception)
            {
                // Returns null rather than an empty list, so callers must check for null before
                // iterating.
                logger.LogEvent(GetType().Name, LogLevel.ERROR, "Error getting AgentId from REST. Returning NULL");
                return null;
            }
        }

        /// <summary>
        /// Tests the supplied credentials rather than the stored system credential, so it can be
        /// called before WebRequestCredentials is set, though the endpoint must already be set.
        /// </summary>
        public SystemCredentialUserType GetSystemCredentialUserType(string sysUserName, System.Security.SecureString sysPassword)
        {
            try
            {
                // NetworkCredential keeps the SecureString password without converting it to a
                // plain string here.
                var netCredentials = new NetworkCredential(sysUserName, sysPassword);
                var webResponse = wbRequestInvoker.MakeWebRequest(_restEndPoint, RestResources.CurrentUser, netCredentials, true);
                var sysCredentialsType = wbRequestProcessor.ConvertCurrentUserResponseToSysCredsType(webResponse);

                return sysCredentialsType;
            }
            catch (Exception ex)
            {
                // Only a 401 response becomes SystemCredentialUserType.None. A WebException
                // without a response, such as when the server cannot be reached, is rethrown, and
                // so is every other exception.
                if (ex is WebException)
                {
                    var webexp = ex as WebException;

                    var httpResponse = webexp.Response as HttpWebResponse;
                    if (httpResponse != null && httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        logger.LogEvent(GetType().Name, LogLevel.ERROR, "Incorrect System Credentials provided");
                        // Closing the error response releases its connection, since nothing else
                        // here reads or disposes it.
                        httpResponse.Close();
                        return SystemCredentialUserType.None;
                    }
                }
                throw ex;
            }
        }

        public string GetIpAddressForDevice(string deviceId)
        {
            try
            {
                // Requests the full device record and lets the processor pick the IP address out
                // of it; GetSwitchDeviceSerialNumber and GetEnclosures read the same path.
                var webResponse = wbRequestInvoker.MakeWebRequest(_restEndPoint, RestResources.Devices + "/" + deviceId,
                    _systemCredential);
                var ipAddress = wbRequestProcessor.ConvertNicResponseToIpAddress(webResponse);
                return ipAddress;
            }
            catch (Exception)
            {
                logger.LogEvent(GetType().Name, LogLevel.ERROR, "Error getting IPAddress from REST. Returning NULL");
                return null;
            }
        }

        public List<SwitchDeviceSerialNumber> GetSwitchDeviceSerialNumber(string deviceId)
        {
            try
            {
                var webResponse = wbRequestInvoker.MakeWebRequest(_restEndPoint, RestResources.Devices + "/" + deviceId, _systemCredential);
                var switchSerialNumberInfo = wbRequestProcessor.ConvertSwitchInfosResponseToSwitchDeviceSerialNumber(webResponse);
                // Stamps each entry with the requested device id, because the processor builds the
                // entries from the response alone. If the processor returns null, this call throws
                // and the catch returns null.
                switchSerialNumberInfo.ForEach(se => se.DeviceId = deviceId);

                return switchSerialNumberInfo;
            }
            catch (Exception)
            {
                logger.LogEvent(GetType().Name, LogLevel.ERROR, "Error getting Switch Device Serial Number from REST. Returning NULL");
                return null;
            }
        }



        public List<Enclosure> GetEnclosures(string deviceId)
        {
            try
            {
                var webResponse = wbRequestInvoker.MakeWebRequest(_restEndPoint, RestResources.Devices + "/" + deviceId, _systemCredential);
                var enclosures = wbRequestProcessor.ConvertEnclosuresResponseToEnclosures(webResponse);

                return enclosures;
            }
            catch (Exception)
            {
                logger.LogEvent(GetType().Name, LogLevel.ERROR, "Error getting Enclosures from REST. Returning NULL");
                return null;
            }
        }


        public string GetPingableIPforEQL(string deviceId)
        {
            try
            {
                // The EQLPingableIP segment is written here as a literal rather than taken from
                // RestResources.
                var webResponse = wbRequestInvoker.MakeWebRequest(_restEndPoint, RestResources.Devices + "/" + deviceId+"/EQLPingableIP", _systemCredential);
                var ipAddress = wbRequestProcessor.ConvertPingableIpResponseToIpAddress(webResponse);

                return ipAddress;
            }
            catch (Exception)
            {
                logger.LogEvent(GetType().Name, LogLevel.ERROR, "Error getting Pingable IPAddress from REST. Returning NULL");
                return null;
            }
        }


        public bool IsIdracVersionSupported(string deviceId)
        {
            try
            {
                var webResponse = wbRequestInvoker.MakeWebRequest(_restEndPoint, RestResources.Devices + "/" + deviceId + "/" + RestResources.Agents, _systemCredential);
                var supported = wbRequestProcessor.ConvertAgentResponseToSupportedIdracVersion(webResponse);

                return supported;
            }
            catch (Exception)
            {
                // Any failure reports the version as unsupported rather than throwing, so false
                // means either unsupported or unknown.
                logger.LogEvent(GetType().Name, LogLevel.ERROR, "Error getting Idrac Version from REST. Returning FALSE");
                return false;
            }
        }

        #endregion
    }
}
