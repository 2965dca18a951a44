/*
 * One enclosure found for a device: its id, product id and service tag.
 */
namespace Torritix.Services.PHome.SharedLibrary
{
    public class Enclosure
    {
        public string EnclosureId { get; set; }
        public string EnclosureProductId { get; set; }
        public string EnclosureServiceTag { get; set; }
    }
}
