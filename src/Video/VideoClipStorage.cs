/*
 * Static helpers that store and read video clip files and their index blobs in Azure Blob Storage
 * through the AzureBlobs wrapper. Every operation first calls GetContainer, which fetches the blob
 * connection string and opens either the named container or the default one from
 * ClipItem.GetContainerName. Index blobs are found by the name prefix "clips_" plus a lowercased
 * serial number. ClipItem turns each index's blob name and content into a record, reading the
 * content either as JSON or as newline-separated lines. Each async method has a blocking twin that
 * runs it on the thread pool and waits for its Result.
 */
using SafeGuard.Core.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MellaZa.Video
{
    public class VideoClipStorage
    {
        /// <summary>
        /// The connection string is looked up on every call and no container is cached, so each
        /// operation repeats this lookup.
        /// </summary>
        public static async Task<Azure.Storage.Blobs.BlobContainerClient> GetContainer(string container_name = "")
        {
            //------------------------------------------------
            //
            // Get Azure connection string
            //
            var connection_string = await WebAPI.Common.GetBlobConnectionString();

            //------------------------------------------------
            //
            // Get a reference to the given container, or the default clip container.
            //
            var container = AzureBlobs.GetBlobContainer(connection_string,
                                                        string.IsNullOrEmpty(container_name) ? ClipItem.GetContainerName() : container_name);
            return container;
        }

        public static async Task<string> UploadBinaryFileAsync(string filename,
                                                               byte[] data,
                                                               string container_name = "")
        {

            var container = await GetContainer(container_name);
            // AzureBlobs.UploadBinaryFile is called without await here; whatever it returns is
            // passed back as the URL.
            var url = AzureBlobs.UploadBinaryFile(container, filename, data);

            return url;
        }

        public static string UploadBinaryFile(string filename,
                                              byte[] data,
                                              string container_name = "")
        {
            // Task.Run moves the awaits onto a thread-pool thread, so blocking on Result does not
            // wait on the caller's synchronization context; a failure surfaces from Result as an
            // AggregateException. The other blocking wrappers below follow the same pattern.
            var task = Task.Run(async () => { return await UploadBinaryFileAsync(filename, data, container_name); });
            return task.Result;
        }

        public static async Task<string> UploadTextFileAsync(string filename,
                                                             string data,
                                                             string container_name = "")
        {

            var container = await GetContainer(container_name);
            var url = AzureBlobs.UploadTextFile(container, filename, data);

            return url;
        }

        public static string UploadTextFile(string filename,
                                            string data,
                                            string container_name = "")
        {
            var task = Task.Run(async () => { return await UploadTextFileAsync(filename, data, container_name); });
            return task.Result;
        }

        //-----------------------------------------------------------
        //
        // Download a clip's metadata file.
        //
        public static async Task<string> GetClipIndexContentsAsync(string filename)
        {
            // Always reads from the default container, since there is no container_name parameter.
            var container = await GetContainer();
            return AzureBlobs.GetBlobAsText(container, filename);
        }

        public static string GetClipIndexContents(string filename)
        {
            var task = Task.Run(async () => { return await GetClipIndexContentsAsync(filename); });
            return task.Result;
        }


        public static async Task<List<ClipItem>> GetClipIndexesAsync(string serial_number,
                                                                     string container_name = "")
        {
            var clips = new List<ClipItem>();

            var container = await GetContainer(container_name);
            // Example: serial "AB12" gives the prefix "clips_ab12_", so only that device's indexes
            // are listed; a null serial_number throws on ToLower.
            var clips_url = await AzureBlobs.GetBlobsAsync(container, $"clips_{serial_number.ToLower()}_", false);

            foreach (var url in clips_url)
            {
                // The constructor parses serial, user, readiness, start time and duration out of
                // the blob name before any content is read.
                ClipItem clip = new ClipItem(url);
                // The blob is addressed by the last path segment of the listed URL.
                var blob = container.GetBlobClient(Path.GetFileName(url));
                // The existence check skips a blob that vanished between listing and download.
                var r = await blob.ExistsAsync();
                if (r)
                {
                    var ms = new MemoryStream();
                    // The whole index is downloaded into memory and then decoded as UTF-8.
                    await blob.DownloadToAsync(ms);
                    var content = Encoding.UTF8.GetString(ms.ToArray());

                    //if success, this will just fill the missing info from clip contents.
                    if (!clip.InProgress)
                    {
                        // JSON is tried first; FromContentJSON returns null for content that is
                        // not JSON, and the line-based format is tried next.
                        var clip_json = clip.FromContentJSON(content);
                        if (clip_json == null)
                        {
                            // An index that does not parse is skipped, not the whole listing.
                            try
                            {
                                // Throws from Convert.ToInt32 when the camera line is not numeric;
                                // content with fewer than four lines does not throw and is added
                                // with InProgress set to true.
                                clip.ParseFileContents(content);
                                clips.Add(clip);
                            }
                            catch (Exception)
                            {
                            }
                        }
                        else
                            clips.Add(clip_json);
                    }
                    else
                    {
                        // An index whose name is not marked clipready is added with only the
                        // name-derived fields, and its downloaded content is not used.
                        clips.Add(clip);
                    }
                }
            }

            return clips;
        }

        public static List<ClipItem> GetClipIndexes(string serial_number,
                                                    string container_name = "")
        {
            var task = Task.Run(async () => { return await GetClipIndexesAsync(serial_number, container_name); });
            return task.Result;
        }

        public static async Task<bool> DeleteClipAsync(string filename,
                                                       string container_name = "")
        {
            var container = await GetContainer(container_name);
            return await AzureBlobs.DeleteBlobAsync(container, filename);
        }

        public static bool DeleteClip(string filename,
                                      string container_name = "")
        {

            var task = Task.Run(async () => { return await DeleteClipAsync(filename, container_name); });
            return task.Result;
        }

        public static async Task<bool> ClipExistsAsync(string filename,
                                                       string container_name = "")
        {
            var success = false;

            // An empty or null filename returns false without contacting storage.
            if (!string.IsNullOrEmpty(filename))
            {
                var container = await GetContainer(container_name);
                // Path.GetFileName lets callers pass either a bare blob name or a path; for
                // "a/b.txt" only "b.txt" is checked.
                success = AzureBlobs.BlobExists(container, Path.GetFileName(filename));
            }

            return success;
        }

        public static bool ClipExists(string filename,
                                      string container_name = "")
        {
            var task = Task.Run(async () => { return await ClipExistsAsync(filename, container_name); });
            return task.Result;
        }

        public static async Task<List<string>> GetAllClipIndexesUrlAsync(string container_name = "")
        {

            var container = await GetContainer(container_name);
            // The prefix "clips_" with no serial matches the indexes of every device.
            var clips_url = await AzureBlobs.GetBlobsAsync(container, $"clips_", false);
            return clips_url;
        }

        public static List<string> GetAllClipIndexesUrl(string container_name = "")
        {
            var task = Task.Run(async () => { return await GetAllClipIndexesUrlAsync(container_name); });
            return task.Result;
        }

        public static async Task<List<string>> GetClipIndexesUrlAsync(string serial_number,
                                                                     string container_name = "")
        {

            var container = await GetContainer(container_name);
            // Same prefix rule as GetClipIndexesAsync, but only URLs are returned and no content
            // is downloaded.
            var clips_url = await AzureBlobs.GetBlobsAsync(container, $"clips_{serial_number.ToLower()}_", false);
            return clips_url;
        }

        public static List<string> GetClipIndexesUrl(string serial_number,
                                                     string container_name = "")
        {
            var task = Task.Run(async () => { return await GetClipIndexesUrlAsync(serial_number, container_name); });
            return task.Result;
        }

        public static async Task<string> UploadAsync(string data,
                                                  string filename,
                                                  string container_name = "")
        {
            var container = await GetContainer(container_name);
            // Same upload as UploadTextFileAsync with data and filename swapped in the parameter
            // list; the byte[] overload below mirrors UploadBinaryFileAsync.
            return AzureBlobs.UploadTextFile(container, filename, data);
        }

        public static string Upload(string data,
                                 string filename,
                                 string container_name = "")
        {
            var task = Task.Run(async () => { return await UploadAsync(data, filename, container_name); });
            return task.Result;
        }

        public static async Task<string> UploadAsync(byte[] data,
                                            string filename,
                                            string container_name = "")
        {

            var container = await GetContainer(container_name);
            return AzureBlobs.UploadBinaryFile(container, filename, data);
        }

        public static string Upload(byte[] data,
                                 string filename,
                                 string container_name = "")
        {
            var task = Task.Run(async () => { return await UploadAsync(data, filename, container_name); });
            return task.Result;
        }

        public static async Task<string> UploadFileAsync(string source_filename,
                                                         string target_filename,
                                                         object data,
                                                         AzureBlobs.BlobTransferCallbackDelegate blobTransferCallback,
                                                         string container_name = "")
        {
            var container = await GetContainer(container_name);

            // Uploads from the local file source_filename with no stream; data and
            // blobTransferCallback go to AzureBlobs unchanged, and this upload is awaited, unlike
            // the byte-array uploads above.
            var url = await AzureBlobs.UploadBinaryFile(container:container,
                                                        source_filename:source_filename,
                                                        source_stream:null,
                                                        blob_filename:target_filename,
                                                        data,
                                                        blobTransferCallback:blobTransferCallback);

            return url;
        }

        public static async Task<string> UploadFileAsync(string source_filename,
                                                         Stream source_stream,
                                                         string target_filename,
                                                         object data,
                                                         AzureBlobs.BlobTransferCallbackDelegate blobTransferCallback,
                                                         string container_name = "")
        {
            var container = await GetContainer(container_name);

            // Passes the stream together with the file name; data and the callback go to
            // AzureBlobs unchanged.
            var url = await AzureBlobs.UploadBinaryFile(container: container,
                                                        source_filename: source_filename,
                                                        source_stream: source_stream,
                                                        blob_filename: target_filename,
                                                        data,
                                                        blobTransferCallback: blobTransferCallback);

            return url;
        }

        public static string UploadFile(string source_filename,
                                        string target_filename,
                                        object data,
                                        AzureBlobs.BlobTransferCallbackDelegate blobTransferCallback,
                                        string container_name = "")
        {
            var task = Task.Run(async () => { return await UploadFileAsync(source_filename: source_filename,
                                                                           target_filename: target_filename,
                                                                           data,
                                                                           blobTransferCallback: blobTransferCallback,
                                                                           container_name: container_name); });
            return task.Result;
        }

        public static string UploadFile(string source_filename,
                                        Stream source_stream,
                                        string target_filename,
                                        object data,
                                        AzureBlobs.BlobTransferCallbackDelegate blobTransferCallback,
                                        string container_name = "")
        {
            var task = Task.Run(async () => { return await UploadFileAsync(source_filename: source_filename,
                                                                           source_stream: source_stream,
                                                                           target_filename: target_filename,
                                                                           data,
                                                                           blobTransferCallback: blobTransferCallback,
                                                                           container_name: container_name); });
            return task.Result;
        }

        public static async Task<List<string>> GetGroupNamesAsync(string serial_number,
                                                                string container_name = "")
        {
            var names = new List<string>();
            // Every index of the device is downloaded and parsed first, so this costs as much as
            // GetClipIndexesAsync.
            var clips = await GetClipIndexesAsync(serial_number, container_name);
            foreach (var item in clips)
            {
                // Keeps the first occurrence of each name in listing order, compared
                // case-sensitively, and a null GroupName is kept once like any other value.
                // Example: A, B, A, null gives [A, B, null].
                if (!names.Contains(item.GroupName)) names.Add(item.GroupName);
            }

            return names;
        }

        public static List<string> GetGroupNames(string serial_number,
                                           string container_name = "")
        {
            var task = Task.Run(async () => { return await GetGroupNamesAsync(serial_number, container_name); });
            return task.Result;

        }

        /// <summary>
        /// Check if connection to azure is still alive...
        /// </summary>
        public static async Task<bool> IsAzureAvaliableAsync()
        {
            var container = await GetContainer();
            // Only checks that GetContainer returns a non-null container.
            return (container != null);
        }

        public static bool IsAzureAvaliable()
        {
            // Repeats the async check inline instead of calling IsAzureAvaliableAsync, with the
            // same result.
            var task = Task.Run(async () => { var container = await GetContainer(); return (container != null); });
            return task.Result;
        }

        /// <summary>
        /// Download a file.
        /// </summary>
        public static async Task<bool> DownloadFileAsync(string source_filename,
                                                         string target_filename,
                                                         object data,
                                                         AzureBlobs.BlobTransferCallbackDelegate blobTransferCallback,
                                                         string container_name = "")
        {
            var container = await GetContainer(container_name);
            // CancellationToken.None is passed, so the download cannot be cancelled from here;
            // data and the callback are forwarded unchanged.
            return await AzureBlobs.DownloadBinaryFile(container: container,
                                                       blob_filename: source_filename,
                                                       target_filename: target_filename,
                                                       blobTransferCallback: blobTransferCallback,
                                                       CancellationToken.None, data);
        }

        public static bool DownloadFile(string source_filename,
                                        string target_filename,
                                        object data,
                                        AzureBlobs.BlobTransferCallbackDelegate blobTransferCallback,
                                        string container_name = "")
        {
            var task = Task.Run(async () => { return await DownloadFileAsync(source_filename, target_filename, data, blobTransferCallback, container_name); });
            return task.Result;
        }

        public static async Task<bool> FileExistsAsync(string filename,
                                                       string container_name = "")
        {
            var exists = false;
            var container = await GetContainer(container_name);
            // A null container leaves the result false.
            if (container != null)
            {
                try
                {
                    var blob = container.GetBlobClient(filename);
                    // GetProperties is a blocking request, and any exception it throws, not only a
                    // missing blob, makes the result false. Unlike ClipExistsAsync, filename is
                    // used as given, without stripping a path.
                    blob.GetProperties();
                    exists = true;
                }
                catch
                {

                }
            }

            return exists;
        }

        public static bool FileExists(string filename,
                                      string container_name = "")
        {
            var task = Task.Run(async () => { return await FileExistsAsync(filename, container_name); });
            return task.Result;
        }

        /// <summary>
        /// One clip index. The constructor fills some fields from the index blob's name, and
        /// ParseFileContents or FromContentJSON fill the others from its content.
        /// </summary>
        public class ClipItem
        {
            private DateTime _StartTime;

            private int _Duration;

            /// <summary>
            /// Stays -1 until content supplies a camera id.
            /// </summary>
            private int _CameraID = -1;

            public string SiteName { get; set; }

            public string Name { get; set; }

            public int CameraID
            {
                get { return _CameraID; }
                set { _CameraID = value; }
            }

            public DateTime StartTime
            {
                get { return _StartTime; }
                // Setting StartTime notifies listeners with the property name "Name", not
                // "StartTime"; no other setter raises the event.
                set
                {
                    _StartTime = value;
                    OnPropertyChanged("Name");
                }
            }

            public int Duration
            {
                get { return _Duration; }
                set { _Duration = value; }
            }

            /// <summary>
            /// True when the fourth field of the index name is anything but "clipready";
            /// ParseFileContents also sets it when the content is too short.
            /// </summary>
            public bool InProgress { get; set; }

            public string Serialnumber { get; set; }

            public string Username { get; set; }

            public string URL { get; set; }

            public string CameraName { get; set; }

            public bool ImageLoaded { get; set; }

            public string ImageURL { get; set; }

            public string Filename { get; set; }

            public string GroupName { get; set; }

            /// <summary>
            /// Holds the size text with the "Size : " prefix already added by either parser.
            /// </summary>
            public string ClipSize { get; set; }

            public string MachineKey { get; set; }

            public string Notes { get; set; }

            /// <summary>
            /// ParseFileContents copies CameraID here unless a ninth content line gives it
            /// separately.
            /// </summary>
            public int CameraNumber { get; set; }

            public string SubtitleFileURL { get; set; }

            public ClipItem(string url)
            {
                // A null or empty url leaves every property at its default.
                if (!string.IsNullOrEmpty(url))
                {
                    // Filename and URL keep their original case; only the copy used for parsing is
                    // lowercased.
                    Filename = Path.GetFileName(url);
                    URL = url;

                    var name = Path.GetFileNameWithoutExtension(url.ToLower());
                    // Empty entries are dropped, so doubled underscores collapse, and a serial or
                    // user name that itself contains '_' shifts every later field.
                    var parts = name.Split(new char[] { '_' }, StringSplitOptions.RemoveEmptyEntries);
                    // Example: "clips_ab12_bob_clipready_T_30.txt", with T a start time in
                    // WebAPI.Common.DATETIME_FILE_FORMAT, gives Serialnumber ab12, Username bob,
                    // InProgress false and Duration 30. With fewer than five parts nothing is set
                    // and InProgress stays false.
                    if (parts.Length >= 5)
                    {
                        Serialnumber = parts[1];
                        Username = parts[2];
                        InProgress = parts[3] != "clipready";
                        try
                        {
                            StartTime = DateTime.ParseExact(parts[4], WebAPI.Common.DATETIME_FILE_FORMAT, null);
                            Duration = Convert.ToInt32(parts[5]);
                        }
                        catch (Exception)
                        {
                            // Reached when the time does not match the format, or when there is no
                            // sixth part and parts[5] throws; both StartTime and Duration then
                            // fall back to zero values.
                            StartTime = default(DateTime);
                            Duration = 0;
                        }
                    }
                }
            }

            public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

            protected virtual void OnPropertyChanged(string propertyName)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
                }
            }

            public void ParseFileContents(string content)
            {
                // Content is ignored for a clip whose name marks it as in progress.
                if (!InProgress)
                {
                    // Splits on "\n" only, so content with "\r\n" endings leaves a trailing '\r'
                    // on text fields; Convert.ToInt32 tolerates that trailing whitespace.
                    var lines = content.Split(new string[] { "\n" }, StringSplitOptions.None);
                    // Line layout: 0 camera id, 1 camera name, 2 clip URL, 3 image URL, then
                    // optional 4 group, 5 size, 6 machine key, 7 notes, 8 camera number, 9
                    // subtitle URL. Each optional field is read only when the content has that
                    // many lines, and fewer than four lines marks the clip InProgress.
                    if (lines.Length >= 4)
                    {
                        // The URL from the content replaces the one taken from the listing.
                        URL = lines[2];
                        CameraID = Convert.ToInt32(lines[0]);
                        CameraNumber = CameraID;
                        CameraName = lines[1];
                        ImageURL = lines[3];
                        // A whitespace-only image URL becomes empty.
                        if (string.IsNullOrWhiteSpace(ImageURL)) ImageURL = string.Empty;
                        if (lines.Length >= 5) GroupName = lines[4];
                        if (lines.Length >= 6)
                        {
                            ClipSize = "Size : " + (string.IsNullOrWhiteSpace(lines[5]) ? "n/a" : lines[5]);
                        }
                        if (lines.Length >= 7)
                        {
                            MachineKey = lines[6];
                        }
                        if (lines.Length >= 8)
                        {
                            Notes = lines[7];
                        }
                        if (lines.Length >= 9)
                        {
                            CameraNumber = Convert.ToInt32(lines[8]);
                        }
                        if (lines.Length >= 10)
                        {
                            SubtitleFileURL = lines[9];
                        }
                    }
                    else
                        InProgress = true;
                }
            }

            public string ToContentJSON()
            {
                // Serializes the public properties with Json.NET; FromContentJSON reads the result
                // back.
                return Newtonsoft.Json.JsonConvert.SerializeObject(this);
            }

            public ClipItem FromContentJSON(string data)
            {
                ClipItem clip = null;
                try
                {
                    // ClipItem's only constructor takes a url, so Json.NET calls it with the
                    // JSON's URL value, and name parsing runs on that URL before the name-derived
                    // fields are overwritten below.
                    if (!InProgress) clip = Newtonsoft.Json.JsonConvert.DeserializeObject<ClipItem>(data);
                    if (clip != null)
                    {
                        // The size gets the "Size : " prefix, or "n/a" when it is missing.
                        clip.ClipSize = "Size : " + (!string.IsNullOrEmpty(clip.ClipSize) ? clip.ClipSize : "n/a");
                        // Fields derived from this index's blob name win over anything stored in
                        // the JSON.
                        clip.Filename = Filename;
                        clip.Serialnumber = Serialnumber;
                        clip.Username = Username;
                        clip.InProgress = InProgress;
                        clip.StartTime = StartTime;
                        clip.Duration = Duration;
                    }
                    // A clip in progress is returned as itself rather than null.
                    if (InProgress) clip = this;
                }
                catch (Exception)
                {
                }

                // Content that is not JSON, or the JSON literal null, gives null, which
                // GetClipIndexesAsync takes as the cue to try the line format.
                return clip;
            }

            public static string GetContainerName()
            {
                // Default container used whenever a container name is null or empty.
                return "pushnotificationdata";
            }
        }
    }
}
