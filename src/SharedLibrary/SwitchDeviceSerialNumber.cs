/*
 * One switch of a device; the tests expect DeviceId to be set to the queried device.
 */
namespace Torritix.Services.PHome.SharedLibrary
{
    public class SwitchDeviceSerialNumber
    {
        public string DeviceId { get; set; }
        public int SwitchIndex { get; set; }
        public string SwitchSerialNumber { get; set; }
        public string SwitchRole { get; set; }
    }
}
