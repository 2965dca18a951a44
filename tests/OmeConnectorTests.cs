using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using ConsoleRestService;
using Torritix.Services.PHome.Connectors;
using Torritix.Services.PHome.Connectors.RestCustomExceptions;
using Torritix.Services.PHome.SharedLibrary;
using Xunit;

namespace Torritix.Services.PHome.Connectors.Tests
{
    /// <summary>
    /// Starts the stand-in of the console's REST service with the sample data on a free localhost port.
    /// </summary>
    public class ConsoleRestServiceFixture : IDisposable
    {
        private readonly ConsoleRestServer server;
        public readonly string EndPoint;

        public ConsoleRestServiceFixture()
        {
            // Binding port 0 lets the system pick a free port; the probe is then stopped so the
            // HttpListener can take that port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            EndPoint = "http://localhost:" + port + "/api";
            // HttpListener prefixes must end in a slash, while EndPoint has none, matching the
            // endpoint form the example takes; the data file is loaded from the working directory.
            server = new ConsoleRestServer(EndPoint + "/", "console-data.xml");
            server.Start();
        }

        public void Dispose()
        {
            server.Stop();
        }
    }

    /// <summary>
    /// Each lookup of the shared connector, as the example uses it. The connector, the invoker and
    /// the RestError file are shared state, so these tests run one at a time in this class.
    /// </summary>
    public class OmeConnectorTests : IClassFixture<ConsoleRestServiceFixture>, IDisposable
    {
        /// <summary>
        /// These must match a user in the sample data, or the stub answers every request with 401.
        /// </summary>
        private const string User = "phadmin";
        private const string Password = "Secret-123";
        private static readonly string RestErrorFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SupportAssist_RestError.xml");
        private readonly OmeConnector connector = OmeConnector.CreateInstance();

        public OmeConnectorTests(ConsoleRestServiceFixture console)
        {
            // xUnit makes a new instance for each test, so this constructor and Dispose run around
            // every test and remove the RestError file the class comment names as shared state.
            File.Delete(RestErrorFile);
            connector.WebRequestEndPoint = console.EndPoint;
            connector.WebRequestCredentials = new NetworkCredential(User, Password);
        }

        public void Dispose()
        {
            File.Delete(RestErrorFile);
        }

        private static SecureString Secure(string text)
        {
            SecureString secure = new SecureString();
            foreach (char c in text)
            {
                secure.AppendChar(c);
            }
            return secure;
        }

        [Fact]
        public void CredentialUserTypeIsTheConsoleUserType()
        {
            // 3 is the type the stub reports for this user and has no name in the enum. The stub
            // answers a wrong password with 401, which the connector is expected to turn into None
            // rather than an exception.
            Assert.Equal((SystemCredentialUserType)3, connector.GetSystemCredentialUserType(User, Secure(Password)));
            Assert.Equal(SystemCredentialUserType.None, connector.GetSystemCredentialUserType(User, Secure("wrong")));
        }

        [Fact]
        public void CredentialCheckRefusesAServerWhoseSelfSignedCertificateIsNotTrusted()
        {
            // An HTTPS server on this machine with its own self-signed certificate, answering every request.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // A 2048-bit key, a localhost subject alternative name and validity from yesterday to
            // tomorrow leave the missing trust as the only reason to reject the certificate.
            CertificateRequest request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            Task.Run(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                using (SslStream tls = new SslStream(client.GetStream()))
                {
                    tls.AuthenticateAsServer(certificate);
                    // The request is read before replying. The reply names type 3, so a connector
                    // that accepted the certificate would return that type instead of throwing.
                    tls.Read(new byte[4096], 0, 4096);
                    string body = "<GetCurrentUserResponse><GetCurrentUserResult><UserType>3</UserType></GetCurrentUserResult></GetCurrentUserResponse>";
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                    tls.Write(reply, 0, reply.Length);
                }
            });
            connector.WebRequestEndPoint = "https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/api";

            try
            {
                Assert.Throws<WebException>(() => connector.GetSystemCredentialUserType(User, Secure(Password)));
            }
            finally
            {
                // Stopping the listener makes a pending AcceptTcpClient in the task throw, which
                // ends the task.
                listener.Stop();
            }
        }

        [Fact]
        public void AlertsAreOrderedByIdWithoutTypeTwoAndAlertsSinceGivesOnlyLaterOnes()
        {
            // With 101 as the start, 101 itself is left out, as the stub's AlertsSince reply keeps
            // only greater ids: 102 and 103 remain.
            Assert.Equal(new[] { 101, 102, 103 }, connector.GetPhoneHomeAlerts().Select(a => a.AlertId));
            Assert.Equal(new[] { 102, 103 }, connector.GetPhoneHomeAlerts(101).Select(a => a.AlertId));
        }

        [Fact]
        public void LastEventIdIsTheGreatestAlertId()
        {
            // The stub's last id is the maximum over all its alerts, including any the alert list
            // drops, so it can exceed 103.
            Assert.Equal(104, connector.GetLastEventId());
        }

