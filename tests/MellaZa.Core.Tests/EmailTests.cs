/*
 * Sends notification emails through the push-email endpoint and reads what was delivered from the
 * outbox file named by STUBS_OUTBOX, where each message is one JSON line.
 */
using Newtonsoft.Json.Linq;

namespace MellaZa.Tests
{
    public class EmailTests
    {
        static JObject Delivered(string subject)
        {
            string outbox = Environment.GetEnvironmentVariable("STUBS_OUTBOX");
            // Single fails the test unless exactly one delivered message has this subject.
            return File.ReadAllLines(outbox).Select(JObject.Parse).Single(m => (string)m["subject"] == subject);
        }

        [Fact]
        public async Task An_email_goes_out_with_its_images_in_a_blob()
        {
            string subject = Unique.Name("Alarm café ");
            var images = new List<KeyValuePair<string, byte[]>> { new("cam1.jpg", new byte[] { 1, 2, 3 }) };

            Assert.True(await Email.SendNotificationEmailAsync(new List<string> { "a@example.com", "b@example.com" }, subject, "Front door", "Motion at 9:15 · Ünit 2", images));

            var mail = Delivered(subject);
            Assert.Equal(("a@example.com,b@example.com", "Front door", "Motion at 9:15 · Ünit 2"), ((string)mail["sendto"], (string)mail["bhead"], (string)mail["bmess"]));
            var container = await Email.GetContainer();
            // The message's eat field names a blob that holds the images as a JSON array of Key
            // and Value pairs; the bytes 1, 2, 3 appear in base64 as AQID.
            var stored = JArray.Parse(AzureBlobs.GetBlobAsText(container, (string)mail["eat"]));
            Assert.Equal(("cam1.jpg", "AQID"), ((string)stored[0]["Key"], (string)stored[0]["Value"]));
        }

        [Fact]
        public void A_reply_with_ERROR_fails_and_no_images_send_no_blob()
        {
            // An empty recipient list makes the endpoint reply with an ERROR text, and the send
            // reports false.
            Assert.False(Email.SendNotificationEmail(new List<string>(), Unique.Name("Alarm-"), "h", "b", null));

            string subject = Unique.Name("Plain-");
            Assert.True(Email.SendNotificationEmail(new List<string> { "c@example.com" }, subject, "h", "b", null));
            // Without images no blob is written and eat is empty; after a successful send the last
            // error is empty.
            Assert.Equal("", (string)Delivered(subject)["eat"]);
            Assert.Equal("", Email.GetLastError());
        }
    }
}
