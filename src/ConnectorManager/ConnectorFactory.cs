/*
 * Write-only settings for a connector: the console endpoint and its request credential.
 */
using System.Net;

namespace Torritix.Services.Ph.Ome.ConnectorManager
{
    public interface ConnectorFactory
    {
        string WebRequestEndPoint { set; }

        NetworkCredential WebRequestCredentials { set; }
    }
}
