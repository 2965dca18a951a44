// Stand-in for the management console's REST web service, which can't be had here. It answers the
// resources that OmeConnector requests, computing each reply from an XML data file, and asks for
// HTTP Basic credentials of a user in that file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace ConsoleRestService
{
    public class ConsoleRestServer
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly string basePath;
        private readonly XElement data;

        /// <param name="prefix">HttpListener prefix, for example http://localhost:8080/api/</param>
        /// <param name="dataFile">the XML file that every reply is computed from</param>
        public ConsoleRestServer(string prefix, string dataFile)
        {
            listener.Prefixes.Add(prefix);
            basePath = new Uri(prefix).AbsolutePath;
            data = XElement.Load(dataFile);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // The listener was stopped.
                    return;
                }
                try
                {
                    Handle(context);
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            XElement user = FindUser(context.Request.Headers["Authorization"]);
            if (user == null)
            {
                response.StatusCode = 401;
                response.AddHeader("WWW-Authenticate", "Basic realm=\"Console REST\"");
            }
            else
            {
                string[] path = context.Request.Url.AbsolutePath.Substring(basePath.Length).Trim('/').Split('/');
                XElement reply = context.Request.HttpMethod == "GET" ? Reply(path, user) : null;
                if (reply == null)
                {
                    response.StatusCode = 404;
                }
                else
                {
                    byte[] body = Encoding.UTF8.GetBytes(reply.ToString());
                    response.ContentType = "text/xml";
                    response.OutputStream.Write(body, 0, body.Length);
                }
            }
            response.Close();
        }

        /// <summary>
        /// The user whose name and password came in the Basic Authorization header, or null.
        /// </summary>
        private XElement FindUser(string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Basic "))
            {
                return null;
            }
            string[] credential = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(new[] { ':' }, 2);
            return data.Element("Users").Elements("User").FirstOrDefault(u =>
                credential.Length == 2 && (string)u.Element("Name") == credential[0] && (string)u.Element("Password") == credential[1]);
        }

        /// <summary>
        /// The reply to a resource path, or null when the resource or the thing it names is unknown.
        /// </summary>
        private XElement Reply(string[] path, XElement user)
        {
            IEnumerable<XElement> alerts = data.Element("Alerts").Elements("Alert");
            string resource = string.Join("/", path);
            string key = path.Length > 1 ? path[1] : null;
            int number;

            if (resource == "Devices")
            {
                return new XElement("GetDevicesResponse", data.Element("Devices").Elements("Device"));
            }
            if (path.Length == 3 && key == "TableInventory")
            {
                XElement inventory = data.Element("TableInventories").Elements("TableInventory")
                    .FirstOrDefault(t => (string)t.Attribute("Number") == path[2]);
                return inventory?.Elements().FirstOrDefault();
            }
            if (path[0] == "Devices" && path.Length <= 3)
            {
                XElement device = data.Element("Devices").Elements("Device").FirstOrDefault(d => (string)d.Element("Id") == key);
                if (device == null)
                {
                    return null;
                }
                switch (path.Length == 2 ? "" : path[2])
                {
                    case "":
                        return new XElement("GetDeviceResponse", device);
                    case "Agents":
                        return new XElement("GetAgentsResponse", device.Element("Agents")?.Elements("Agent"));
                    case "EQLPingableIP":
                        return new XElement("EQLPingableIPResponse",
                            new XElement("EQLPingableIPResult", (string)device.Element("EQLPingableIP")));
                }
                return null;
            }
            if (resource == "Alerts")
            {
                return new XElement("GetAlertsResponse", alerts);
            }
            if (resource == "Alerts/LastAlertId")
            {
                return new XElement("GetLastAlertIdResponse",
                    new XElement("GetLastAlertIdResult", alerts.Select(a => (int?)a.Element("Id")).Max()));
            }
            if (path[0] == "AlertsSince" && path.Length == 2 && int.TryParse(key, out number))
            {
                return new XElement("GetAlertsSinceResponse", alerts.Where(a => (int)a.Element("Id") > number));
            }
            if (resource == "CurrentUser")
            {
                return new XElement("GetCurrentUserResponse",
                    new XElement("GetCurrentUserResult", user.Element("UserType")));
            }
            if (path[0] == "UserPermissions" && path.Length == 2)
            {
                XElement owner = data.Element("Users").Elements("User").FirstOrDefault(u => (string)u.Element("Sid") == key);
                return owner == null ? null : new XElement("GetUserPermissionsResponse",
                    new XElement("UserPermissionsResult",
                        owner.Element("Permissions").Elements("Id").Select(id => new XElement("Permission", id))));
            }
            return null;
        }
    }
}
