/*
 * Turns XML text from the connector's web responses into typed results such as alert and asset
 * lists, id lists, a user type, an IP address or a yes/no answer. Each public converter returns an
 * empty or default value for null or empty input. Otherwise it parses the text through ParseXml,
 * selects elements by plain unqualified names, and reads child text through GetXmlElementValue.
 * Parse errors reach the caller; only the alert, asset and user-type converters catch errors, and
 * they log them. One lazily created instance is shared through GetInstance, and calls share no
 * state beyond the static logger.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml;
using Torritix.Services.Ph.Ome.ConnectorManager;
using Torritix.Services.PHome.Log;
using Torritix.Services.PHome.SharedLibrary;
using System.Xml.Linq;

namespace Torritix.Services.PHome.Connectors
{
    public class WebRequestProcessor : IWebRequestProcessor
    {
        /// <summary>
        /// Created by the first GetInstance call and reused afterwards; the private constructor
        /// keeps other code from creating more instances.
        /// </summary>
        private static WebRequestProcessor _instance;
        /// <summary>
        /// Used by the catch blocks, which tag each entry with the OmeConnector type name rather
        /// than this class.
        /// </summary>
        private static Logger logger = Logger.GetInstance();

        public static WebRequestProcessor GetInstance()
        {
            return _instance ?? (_instance = new WebRequestProcessor());
        }

        private WebRequestProcessor()
        {
        }

        /// <summary>
        /// Loads the whole string into an XDocument. A DOCTYPE makes the reader throw XmlException,
        /// and with no resolver no external resource is fetched. Malformed XML also throws, and no
        /// converter catches exceptions around this call.
        /// </summary>
        private static XDocument ParseXml(string xml)
        {
            XmlReaderSettings settings = new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null
            };
            using (StringReader stringReader = new StringReader(xml))
            using (XmlReader reader = XmlReader.Create(stringReader, settings))
            {
                return XDocument.Load(reader);
            }
        }

        /// <summary>
        /// Returns the trimmed text of the first direct child with this name, or null when there is
        /// none. The callers' Convert calls turn that null into 0, false or DateTime.MinValue
        /// instead of failing.
        /// </summary>
        private string GetXmlElementValue(XElement element, XName fieldName)
        {
            XElement field = element.Element(fieldName);
            if (field == null) return null;
            return field.Value.Trim();
        }

        //<summary>
        //Gets alerts from alertResponse using LINQ and adds them to alerts list.
        //</summary>
        public List<PhoneHomeAlertsResult> ConvertAlertsResponseToPhomeAlerts(string webResponse)
        {
            List<PhoneHomeAlertsResult> alerts = new List<PhoneHomeAlertsResult>();
            if (!string.IsNullOrEmpty(webResponse))
            {
                XDocument xDocument = ParseXml(webResponse);
                // Takes every element named Alert that is a child of any element in the document,
                // so the Alert nodes may sit under any wrapper.
                IEnumerable<XElement> elements = from el in xDocument.Descendants().Elements("Alert")
                    select el;

                foreach (XElement element in elements)
                {
                    try
                    {
                        // A missing DeviceType becomes 0 through Convert.ToByte(null) and is
                        // skipped. Non-numeric text, or a value outside 0-255, throws into the
                        // catch and drops only this alert.
                        byte deviceType = Convert.ToByte(GetXmlElementValue(element, "DeviceType"));
                        //In case of "OTHER" skip it.Device type 0 and "Other" is same.
                        if (deviceType > 0 && deviceType != 2)
                        {
                            // Every field is converted before Add, so a bad Id, Time, trap id or
                            // IsIdrac value throws here; this alert is then left out and the later
                            // alerts are still processed. Enum.Parse accepts the numeric string
                            // even when no DeviceType member has that value.
                            alerts.Add(
                                new
                                PhoneHomeAlertsResult
                                {
                                    AlertId = Convert.ToInt32(GetXmlElementValue(element, "Id")),
                                    Category = GetXmlElementValue(element, "EventCategory"),
                                    DateTime = Convert.ToDateTime(GetXmlElementValue(element, "Time")),
                                    DeviceId = GetXmlElementValue(element, "DeviceIdentifier"),
                                    Device = GetXmlElementValue(element, "DeviceName"),
                                    DeviceTypeId = deviceType,
                                    DeviceType = (DeviceType)Enum.Parse(typeof(DeviceType), Convert.ToString(deviceType), true),
                                    EnterpriseOID = GetXmlElementValue(element, "SNMPEnterpriseOID"),
                                    GenericOID = Convert.ToInt32(GetXmlElementValue(element, "SNMPGenericTrapID")),
                                    IPAddress = GetXmlElementValue(element, "SourceName"),
                                    Message = GetXmlElementValue(element, "Message"),
                                    Model = GetXmlElementValue(element, "DeviceSystemModelType"),
                                    OS = GetXmlElementValue(element, "OSName"),
                                    Package = GetXmlElementValue(element, "Package"),
                                    ServiceTag = GetXmlElementValue(element, "DeviceServiceTag"),
                                    Severity = GetXmlElementValue(element, "Severity"),
                                    Source = GetXmlElementValue(element, "EventSource"),
                                    SpecificOID = Convert.ToInt64(GetXmlElementValue(element, "SNMPSpecificTrapID")),
                                    isIDrac = Convert.ToBoolean(GetXmlElementValue(element, "IsIdrac")),
                                    NodeId = GetXmlElementValue(element, "DeviceNodeId")
                                });
                        }
                    }
                    catch (Exception exp)
                    {
                        // Logging is the only handling: the caller gets the list without this
                        // alert and no count of dropped items.
                        logger.LogEvent(typeof(OmeConnector).Name, LogLevel.Critical, string.Format("Some error occured while adding alert to the list : {0}", exp.Message));
                    }
                }
            }
            // Empty when the input is empty, when there are no Alert elements, or when every alert
            // was filtered out or failed.
            return alerts;
        }

        /// <summary>
        /// Parses the result from GetDevices and converts each supported device into an asset result.
        /// </summary>
        public List<PhoneHomeAssetsResult> ConvertDeviceResponseToPhomeAssets(string webResponse)
        {
            List<PhoneHomeAssetsResult> assets = new List<PhoneHomeAssetsResult>();
            if (!string.IsNullOrEmpty(webResponse))
            {
                XDocument responseResult = ParseXml(webResponse);
                // Uses the same selection rule as alerts: each Device element that is the child of
                // any element.
                IEnumerable<XElement> elements = from el in responseResult.Descendants().Elements("Device")
                    select el;

                foreach (XElement element in elements)
                {
                    try
                    {
                        // A missing Type is caught by the null check that follows, and the types 0
                        // and 2 are filtered by exact string comparison.
                        string type = GetXmlElementValue(element, "Type");
                        //In case of "OTHER" skip it.Device type 0 and "Other" is same.
                        if (type != null && type != "0" && type != "2")
                        {
                            // Type text that is not an integer throws in Convert.ToInt32 even when
                            // Enum.Parse accepted it as a member name. That error, or bad IsIdrac
                            // text, skips the device with a log entry.
                            assets.Add(
                               new
                               PhoneHomeAssetsResult
                               {
                                   isIDrac = Convert.ToBoolean(GetXmlElementValue(element, "IsIdrac")),
                                   DeviceType = (DeviceType)Enum.Parse(typeof(DeviceType), type, true),
                                   DeviceTypeId = Convert.ToInt32(type),
                                   DeviceId = GetXmlElementValue(element, "Id"),
                                   Model = GetXmlElementValue(element, "SystemModel"),
                                   Name = GetXmlElementValue(element, "Name"),
                                   OS = GetXmlElementValue(element, "OSName"),
                                   OSRevision = GetXmlElementValue(element, "OSRevision"),
                                   ServiceTag = GetXmlElementValue(element, "ServiceTag"),
                                   SystemId = GetXmlElementValue(element, "SystemId"),
                                   NodeId = GetXmlElementValue(element, "NodeId")
                               });
                        }
                    }
                    catch (Exception exp)
                    {
                        logger.LogEvent(typeof(OmeConnector).Name, LogLevel.Critical, string.Format("Some error occured while adding alert to the list : {0}", exp.Message));
                    }
                }
            }
            return assets;
        }

        /// <summary>
        /// Returns the first non-blank UserType under any GetCurrentUserResult element, parsed
        /// case-insensitively by name or number. It returns unknown for empty input, for no such
        /// element, or when every value is blank.
        /// </summary>
        public SystemCredentialUserType ConvertCurrentUserResponseToSysCredsType(string sysUserResponse)
        {
            if (!string.IsNullOrEmpty(sysUserResponse))
            {
                XDocument responseResult = ParseXml(sysUserResponse);
                IEnumerable<XElement> elements = from el in responseResult.Descendants().Elements("GetCurrentUserResult")
                                                 select el;

                foreach (XElement element in elements)
                {
                    XElement userType = element.Element("UserType");
                    if (userType != null)
                    {
                        if (!string.IsNullOrEmpty(userType.Value.Trim()))
                        {
                            try
                            {
                                // A value that matches no member throws here. The method then
                                // returns unknown at once, without looking at later
                                // GetCurrentUserResult elements.
                                SystemCredentialUserType result = (SystemCredentialUserType)Enum.Parse(typeof(SystemCredentialUserType), userType.Value.Trim(), true);
                                return result;
                            }
                            catch (Exception ex)
                            {
                                logger.LogEvent(typeof(OmeConnector).Name, LogLevel.Warning, string.Format("Error converting userpermission value to  SystemCredentialUserType enum. Returning unknown : " + ex.Message));
                                return SystemCredentialUserType.unknown;
                            }
                        }
                    }
                }
            }
            return SystemCredentialUserType.unknown;
        }
        
        /// <summary>
        /// Reads the Permission children directly under each UserPermissionsResult and returns
        /// their Id values in document order, keeping duplicates.
        /// </summary>
        public IEnumerable<int> ConvertUserPermissionResponse(string webResponse)
        {
            List<int> permissions = new List<int>();
            if (!string.IsNullOrEmpty(webResponse))
            {
                XDocument responseResult = ParseXml(webResponse);
                IEnumerable<XElement> elements =
                    responseResult.Descendants().Elements("UserPermissionsResult").Elements("Permission");
                foreach (XElement element in elements)
                {
                    // There is no try block here. A missing Id adds 0, while non-numeric or
                    // out-of-range text throws and fails the whole conversion.
                    int id = Convert.ToInt32(GetXmlElementValue(element, "Id"));
                    permissions.Add(id);
                }
            }
            return permissions;
        }

        //<summary>Convert the agent response to the first agent id</summary>
        public string ConvertAgentResponseToAgentId(string agentResponse)
        {
            if (!string.IsNullOrEmpty(agentResponse))
            {
                XDocument agentResult = ParseXml(agentResponse);
                IEnumerable<XElement> agentElements = from el in agentResult.Descendants().Elements("Agent")
                                                      select el;
                // Skips Agent elements that have no AgentId child and returns the first remaining
                // trimmed value as text, or null when there is none. The value is not checked to
                // be numeric.
                return (from xe in agentElements
                        select xe.Element("AgentId")
                        into element
                        where element != null
                        select element.Value.Trim()).FirstOrDefault();
            }
            return null;
        }

        public List<int> ConvertAgentResponseToListOfAgentId(string agentResponse)
        {
            List<int> agentIds = new List<int>();
            if (!string.IsNullOrEmpty(agentResponse))
            {
                XDocument agentResult = ParseXml(agentResponse);
                IEnumerable<XElement> elements = from el in agentResult.Descendants().Elements("Agent")
                                                 select el;

                foreach (XElement element in elements)
                {
                    // A missing AgentId adds 0, while non-numeric text throws out of the method
                    // and the ids collected so far are lost.
                    int id = Convert.ToInt32(GetXmlElementValue(element, "AgentId"));
                    agentIds.Add(id);
                }
            }
            return agentIds;
        }

        public int? ConvertLastAlertIdResponse(string lastAlertIdResponse)
        {
            int? lastAlertsId = null;
            if (!string.IsNullOrEmpty(lastAlertIdResponse))
            {
                XDocument lastAlertIdResult = ParseXml(lastAlertIdResponse);
                // Only the root is checked, so GetLastAlertIdResponse must be the document element
                // and GetLastAlertIdResult its direct child; any other layout gives null.
                XElement docElement = lastAlertIdResult.Element("GetLastAlertIdResponse");
                if (docElement != null)
                {
                    XElement element = docElement.Element("GetLastAlertIdResult");
                    if (element != null)
                    {
                        if (!string.IsNullOrEmpty(element.Value.Trim()))
                        {
                            string lastAlertIdStr = element.Value.Trim();
                            int id = 0;
                            // Blank or non-integer text leaves the result null, which keeps it
                            // apart from a parsed 0.
                            if (int.TryParse(lastAlertIdStr, out id))
                            {
                                lastAlertsId = id;
                            }
                        }
                    }
                }
            }
            return lastAlertsId;
        }

        public string ConvertNicResponseToIpAddress(string webResponse)
        {
            if (!string.IsNullOrEmpty(webResponse))
            {
                XDocument nicResult = ParseXml(webResponse);
                // Only the first IsIdrac element and the first SystemId element anywhere in the
                // document are used.
                XElement isIdracElement = nicResult.Descendants().Elements("IsIdrac").FirstOrDefault();
                XElement systemIdElement = nicResult.Descendants().Elements("SystemId").FirstOrDefault();

                string pingableFieldToMatch = "1"; //1 - pingable ip / 2 - idrac serial number ip

                // The agent check runs only when IsIdrac is true or a non-empty SystemId exists.
                // IsIdrac text that is not a boolean, including empty text, throws from
                // Convert.ToBoolean and leaves the method.
                if ((isIdracElement != null && Convert.ToBoolean(isIdracElement.Value.Trim())) || (systemIdElement != null && !string.IsNullOrEmpty(systemIdElement.Value)))
                {
                    IEnumerable<XElement> agentElements = nicResult.Descendants().Elements("Agents").Elements("Agent");
                    List<int> supportedAgents = new List<int>();

                    // This counts raw Agent elements, while the test below counts only the ids
                    // that parsed. For example, agents 17 and abc leave one entry, 17, and still
                    // switch the match to 2.
                    if (agentElements != null && (agentElements.Count() == 1 || agentElements.Count() == 2))
                    {
                        foreach (XElement element in agentElements)
                        {
                            string agentIdVal = GetXmlElementValue(element, "AgentId");
                            int agentId = 0;
                            if (int.TryParse(agentIdVal, out agentId))
                            {
                                supportedAgents.Add(agentId);
                            }
                        }

                        // Example: agent ids {17} or {17, 44} select Pingable 2, while {17, 5} or
                        // {44} keep Pingable 1.
                        if ((supportedAgents.Count == 1 && supportedAgents.Contains(17)) ||
                            (supportedAgents.Count == 2 && supportedAgents.Contains(17) && supportedAgents.Contains(44)))
                        {
                            pingableFieldToMatch = "2";
                        }
                    }
                }

                //Check all NICs that matches the Pingable = 1, or pingable = 2 for iSM agent based server
                IEnumerable<XElement> nicElements = nicResult.Descendants().Elements("NIC").Elements("NIC");
                // NIC entries are the NIC elements nested inside a NIC container. The loop returns
                // the first entry that has both IPAddress and Pingable set and whose Pingable text
                // equals the chosen marker.
                if (nicElements != null)
                {
                    //save the first IP address to return back to idrac IP even if none of the IP is matching the "Pingable" value to match
                    string firstIpAddress = null;
                    foreach (XElement element in nicElements)
                    {
                        string ipAddress = GetXmlElementValue(element, "IPAddress");
                        string pingable = GetXmlElementValue(element, "Pingable");

                        // An entry missing either value is ignored completely, including for the
                        // fallback address.
                        if (!string.IsNullOrEmpty(ipAddress) && !string.IsNullOrEmpty(pingable))
                        {
                            if (string.IsNullOrEmpty(firstIpAddress))
                            {
                                firstIpAddress = ipAddress;
                            }

                            // Exact string comparison after trimming, so only the text 1 or 2 can
                            // match.
                            if (pingable == pingableFieldToMatch)
                            {
                                return ipAddress;
                            }
                        }
                    }

                    //Single node devices are persisted in system memory as chassis and so Nic Agent will NOT have all the PI data.
                    //Type 4 is for single node devices.
                    XElement typeElement = nicResult.Descendants().Elements("Type").FirstOrDefault();
                    // The fallback needs a Type element whose value is an integer other than 4.
                    // With no Type element the method returns null, and non-numeric Type text
                    // throws.
                    if (typeElement != null && Convert.ToInt32(typeElement.Value.Trim()) != 4 && !string.IsNullOrEmpty(firstIpAddress))
                    {
                        return firstIpAddress;
                    }
                }
            }
            // Null covers empty input, no NIC with both fields, and a missing Type or Type 4 when
            // nothing matched the marker.
            return null;
        }

        // Convert switch infos respose to swtich device serial number objects
        public List<SwitchDeviceSerialNumber> ConvertSwitchInfosResponseToSwitchDeviceSerialNumber(string webResponse)
        {
            List<SwitchDeviceSerialNumber> switchDeviceSerialNumbers = new List<SwitchDeviceSerialNumber>();
            if (!string.IsNullOrEmpty(webResponse))
            {
                XDocument result = ParseXml(webResponse);
                // Only SwitchInfo elements directly under a SwitchInfos element are taken, each
                // becoming one entry in document order.
                IEnumerable<XElement> serialNumberElements = result.Descendants().Elements("SwitchInfos").Elements("SwitchInfo");
                foreach (XElement element in serialNumberElements)
                {
                    // There is no try block. A missing Index gives 0, while non-numeric Index text
                    // throws and fails the whole conversion; a missing SerialNumber or SwitchRole
                    // stays null.
                    var switchDeviceSerialNumber = new SwitchDeviceSerialNumber
                    {
                        SwitchIndex = Convert.ToInt32(GetXmlElementValue(element, "Index")),
                        SwitchSerialNumber = GetXmlElementValue(element, "SerialNumber"),
                        SwitchRole = GetXmlElementValue(element, "SwitchRole")
                    };
                    switchDeviceSerialNumbers.Add(switchDeviceSerialNumber);
                }
            }
            return switchDeviceSerialNumbers;
        }

        public List<Enclosure> ConvertEnclosuresResponseToEnclosures(string webResponse)
        {
            List<Enclosure> enclosures = new List<Enclosure>();
            if (!string.IsNullOrEmpty(webResponse))
            {
                XDocument result = ParseXml(webResponse);
                // Each Enclosure directly under an Enclosures element gives one object; a field is
                // null when its child is missing, and nothing here throws for a single item.
                IEnumerable<XElement> enclosureElements = result.Descendants().Elements("Enclosures").Elements("Enclosure");
                foreach (XElement element in enclosureElements)
                {
                    Enclosure enclosure = new Enclosure
                    {
                        EnclosureId = GetXmlElementValue(element, "EnclosureId"),
                        EnclosureProductId = GetXmlElementValue(element, "EnclosureProductId"),
                        EnclosureServiceTag = GetXmlElementValue(element, "EnclosureServiceTag"),
                    };
                    enclosures.Add(enclosure);
                }
            }
            return enclosures;
        }

        public string ConvertPingableIpResponseToIpAddress(string webResponse)
        {
            // Starts as empty text, so empty input or a non-matching root returns an empty string
            // rather than null.
            string ipAddress = string.Empty;
            if (!string.IsNullOrEmpty(webResponse))
            {
                XDocument responseResult = ParseXml(webResponse);
                // Matches only when EQLPingableIPResponse is the root element, so the loop below
                // runs at most once.
                IEnumerable<XElement> elements = from responseElement in responseResult.Elements("EQLPingableIPResponse")
                                                 where responseElement != null
                                                 select responseElement;

                foreach (XElement element in elements)
                {
                    // If the root has no EQLPingableIPResult child this assigns null, so the
                    // method can return null as well as empty text.
                    ipAddress = GetXmlElementValue(element, "EQLPingableIPResult");

                }
            }
            return ipAddress;
        }


        /// <summary>
        /// Returns true when an Agent with AgentId 17 has a Name that contains any segment of the
        /// pipe-separated SupportedIdracVersion app setting.
        /// </summary>
        public bool ConvertAgentResponseToSupportedIdracVersion(string webResponse)
        {
            if (!string.IsNullOrEmpty(webResponse))
            {
                var responseDocument = ParseXml(webResponse);
                var agents = responseDocument.Descendants().Elements("Agent");

                if (agents != null)
                {
                    string supportedIdracVersionAppSetting = ConfigurationManager.AppSettings["SupportedIdracVersion"];

                    // Example: the setting 2.40|2.50 gives the segments 2.40 and 2.50, and a Name
                    // of 2.50.50 matches by substring. An empty segment, such as one from a
                    // trailing pipe, matches any non-empty Name.
                    var supportedIdracVersions = supportedIdracVersionAppSetting.Split('|').ToList();

                    foreach (var agent in agents)
                    {
                        var agentId = GetXmlElementValue(agent, "AgentId");
                        // AgentId is compared as trimmed text, so only the exact string 17
                        // qualifies; the Names of other agents are never checked.
                        if (agentId == "17")
                        {
                            var version = GetXmlElementValue(agent, "Name");
                            if (!string.IsNullOrEmpty(version) && supportedIdracVersions.Any(version.Contains))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            // False for empty input, for no Agent elements, or when no qualifying Name holds a
            // listed segment.
            return false;
        }
    }
}
