/*
 * Unit tests of the processor's conversions, fed hand-written XML. They cover the skipped device
 * types, a bad alert, the choice of NIC address and a user type that cannot be parsed.
 */
using System.Linq;
using Torritix.Services.PHome.Connectors;
using Torritix.Services.PHome.SharedLibrary;
using Xunit;

namespace Torritix.Services.PHome.Connectors.Tests
{
    public class WebRequestProcessorTests
    {
        private readonly WebRequestProcessor processor = WebRequestProcessor.GetInstance();

        [Fact]
        public void AlertsOfTypeZeroOrTwoAreSkippedAndABadAlertDropsOnlyItself()
        {
            // Ids 1 and 2 are skipped for their types 0 and 2, and id 3 for a time that cannot be
            // parsed. Only 4 remains, so the conversion goes on past the bad alert.
            var alerts = processor.ConvertAlertsResponseToPhomeAlerts(
                "<R><Alert><Id>1</Id><DeviceType>0</DeviceType></Alert>" +
                "<Alert><Id>2</Id><DeviceType>2</DeviceType></Alert>" +
                "<Alert><Id>3</Id><DeviceType>1</DeviceType><Time>not a date</Time></Alert>" +
                "<Alert><Id>4</Id><DeviceType>4</DeviceType><Time>2026-12-01T10:00:00</Time></Alert></R>");

            Assert.Equal(new[] { 4 }, alerts.Select(a => a.AlertId));
            Assert.Equal(4, alerts[0].DeviceTypeId);
        }

        [Fact]
        public void DevicesOfTypeZeroOrTwoOrWithoutTypeAreSkipped()
        {
            // Device 3 has no Type element and is skipped like types 0 and 2.
            var assets = processor.ConvertDeviceResponseToPhomeAssets(
                "<R><Device><Id>1</Id><Type>0</Type></Device><Device><Id>2</Id><Type>2</Type></Device>" +
                "<Device><Id>3</Id></Device><Device><Id>4</Id><Type>1</Type></Device></R>");

            Assert.Equal(new[] { "4" }, assets.Select(a => a.DeviceId));
        }

        [Theory]
        [InlineData("<AgentId>17</AgentId>", "192.0.2.2")]
        [InlineData("<AgentId>17</AgentId></Agent><Agent><AgentId>44</AgentId>", "192.0.2.2")]
        [InlineData("<AgentId>17</AgentId></Agent><Agent><AgentId>5</AgentId>", "192.0.2.1")]
        public void NicIsChosenByTheDeviceAgents(string agents, string expected)
        {
            // With agent 17, alone or beside 44, the NIC whose Pingable is 2 is expected; with 17
            // and 5, the one whose Pingable is 1.
            var ip = processor.ConvertNicResponseToIpAddress(
                "<Device><IsIdrac>true</IsIdrac><Type>1</Type><Agents><Agent>" + agents + "</Agent></Agents>" +
                "<NIC><NIC><IPAddress>192.0.2.1</IPAddress><Pingable>1</Pingable></NIC>" +
                "<NIC><IPAddress>192.0.2.2</IPAddress><Pingable>2</Pingable></NIC></NIC></Device>");

            Assert.Equal(expected, ip);
        }

        [Theory]
        [InlineData("3", "192.0.2.7")]
        [InlineData("4", null)]
        public void WithoutAMatchingNicTheFirstAddressIsTheFallbackUnlessTypeIsFour(string type, string expected)
        {
            // Per the test name no NIC matches here, so type 3 falls back to the first address
            // while type 4 gives null.
            var ip = processor.ConvertNicResponseToIpAddress(
                "<Device><Type>" + type + "</Type><NIC><NIC><IPAddress>192.0.2.7</IPAddress><Pingable>0</Pingable></NIC>" +
                "<NIC><IPAddress>192.0.2.8</IPAddress><Pingable>0</Pingable></NIC></NIC></Device>");

            Assert.Equal(expected, ip);
        }

        [Fact]
        public void UserTypeThatCannotBeParsedIsUnknown()
        {
            // An unparseable UserType gives unknown rather than an exception.
            var userType = processor.ConvertCurrentUserResponseToSysCredsType(
                "<R><GetCurrentUserResult><UserType>no such type</UserType></GetCurrentUserResult></R>");

            Assert.Equal(SystemCredentialUserType.unknown, userType);
        }
    }
}
