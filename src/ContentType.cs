/*
 * Constant MIME type strings for XML and JSON request content types.
 */
namespace Torritix.Services.PHome.Connectors
{
    public class ContentType
    {
        public const string xml = "text/xml";
        public const string json = "application/json";
    }
}