        [Fact]
        public void AssetsSkipTypeTwoAndCarryTheSystemIdInHex()
        {
            var assets = connector.GetPhoneHomeAssets();

            // 1002 is absent, which the test name puts down to type two.
            Assert.Equal(new[] { "1001", "1003" }, assets.Select(a => a.DeviceId));
            Assert.Equal(new[] { "747", "FF" }, assets.Select(a => a.SystemId));
        }

        [Fact]
        public void UserPermissionsAreTheIdsOfTheSid()
        {
            // Permissions are looked up by SID, not for the connecting user; the stub answers with
            // the Id values of the user whose Sid matches.
            Assert.Equal(new[] { 1, 4, 7 }, connector.GetUserPermissionsBySid("S-1-5-21-1000-2000-3000-1001"));
        }

        [Fact]
        public void AgentIdsOfADevice()
        {
            // The single lookup gives the first agent's id as a string; the list lookup gives all
            // the ids as integers, in order.
            Assert.Equal("17", connector.GetAgentIdForDevice("1001"));
            Assert.Equal(new[] { 17, 44 }, connector.GetAllAgentIdForDevice("1001"));
        }

        [Fact]
        public void IpAddressOfADeviceIsItsPingableNic()
        {
            Assert.Equal("192.0.2.11", connector.GetIpAddressForDevice("1001"));
        }

        [Fact]
        public void SwitchSerialNumbersAreStampedWithTheDeviceId()
        {
            var switches = connector.GetSwitchDeviceSerialNumber("1003");

            Assert.Equal(new[] { "SW-0001", "SW-0002" }, switches.Select(s => s.SwitchSerialNumber));
            Assert.All(switches, s => Assert.Equal("1003", s.DeviceId));
        }

        [Fact]
        public void EnclosuresOfADevice()
        {
            Assert.Equal(new[] { "ENC1001", "ENC1002" }, connector.GetEnclosures("1003").Select(e => e.EnclosureServiceTag));
        }

        [Fact]
        public void PingableIpOfAnEqlDevice()
        {
            Assert.Equal("192.0.2.35", connector.GetPingableIPforEQL("1003"));
        }

        [Fact]
        public void IdracVersionIsSupportedOnlyWhenItMatchesTheSetting()
        {
            Assert.True(connector.IsIdracVersionSupported("1001"));
            Assert.False(connector.IsIdracVersionSupported("1003"));
        }

        [Fact]
        public void InventoryIsTheRawXmlOfItsNumber()
        {
            // The stub answers a three-part path whose middle part is TableInventory with the
            // first child of the inventory whose Number equals the last part. The connector is
            // expected to return that XML as text.
            Assert.Contains("<Component>Firmware</Component>", connector.GetInventory((InventoryType)2));
        }

        [Fact]
        public void MissingUserNameIsRefusedBeforeAnyRequest()
        {
            connector.WebRequestCredentials = new NetworkCredential("", Password);

            Assert.Throws<CredentialsNotProvidedException>(() => connector.GetLastEventId());
        }

        [Fact]
        public void AfterA401TheNextLookupIsRefusedUntilACredentialCheckSucceeds()
        {
            connector.WebRequestCredentials = new NetworkCredential(User, "wrong");
            // The stub answers the wrong password with 401, which surfaces as a WebException
            // carrying the response.
            var unauthorised = Assert.Throws<WebException>(() => connector.GetLastEventId());
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)unauthorised.Response).StatusCode);

            // Good credentials would be answered by the server, so this refusal never reached it.
            connector.WebRequestCredentials = new NetworkCredential(User, Password);
            // Assert.Throws matches the exact type, so this refusal must be a plain Exception and
            // not a subclass.
            var refused = Assert.Throws<Exception>(() => connector.GetLastEventId());
            Assert.Contains("Rest is not called", refused.Message);

            // A successful credential check lifts the refusal, after which the lookup reaches the
            // stub again.
            connector.GetSystemCredentialUserType(User, Secure(Password));
            Assert.Equal(104, connector.GetLastEventId());
        }

        [Fact]
        public void LookupsOfAnUnknownDeviceGiveNullOrFalse()
        {
            // The stub answers 404 for a device id it lacks. Unlike the 401 case, each lookup is
            // expected to give null or false instead of throwing.
            Assert.Null(connector.GetAgentIdForDevice("9999"));
            Assert.Null(connector.GetAllAgentIdForDevice("9999"));
            Assert.Null(connector.GetIpAddressForDevice("9999"));
            Assert.Null(connector.GetSwitchDeviceSerialNumber("9999"));
            Assert.Null(connector.GetEnclosures("9999"));
            Assert.Null(connector.GetPingableIPforEQL("9999"));
            Assert.False(connector.IsIdracVersionSupported("9999"));
        }
    }
}
