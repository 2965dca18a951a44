using Torritix.Services.PHome.SharedLibrary;
using System.Security;
using Torritix.Services.PHome.Log;

namespace Torritix.Services.PHome.Connectors
{
    /// <summary>
    /// Enumeration for REST verbs. For readability.
    /// </summary>
    public enum HttpVerb
    {
        GET,
        POST,
        PUT,
        DELETE
    }
}
