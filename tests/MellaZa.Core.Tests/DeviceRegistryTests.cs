/*
 * Covers the device registry from end to end. The tests register devices, read them in basic and
 * verbose form, list them and delete them by serial or by prefix. They also set IP overrides,
 * which take precedence over the registered address, and queue device commands, which a normal
 * read consumes.
 */
using MellaZa.DeviceUtilities;
using static MellaZa.AzureTable;
using Monitor = MellaZa.DeviceUtilities.Monitor;

namespace MellaZa.Tests
{
    public class DeviceRegistryTests
    {
        /// <summary>
        /// Registers the device through the internal add path and requires it to succeed. The same
        /// object is returned so that callers can read the fields the add filled in.
        /// </summary>
        static DeviceInformation Register(string serial, string ip)
        {
            var device = new DeviceInformation { SerialNumber = serial, ExternalIP = ip, InternalIP = "192.168.0.20", Port = "8080", Version = "3.3" };
            Assert.True(Monitor.AddUpdateDevice_internal(device));
            return device;
        }

        [Fact]
        public void A_device_is_registered_read_back_listed_and_deleted()
        {
            string serial = Unique.Name("SV24-");
            var device = Register(serial, "198.51.100.7");
            Assert.True(device.Success);

            var basic = Monitor.GetBasicDevice(serial);
            Assert.Equal("198.51.100.7", basic.IP);
            Assert.Equal("8080", basic.Port);
            var verbose = Monitor.GetVerboseDevice(serial);
            Assert.True(verbose.Success);
            Assert.Equal("192.168.0.20", verbose.InternalIP);
            // The LastUpdateTime that the add set on the passed object equals the stored value
            // read back.
            Assert.Equal(device.LastUpdateTime, verbose.LastUpdateTime);
            Assert.Equal("198.51.100.7", Monitor.GetAllDevices()[serial].IP);

            Assert.True(Monitor.DeleteDevice(serial));
            // After deletion a basic lookup does not return null; its IP field carries the
            // not-found error text.
            Assert.Equal("[ERROR] Serial Number Not Found", Monitor.GetBasicDevice(serial).IP);
            Assert.False(Monitor.GetVerboseDevice(serial).Success);
        }

        [Fact]
        public async Task Serials_are_upper_cased_and_trimmed_on_lookup()
        {
            string serial = Unique.Name("lower-").ToLowerInvariant();
            Register(serial, "198.51.100.8");

            // Lookups are trimmed and matched without regard to case, so a serial registered in
            // lower case is found from the upper-case serial with spaces around it.
            Assert.Equal("198.51.100.8", (await Monitor.GetBasicDeviceAsync("  " + serial.ToUpperInvariant() + " ")).IP);
            // The verbose record still carries the serial as it was registered, in lower case,
            // while the listing is keyed in upper case.
            Assert.Equal(serial, (await Monitor.GetVerboseDeviceAsync(" " + serial.ToUpperInvariant())).SerialNumber);
            Assert.True(Monitor.GetAllDevices().ContainsKey(serial.ToUpperInvariant()));
        }

        [Fact]
        public async Task Unknown_or_blank_serials_are_not_found()
        {
            Assert.Equal("[ERROR] Serial Number Not Found", (await Monitor.GetBasicDeviceAsync(Unique.Name("NONE-"))).IP);
            Assert.Equal("[ERROR] Serial Number Not Found", Monitor.GetBasicDevice("  ").IP);
            var verbose = await Monitor.GetVerboseDeviceAsync(Unique.Name("NONE-"));
            Assert.False(verbose.Success);
            Assert.Equal("[ERROR] Serial Number Not Found", verbose.ErrorMessage);
            Assert.False(Monitor.DeleteDevice(Unique.Name("NONE-")));
            // A null device is refused with false.
            Assert.False(await Monitor.AddUpdateDeviceAsync_internal(null));
        }

