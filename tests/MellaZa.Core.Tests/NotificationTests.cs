/*
 * Tests for notification images and their index files. Each index entry is stored as a text file
 * named from the device, the lowercased serial and a timestamp that includes milliseconds, and the
 * listing calls filter on those parts of the name. Index contents come in two forms: one value per
 * line in a fixed order, or JSON. Both readers fill absent texts with "N/A" and return no usable
 * entry when too few fields are present.
 */
using MellaZa.Mobile;
using static MellaZa.Mobile.Notification;

namespace MellaZa.Tests
{
    public class NotificationTests
    {
        [Fact]
        public async Task Images_and_indexes_are_uploaded_and_listed_by_device_serial_and_date()
        {
            string device = Unique.Name("phone").ToLowerInvariant();
            string serial = Unique.Name("NTF-");
            string image = NotificationIndexEntry.CreateNotificationImageFilename();
            // The upload returns a URL whose last segment is the image name, and the same name is
            // later stored in the index entry.
            Assert.EndsWith("/" + image, UploadNotificationImage(new byte[] { 9, 8, 7 }, image));
            Assert.Equal(new byte[] { 9, 8, 7 }, await DownloadNotificationImage(image));

            var morning = new DateTime(2024, 3, 5, 9, 15, 0, 250);
            var entry = new NotificationIndexEntry { Serialnumber = serial, DeviceID = device, CameraID = 2, Sitename = "Shop", Time = morning, ImageURL = image, Title = "Motion" };
            Assert.EndsWith($"/{device}_{serial.ToLowerInvariant()}_2024-03-05-09-15-00-250.txt", await UploadIndexAsync(entry));
            // Two hours later on the same day, so the date index below lists hours 9 and 11 for
            // that day.
            entry.Time = morning.AddHours(2);
            Assert.NotEmpty(UploadIndex(entry));
            entry.Time = morning.AddDays(1);
            // A serial with an extra suffix, so the file is named under a second serial for the
            // same device.
            entry.Serialnumber = serial + "B";
            Assert.NotEmpty(UploadIndex(entry));

            // Three entries are expected, so the suffixed serial's entry counts too, even though
            // it was filed under a different serial.
            Assert.Equal(3, (await GetIndexes(device, serial)).Count);
            // With only a start time and a null end, the two same-day entries are returned and the
            // next day's is not.
            Assert.Equal(2, (await GetIndexes(device, serial, morning, null)).Count);
            var entries = await GetIndexes(device, serial, morning);
            // No message was set, so "N/A" is read back in its place.
            Assert.Equal(("Motion", "N/A", "Shop", image, morning), (Assert.Single(entries).Title, entries[0].Message, entries[0].Sitename, entries[0].ImageURL, entries[0].Time));

            var dates = await GetDateIndex(device, serial);
            Assert.Equal(new[] { 9, 11 }, dates["2024-03-05"]);
            Assert.Equal(new[] { 9 }, dates["2024-03-06"]);
            // The serial list is reported in lowercase, the same form used in the file names.
            Assert.Equal(new[] { serial.ToLowerInvariant(), (serial + "B").ToLowerInvariant() }, (await GetSerialIndex(device)).OrderBy(s => s));
        }

        [Fact]
        public void Line_index_contents_fill_titles_and_camera_names_when_present()
        {
            var time = new DateTime(2024, 3, 5, 9, 15, 0, 250);
            var entry = new NotificationIndexEntry { Serialnumber = "SN1", CameraID = 3, Sitename = "Shop", ImageURL = "i.jpg", DeviceID = "dev", Time = time, Title = "T", Message = "M", Cameraname = "Cam" };

            // Filename is taken from the last URL segment, and the other fields come from the line
            // text.
            var round = new NotificationIndexEntry("https://x.example/c/dev_sn1_x.txt", entry.ToContentString());
            Assert.Equal(("dev_sn1_x.txt", "SN1", 3, time, "T", "M", "Cam"), (round.Filename, round.Serialnumber, round.CameraID, round.Time, round.Title, round.Message, round.Cameraname));

            // Six lines hold only the required fields, so the optional title, message and camera
            // name fall back to "N/A".
            var six = new NotificationIndexEntry("u", "SN1\n3\nShop\ni.jpg\ndev\n" + time.ToString(NotificationIndexEntry.INDEX_CONTENT_DATETIME_FILE_FORMAT));
            Assert.Equal(("N/A", "N/A", "N/A"), (six.Title, six.Message, six.Cameraname));
            // With only three lines the entry is not filled and Serialnumber stays null.
            Assert.Null(new NotificationIndexEntry("u", "SN1\n3\nShop").Serialnumber);
        }

        [Fact]
        public void Json_index_contents_default_blank_texts_to_NA()
        {
            var entry = NotificationIndexEntry.FromContentJSON("https://x.example/c/dev_sn1_x.txt", "{\"Serialnumber\":\"SN1\",\"Title\":\"\",\"Cameraname\":\"Cam\"}");
            Assert.Equal(("dev_sn1_x.txt", "SN1", "N/A", "N/A", "Cam"), (entry.Filename, entry.Serialnumber, entry.Title, entry.Message, entry.Cameraname));
            // Line-format text is not JSON, so no entry is produced.
            Assert.Null(NotificationIndexEntry.FromContentJSON("u", "SN1\n3"));
        }
    }
}
