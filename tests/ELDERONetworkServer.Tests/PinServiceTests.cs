/*
 * Tests how the server works with the pin service. A started server registers its pin under its
 * saved token. CheckPinNumber answers true only when both the pin and the token match what is
 * registered. The remote-address lookup reports the address the service sees the request come
 * from. Each test instance gets the service's base URL in its service field.
 */
using System;
using System.Net.Http;
using ELDERO.Network.Server;
using Xunit;

namespace ELDERONetworkServer.Tests
{
    // Through stubs/PinService, which PIN_SERVICE_URL points the program at.
    public class PinServiceTests
    {
        readonly string service = Support.StartPinService();

        [Fact]
        public void StartingRegistersThePin()
        {
            using var s = new Running();
            var token = AirComixOptions.FromFile().Token;
            var url = $"{service}/api/get_pin_number.php?token={Uri.EscapeDataString(token)}";
            // The lookup is retried through Support.Until rather than asserted once, so the pin
            // need not already be registered at the moment Running returns.
            Support.Until(() => new HttpClient().GetAsync(url).Result.Content.ReadAsStringAsync().Result == s.Server.PinNumber);
        }

        [Fact]
        public void CheckPinNumberAnswersForTheRegisteredPinOnly()
        {
            // A token with characters that a query must escape.
            const string token = "a+b/c=";
            // The DoNetEdit value is the Base64 of the ASCII pin followed by the token, so the pin
            // and token set here are kept as given.
            var check = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("1234567890" + token));
            using var s = new Running($"{{\"PinNumber\":\"1234567890\",\"Token\":\"{token}\",\"DoNetEdit\":\"{check}\"}}");
            Support.Until(() => AirComixServerTool.CheckPinNumber(s.Server.PinNumber, token).Result);
            // Both a wrong pin with the right token and the right pin with an unknown token must
            // answer false.
            Assert.False(AirComixServerTool.CheckPinNumber("1111111111", token).Result);
            Assert.False(AirComixServerTool.CheckPinNumber(s.Server.PinNumber, "unknown").Result);
        }

        [Fact]
        public void RemoteAddressIsAsTheServiceSeesIt()
        {
            // A local run reaches the service over loopback, so the address it reports back is
            // 127.0.0.1.
            Assert.Equal("127.0.0.1", AirComixServerTool.GetRemoteIPAddress().Result);
        }
    }
}
