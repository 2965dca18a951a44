/*
 * One alert as the connector returns it: its id, time, category, severity and message, the device
 * it concerns, and identifier fields. DeviceType is an enum that names no value, so it only
 * carries a cast number alongside DeviceTypeId.
 */
using System;

namespace Torritix.Services.PHome.SharedLibrary
{
    public class PhoneHomeAlertsResult
    {
        public int AlertId { get; set; }
        public string Category { get; set; }
        public DateTime DateTime { get; set; }
        public string DeviceId { get; set; }
        public string Device { get; set; }
        public int DeviceTypeId { get; set; }
        public DeviceType DeviceType { get; set; }
        public string EnterpriseOID { get; set; }
        public int GenericOID { get; set; }
        public string IPAddress { get; set; }
        public string Message { get; set; }
        public string Model { get; set; }
        public string OS { get; set; }
        public string Package { get; set; }
        public string ServiceTag { get; set; }
        public string Severity { get; set; }
        public string Source { get; set; }
        public long SpecificOID { get; set; }
        public bool isIDrac { get; set; }
        public string NodeId { get; set; }
    }
}
