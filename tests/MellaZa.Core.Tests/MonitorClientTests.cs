/*
 * Integration tests for the device-monitor web API client and the legacy text encryption it sits
 * beside. Each device test first writes a record under a fresh serial, then reads it back through
 * both the synchronous and the async getters, so a test depends only on its own record. Failure
 * cases are checked by exact text, because the client reports errors inside its normal result
 * fields rather than by throwing.
 */
using System.Net;
using MellaZa.LegacyDataEncryption;
using MonitorClient = MellaZa.WebAPI.DeviceUtilities.Monitor;

namespace MellaZa.Tests
{
    public class MonitorClientTests
    {
        [Fact]
        public async Task A_device_updates_through_the_web_API_and_is_read_back()
        {
            // A fresh serial is used, yet the expected reply is "Updated Existing Entry", so the
            // service gives that message for new entries as well.
            string serial = Unique.Name("WEB-");
            var reply = MonitorClient.UpdateDeviceInformation(new AzureTable.DeviceInformation { SerialNumber = serial, ExternalIP = "198.51.100.40", Port = "9000", InternalIP = "192.168.0.40", MaximumCamerasSupported = 16 });
            Assert.Equal((true, "Updated Existing Entry"), (reply.Success, reply.ErrorMessage));

            var basic = await MonitorClient.GetDeviceBasicAsync(serial);
            Assert.Equal(("198.51.100.40", "9000"), (basic.IP, basic.Port));
            Assert.Equal("198.51.100.40", MonitorClient.GetBasicDevice(serial).IP);
            var verbose = MonitorClient.GetDeviceVerbose(serial);
            Assert.Equal((true, 16, "192.168.0.40"), (verbose.Success, verbose.MaximumCamerasSupported, verbose.InternalIP));
            Assert.Equal(serial, (await MonitorClient.GetDeviceVerboseAsync(serial)).SerialNumber);

            // The tests call the service from the same machine, so the address the service sees
            // for its caller is a loopback one.
            Assert.True(IPAddress.IsLoopback(IPAddress.Parse(MonitorClient.GetIP())));
            Assert.Equal("localhost", MonitorClient.GetDomain());
        }

        [Fact]
        public async Task Unknown_and_blank_serials_give_the_preset_failures()
        {
            // A whitespace-only serial is expected to give the 404 failure text rather than a
            // not-found one.
            var blank = MonitorClient.UpdateDeviceInformation(new AzureTable.DeviceInformation { SerialNumber = " " });
            Assert.Equal((false, "[ERROR] 404 Page Not Found"), (blank.Success, blank.ErrorMessage));
            Assert.False(MonitorClient.UpdateDeviceInformation(null).Success);

            // For an unknown serial the basic lookup still returns an object, with the error text
            // placed in its IP field.
            Assert.Equal("[ERROR] Serial Number Not Found", (await MonitorClient.GetDeviceBasicAsync(Unique.Name("NONE-"))).IP);
            Assert.Equal("[ERROR] Serial Number Not Found", MonitorClient.GetBasicDevice("").IP);
            var verbose = MonitorClient.GetDeviceVerbose(Unique.Name("NONE-"));
            Assert.Equal((false, "[ERROR] Serial Number Not Found"), (verbose.Success, verbose.ErrorMessage));
        }

        [Fact]
        public void The_legacy_monitor_answers_with_the_callers_address()
        {
            // The reply is the caller's address as the service saw it, whatever serial, port or
            // internal address is sent.
            string reply = WebAPI.Legacy.Monitor.Send(Unique.Name("LEG-"), 80, new List<int> { 8000, 8001 }, "192.168.0.50");
            Assert.True(IPAddress.IsLoopback(IPAddress.Parse(reply)));
        }

        [Fact]
        public void Legacy_encryption_round_trips_in_both_formulas_with_escapes()
        {
            // The space, colon, dash and dots are outside the alphanumeric set, so at least one
            // bracketed escape must appear.
            string text = "SV24-1001 10.0.0.2:8000";
            string escaped = DataEncryption.Encrypt(text);
            Assert.Matches(@"^([0-9A-Za-z]|\[\d+\])+$", escaped);
            Assert.Contains("[", escaped);
            Assert.Equal(text, DataEncryption.Decrypt(escaped));

            // Passing true selects the legacy formula, yet Decrypt takes no flag and still
            // restores this text.
            string legacy = DataEncryption.Encrypt("abcd", true);
            Assert.Equal("cXaf", legacy);
            Assert.Equal("abcd", DataEncryption.Decrypt(legacy));
            // Empty input encrypts to empty, and null input decrypts to an empty string rather
            // than null.
            Assert.Equal("", DataEncryption.Encrypt(""));
            Assert.Equal("", DataEncryption.Decrypt(null));
        }
    }
}
