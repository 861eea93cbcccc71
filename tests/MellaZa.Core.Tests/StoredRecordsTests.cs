/*
 * Tests for three stored record kinds: site records keyed by user, vision feature authorizations
 * keyed by device serial, and dynamic DNS settings and records. Each test writes under a fresh
 * key, replaces or deletes the record, and reads it back through both the synchronous and the
 * async calls. Missing records come back as null, and deleting a record that does not exist
 * returns false.
 */
using MellaZa.Congnitive.Vision;
using MellaZa.DeviceUtilities;

namespace MellaZa.Tests
{
    public class StoredRecordsTests
    {
        [Fact]
        public async Task A_site_record_is_saved_and_replaced_by_user()
        {
            string user = Unique.Name("user-");
            var site = new SiteRecord { UserID = user, Name = "Warehouse", UniversalConnections = new List<UniversalConnectionInformation> { new UniversalConnectionInformation { Sitename = "Dock", Host = "dock.example", Port1 = 8000 } } };
            Assert.True(await SiteStorage.AddUpdateAsync(site));
            site.Name = "Warehouse 2";
            // Saving again for the same user replaces the stored record instead of adding a second
            // one.
            Assert.True(await SiteStorage.AddUpdateAsync(site));

            var read = SiteStorage.GetRecord(user);
            Assert.Equal("Warehouse 2", read.Name);
            // The nested connection list is stored along with the record and read back with its
            // port intact.
            Assert.Equal(8000, Assert.Single(read.UniversalConnections).Port1);
            Assert.Null(await SiteStorage.GetRecordAsync(Unique.Name("user-")));
        }

        [Fact]
        public async Task A_vision_authorization_is_set_read_listed_and_deleted()
        {
            string serial = Unique.Name("VIS-");
            var expiry = new DateTime(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc);
            // FACEEnabled is never set, so it should be read back as false.
            Assert.True(CognitiveVisionAuthorization.SetAuthorization(new DeviceAuthorization { SerialNumber = serial, OCREnabled = true, Expiration = expiry }));

            var auth = await CognitiveVisionAuthorization.GetAuthorizationAsync(serial);
            Assert.True(auth.OCREnabled);
            Assert.False(auth.FACEEnabled);
            // The expiry was given as UTC and must compare equal after the round trip.
            Assert.Equal(expiry, auth.Expiration);
            Assert.Contains(CognitiveVisionAuthorization.GetAllAuthorizations(), a => a.SerialNumber == serial);

            Assert.True(CognitiveVisionAuthorization.DeleteAuthorization(serial));
            Assert.Null(CognitiveVisionAuthorization.GetAuthorization(serial));
            Assert.DoesNotContain(await CognitiveVisionAuthorization.GetAllAuthorizationsAsync(), a => a.SerialNumber == serial);
            // The record is already gone, so a second delete reports false.
            Assert.False(await CognitiveVisionAuthorization.DeleteAuthorizationAsync(serial));
        }

        [Fact]
        public async Task Dynamic_DNS_settings_and_records_are_kept()
        {
            var settings = new AzureTable.DyDNSSettings { RootDomain = "dyn.example", Username = "ddns", UpdateFrequency = "300" };
            // The frequency is stored and read back as text, not as a number.
            Assert.True(await SafeGuardDNS.SetDNSSettngsAsync(settings));
            Assert.Equal("dyn.example", SafeGuardDNS.GetDyDNSSettings().RootDomain);
            Assert.Equal("300", (await SafeGuardDNS.GetDyDNSSettingsAsync()).UpdateFrequency);

            string serial = Unique.Name("DNS-");
            Assert.True(SafeGuardDNS.AddUpdateDNSRecord(new AzureTable.DNSRecord { SerialNumber = serial, SubDomain = "cam1", RootDomain = "dyn.example", CurrentIPAddress = "198.51.100.30" }));
            // The second write for the same serial replaces the address written by the first, as
            // the read below confirms.
            Assert.True(await SafeGuardDNS.AddUpdateDNSRecordAsync(new AzureTable.DNSRecord { SerialNumber = serial, SubDomain = "cam1", RootDomain = "dyn.example", CurrentIPAddress = "198.51.100.31" }));

            Assert.Equal("198.51.100.31", SafeGuardDNS.GetDNSRecord(serial).CurrentIPAddress);
            Assert.Equal("cam1", (await SafeGuardDNS.GetDyDNSRecordAsync(serial)).SubDomain);
            Assert.Contains(SafeGuardDNS.GetAllDNSRecords(), r => r.SerialNumber == serial);

            Assert.True(SafeGuardDNS.DeleteDNSRecord(serial));
            Assert.Null(SafeGuardDNS.GetDNSRecord(serial));
            Assert.DoesNotContain(await SafeGuardDNS.GetAllDNSRecordsAsync(), r => r.SerialNumber == serial);
            // A whitespace-only serial matches no record, so the delete reports false.
            Assert.False(await SafeGuardDNS.DeleteDNSRecordAsync(" "));
        }
    }
}