        [Fact]
        public void Deleting_by_prefix_matches_case_insensitive_prefixes_and_exact_keys()
        {
            string prefix = Unique.Name("SV24-");
            string other = Unique.Name("KEEP-");
            Register(prefix + "1001", "198.51.100.1");
            Register(prefix + "1002", "198.51.100.2");
            Register(other, "198.51.100.3");
            string exact = Unique.Name("EXACT-");
            Register(exact, "198.51.100.4");

            // The prefix is passed in lower case and still matches. An entry equal to a whole
            // serial deletes that one device, and the serial under another prefix is kept. The
            // serials that were deleted are returned.
            var deleted = Monitor.DeleteDevice(new[] { prefix.ToLowerInvariant(), exact });

            Assert.Equal(new[] { prefix + "1001", prefix + "1002", exact }.OrderBy(s => s), deleted.OrderBy(s => s));
            Assert.False(Monitor.GetVerboseDevice(prefix + "1001").Success);
            Assert.True(Monitor.GetVerboseDevice(other).Success);
            // An empty list of prefixes deletes nothing and returns an empty list.
            Assert.Empty(Monitor.DeleteDevice(new string[0]));
        }

        [Fact]
        public async Task An_IP_override_replaces_the_returned_IP_until_it_is_deleted()
        {
            string serial = Unique.Name("OVR-");
            Register(serial, "198.51.100.9");

            Assert.True(await IPOverrides.AddUpdateAsync(new IPOverrideRecord { SerialNumber = serial, IPAddress = "203.0.113.99" }));

            Assert.Equal("203.0.113.99", IPOverrides.GetOne(serial).IPAddress);
            Assert.Contains(IPOverrides.GetAll(), r => r.SerialNumber == serial);
            Assert.Contains(await IPOverrides.GetAllAsync(), r => r.SerialNumber == serial);
            // While the override exists, its address replaces the registered one both in the basic
            // IP and in the verbose ExternalIP.
            Assert.Equal("203.0.113.99", Monitor.GetBasicDevice(serial).IP);
            Assert.Equal("203.0.113.99", Monitor.GetVerboseDevice(serial).ExternalIP);

            Assert.True(await IPOverrides.DeleteAsync(serial));
            Assert.Null(await IPOverrides.GetOneAsync(serial));
            // Deleting the override brings back the registered 198.51.100.9.
            Assert.Equal("198.51.100.9", Monitor.GetBasicDevice(serial).IP);
        }

        [Fact]
        public async Task A_command_is_consumed_once_peeked_with_stealth_listed_and_deleted()
        {
            string serial = Unique.Name("CMD-");
            // The command's serial is given in lower case with a leading space, yet reads by the
            // plain serial still find it.
            var command = new DeviceCommand { SerialNumber = " " + serial.ToLowerInvariant(), Command = "reboot", CommandData = "in 5s" };
            Assert.True(await Monitor.AddUpdateDeviceCommandAsync(command));

            // A stealth read returns the command without consuming it, so the listing still shows
            // it as not stale.
            var peeked = await Monitor.GetDeviceCommandAsync(serial, stealth: true);
            Assert.True(peeked.Success);
            Assert.Contains(Monitor.GetAllDeviceCommands(), c => c.SerialNumber == command.SerialNumber && !c.Stale);

            var read = Monitor.GetDeviceCommand(serial);
            Assert.True(read.Success);
            Assert.Equal("reboot", read.Command);
            Assert.Equal("in 5s", read.CommandData);
            Assert.False(read.Stale);
            // The normal read consumed the command: a second read fails, and the row stays listed,
            // now marked Stale, until it is deleted.
            Assert.False(Monitor.GetDeviceCommand(serial).Success);
            Assert.Contains(await Monitor.GetAllDeviceCommandsAsync(), c => c.SerialNumber == command.SerialNumber && c.Stale);

            Assert.True(await Monitor.DeleteDeviceCommandAsync(serial));
            // Once the command is deleted even a stealth read finds nothing; an empty serial and a
            // null command also fail.
            Assert.False(Monitor.GetDeviceCommand(serial, stealth: true).Success);
            Assert.False(Monitor.GetDeviceCommand("").Success);
            Assert.False(await Monitor.AddUpdateDeviceCommandAsync(null));
        }
    }
}
