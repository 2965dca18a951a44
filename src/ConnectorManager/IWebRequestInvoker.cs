/*
 * Fetches one resource from an endpoint with a credential and returns the response body as a
 * string.
 */
using System.Net;

namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    public interface IWebRequestInvoker
    {
        string MakeWebRequest(string webRequestEndPoint, string webRequestResource, NetworkCredential systemCredential, bool byPassUnauthorisedError = false);
    }
}
