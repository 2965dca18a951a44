/*
 * One device as an asset: identity, type, model and operating system. SystemId is a string, and
 * the connector tests expect it in hexadecimal, such as FF.
 */
namespace Torritix.Services.PHome.SharedLibrary
{
    public class PhoneHomeAssetsResult
    {
        public bool isIDrac { get; set; }
        public DeviceType DeviceType { get; set; }
        public int DeviceTypeId { get; set; }
        public string DeviceId { get; set; }
        public string Model { get; set; }
        public string Name { get; set; }
        public string OS { get; set; }
        public string OSRevision { get; set; }
        public string ServiceTag { get; set; }
        public string SystemId { get; set; }
        public string NodeId { get; set; }
    }
}
