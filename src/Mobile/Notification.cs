using Azure.Storage.Blobs;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using MellaZa.WebAPI;
using static MellaZa.Mobile.Notification;

namespace MellaZa.Mobile
{
    public class Notification
    {
        public class NotificationIndexEntry
        {
            /// <summary>
            /// Parsed with the current culture (null provider), so day and month names must be
            /// written and read under the same culture.
            /// </summary>
            public static string INDEX_CONTENT_DATETIME_FILE_FORMAT { get { return "ddd, MMM dd, yyyy HH:mm:ss.fff"; } }
            public string Serialnumber { get; set; }
            public int CameraID { get; set; }
            public string Sitename { get; set; }
            public DateTime Time { get; set; }
            public string ImageURL { get; set; }
            public string DeviceID { get; set; }
            public string Title { get; set; }
            public string Message { get; set; }
            public string Cameraname { get; set; }
            public string Filename { get; set; }
            public string ThumbnailImageURL { get; set; }

            public NotificationIndexEntry()
            { }
            public NotificationIndexEntry(string url, string data)
            {
                FromContentString(url, data);
            }
            /// <summary>
            /// Notification images and index blobs share this one container.
            /// </summary>
            public static string GetContainerName()
            {
                return "pushnotificationdata";
            }
            /// <summary>
            /// Returns null for invalid JSON. A null from the deserializer also ends up null
            /// because the dereference throws inside the try. Missing text fields default to "N/A".
            /// </summary>
            public static NotificationIndexEntry? FromContentJSON(string url, string data)
            {
                NotificationIndexEntry? result = null;
                try
                {
                    result = JsonConvert.DeserializeObject<NotificationIndexEntry>(data);
                    result.Filename = Path.GetFileName(url);
                    if (string.IsNullOrEmpty(result.Cameraname))
                        result.Cameraname = "N/A";
                    if (string.IsNullOrEmpty(result.Title))
                        result.Title = "N/A";
                    if (string.IsNullOrEmpty(result.Message))
                        result.Message = "N/A";
                }
                catch (Exception) { }

                return result;
            }
            /// <summary>
            /// Legacy newline format: serial, camera id, site, image URL, device id and time, then
            /// optional title and message (both needed) and an optional camera name. Fewer than six
            /// lines leaves every field unset. Empty lines are dropped before indexing, so
            /// positions count only non-empty lines.
            /// </summary>
            public void FromContentString(string url, string data)
            {
                if (!string.IsNullOrEmpty(data))
                {
                    var lines = data.Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                    if (lines.Length >= 6)
                    {
                        Filename = Path.GetFileName(url);
                        Serialnumber = lines[0];
                        // A non-numeric camera id or a time not matching the format throws
                        // FormatException to the caller.
                        CameraID = Convert.ToInt32(lines[1]);
                        Sitename = lines[2];
                        ImageURL = lines[3];
                        DeviceID = lines[4];
                        Time = DateTime.ParseExact(lines[5], INDEX_CONTENT_DATETIME_FILE_FORMAT, null);
                        Cameraname = "N/A";
                        Title = "N/A";
                        Message = "N/A";

                        if (lines.Length >= 8)
                        {
                            Title = lines[6];
                            Message = lines[7];
                        }
                        if (lines.Length >= 9)
                        {
                            Cameraname = lines[8];
                        }
                    }
                }
            }
            public string? ToContentString()
            {
                return $"{Serialnumber}\n{CameraID.ToString()}\n{Sitename}\n{ImageURL}\n{DeviceID}\n{Time.ToString(INDEX_CONTENT_DATETIME_FILE_FORMAT)}\n{Title}\n{Message}\n{Cameraname}";
            }
            public string? ToContentJSON()
            {
                return JsonConvert.SerializeObject(this);
            }
            public static string ToFileStringFormat(DateTime date)
            {
                return date.ToString(Common.DATETIME_FILE_FORMAT);
            }
            /// <summary>
            /// A fresh GUID makes each image name unique.
            /// </summary>
            public static string CreateNotificationImageFilename()
            {
                string result = Guid.NewGuid().ToString();
                result += ".jpg";

                return result;
            }
            /// <summary>
            /// Yields "{deviceid}_{lower-case serial}_{date}.txt", with "error" for a missing
            /// device ID. The lookups and parsers below depend on this layout, with underscores
            /// separating exactly these three parts.
            /// </summary>
            public string CreateFileName(string deviceid, string serial_number, DateTime date)
            {
                string date_string = ToFileStringFormat(date);
                string timestamp = $"_{serial_number.ToLower()}_{date_string}.txt";

                return (!string.IsNullOrEmpty(deviceid) ? deviceid : "error") + timestamp;
            }
        }
        /// <summary>
        /// Fetches the connection string on each call; _GetIndex calls this once per blob.
        /// </summary>
        public static async Task<BlobContainerClient> GetContainer()
        {
            string? connection_string = await Common.GetBlobConnectionString();
            BlobContainerClient container = AzureBlobs.GetBlobContainer(connection_string, NotificationIndexEntry.GetContainerName());
            return container;
        }
        public static async Task<List<string>> GetIndexes(string deviceid, string serialnumber)
        {
            // With an empty serial the prefix is "deviceid_", which matches every serial of the
            // device.
            string filter = deviceid + "_" + (string.IsNullOrEmpty(serialnumber) ? string.Empty : serialnumber.ToLower());
            return await AzureBlobs.GetBlobsAsync(await GetContainer(), filter, false);
        }
        /// <summary>
        /// Gets a list of the blobs associated with the provided deviceid, serial number, date (day), and last hour
        /// </summary>
        /// <param name="deviceid">The DeviceID of the requesting device</param>
        /// <param name="serialnumber">The Serial Number of the device id</param>
        /// <param name="date">The date to get the blobs for (year all the way down to hour)</param>
        /// <param name="hour">The hour of the date (if a day is provided then only the last hour will be presented)</param>
        /// <returns>A list of blobs or an empty list.</returns>
        public static async Task<List<string>> GetIndexes(string deviceid, string serialnumber, DateTime date, int? hour = null)
        {
            // The prefix assumes Common.DATETIME_FILE_FORMAT writes year-month-day-hour with
            // dashes and two-digit fields. For example, month 3, day 7 and hour 9 add "-03-07-09".
            string filter = $"{deviceid}_{serialnumber.ToLower()}_{date.Year.ToString()}-{date.Month.ToString().PadLeft(2, '0')}-{date.Day.ToString().PadLeft(2, '0')}{(hour != null ? "-" + hour.Value.ToString().PadLeft(2, '0') : string.Empty)}";
            return await AzureBlobs.GetBlobsAsync(await GetContainer(), filter, false);
        }
        /// <summary>
        /// Gets a list of Notification Index Entries for the provided Device ID, Serial Number, and Date (day)
        /// </summary>
        /// <param name="deviceid">The DeviceID of the requesting device</param>
        /// <param name="serialnumber">The Serial Number of the device id</param>
        /// <param name="date">The date to get the blobs for (year all the way down to hour)</param>
        /// <returns>A list of Notification Index Entries or an empty list.</returns>
        public static async Task<List<NotificationIndexEntry>> GetIndexes(string deviceid, string serialnumber, DateTime date)
        {
            List<NotificationIndexEntry> ndx = new();
            // Passes date.Hour, so only blobs from that one hour are read, not the whole day.
            List<string> blobs = await Notification.GetIndexes(deviceid, serialnumber, date, date.Hour);
            foreach (var item in blobs)
            {
                NotificationIndexEntry? n = await _GetIndex(item);
                if (n != null)
                    ndx.Add(n);
            }
            return ndx;

        }
        static async Task<NotificationIndexEntry?> _GetIndex(string url)
        {
            NotificationIndexEntry? entry = null;
            // Tries JSON first, then the legacy newline format. A text of fewer than six lines
            // that is not JSON still comes back as a non-null entry with unset fields.
            string data = AzureBlobs.GetBlobAsText(await GetContainer(), url);
            if (!string.IsNullOrEmpty(data))
            {
                entry = NotificationIndexEntry.FromContentJSON(url, data);
                if (entry == null)
                    entry = new NotificationIndexEntry(url, data);
            }
            return entry;
        }
        /// <summary>
        /// A list of blobs formatted in the provided.
        /// Key: Date
        /// Value: Hour in an integer form
        /// </summary>
        /// <param name="deviceid">The DeviceID of the requesting device</param>
        /// <param name="serialnumber">The Serial Number of the device id</param>
        /// <returns>A Dictionary of formatted Blobs or a zero length dictionary.</returns>
        public static async Task<Dictionary<string, List<int>>> GetDateIndex(string deviceid, string serialnumber)
        {
            List<string> data = await GetIndexes(deviceid, serialnumber);
            Dictionary<string, List<int>> table = _ParseDateTable(data);
            return table;
        }
        /// <summary>
        /// The distinct serial numbers found in the blobs of the provided device.
        /// </summary>
        /// <param name="deviceid">The DeviceID of the requesting device</param>
        /// <returns>A list of serial numbers or an empty list.</returns>
        public static async Task<List<string>> GetSerialIndex(string deviceid)
        {
            List<string> data = await GetIndexes(deviceid, string.Empty);
            List<string> table = _ParseSerialTable(data);
            return table;
        }
        static List<string> _ParseSerialTable(List<string> blobs)
        {
            List<string> serial = new();
            foreach (var blob in blobs)
            {
                // Needs at least three underscore-separated parts; a device ID containing "_"
                // shifts the serial out of position.
                var name = blob.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
                if (name.Length >= 3)
                {
                    if (!string.IsNullOrWhiteSpace(name[1]))
                    {
                        serial.Add(name[1]);
                    }
                }
            }

            List<string> results = serial.Distinct().ToList();
            return results;
        }
        static Dictionary<string, List<int>> _ParseDateTable(List<string> blobs)
        {
            List<DateTime> dates = new();

            foreach (var blob in blobs)
            {
                var name = blob.Split(new string[] { "_" }, StringSplitOptions.RemoveEmptyEntries);
                if (name.Length >= 3)
                {
                    if (!string.IsNullOrWhiteSpace(name[2]))
                    {
                        if (name[2].EndsWith(".txt"))
                            name[2] = name[2].Replace(".txt", string.Empty);

                        // A third part that does not match Common.DATETIME_FILE_FORMAT throws
                        // FormatException and aborts the whole listing.
                        DateTime dt = DateTime.ParseExact(name[2], Common.DATETIME_FILE_FORMAT, null);
                        dates.Add(dt);
                    }
                }
            }


            Dictionary<string, List<int>> output = new();
            // Groups by calendar day. For example, blobs at hours 9, 9 and 14 of one day give that
            // day's key the list [9, 14].
            List<DateTime> results = dates.Select(d => d.Date).Distinct().ToList();
            foreach (var item in results)
            {
                output[item.ToString("yyyy-MM-dd")] = dates.Where(d => d.Date == item.Date).Select(d => d.Hour).Distinct().ToList();
            }

            return output;
        }
        /// <summary>
        /// Uploads an image to be displayed on a mobile device due to a notification or maybe just by the app to the cloud for retrieval
        /// </summary>
        /// <param name="data">a binary representation of a jpg image that needs to be uploaded for retrieval and display</param>
        /// <param name="filename">An image filename to use to record the uploaded image with (generally a GUID can be used to make the record unique)</param>
        /// <returns>the name of the blob in the cloud or null value in case of failure</returns>
        public static async Task<string?> UploadNotificationImageAsync(byte[] data, string filename)
        {
            return AzureBlobs.UploadBinaryFile(await GetContainer(), filename, data);
        }
        public static string? UploadNotificationImage(byte[] data, string filename)
        {
            Task<string?> task = Task.Run(async () => { return await UploadNotificationImageAsync(data, filename); });
            return task.Result;
        }
        public static async Task<byte[]?> DownloadNotificationImage(string filename)
        {
            return AzureBlobs.GetBlobAsBinary(await GetContainer(), filename);
        }
        public static async Task<string?> UploadIndexAsync(NotificationIndexEntry index)
        {
            // The blob name comes from the entry's own DeviceID, Serialnumber and Time, so these
            // must be set before upload.
            return AzureBlobs.UploadTextFile(await GetContainer(), index.CreateFileName(index.DeviceID, index.Serialnumber, index.Time), index.ToContentJSON());
        }
        public static string? UploadIndex(NotificationIndexEntry index)
        {
            Task<string?> task = Task.Run(async () => { return await UploadIndexAsync(index); });
            return task.Result;
        }
    }
}
