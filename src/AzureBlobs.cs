/*
 * Wraps Azure Blob Storage container operations as static helpers: listing blob names or URLs by
 * prefix, checking existence, deleting, reading a blob as bytes, text or a local file, and
 * uploading bytes, text, streams or local files. Helpers that take a BlobContainerClient, as built
 * by GetBlobContainer, return an empty list, false, an empty array or an empty string when it is
 * null, and several of them also turn exceptions into those same empty results. Streamed transfers
 * report progress through BlobProgress, which fills one shared BlobTransferCallbackParams and
 * hands it to the caller's delegate on each report. The instance method UploadFile instead pairs
 * ProgressExtended with a BlobUploadProgress state object.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using Azure;
using Azure.Storage;

namespace MellaZa
{
    public class AzureBlobs
    {
        /// <summary>
        /// Returns a fixed setting name for the storage connection string; nothing in this class
        /// reads the setting itself.
        /// </summary>
        public static string GetBlobAccountConnectionStringKey()
        {
            return "BLOB_CONNECTION_STRING";
        }

        /// <summary>
        /// The constructor does not contact the service, so a bad connection string or a missing
        /// container only shows up on the first operation.
        /// </summary>
        public static BlobContainerClient GetBlobContainer(string connectionString, string containerName)
        {

            BlobContainerClient container = new BlobContainerClient(connectionString, containerName);
            return container;
        }

        /// <summary>
        /// Pages through every blob whose name starts with prefix_filter and collects either the
        /// bare name or the container URI joined with it. For container URI U and blob a/b.txt, the
        /// full form is U/a/b.txt. There is no catch, so listing errors reach the caller.
        /// </summary>
        public static List<string> GetBlobs(BlobContainerClient container, string prefix_filter, bool return_filename_only = true)
        {
            List<string> blobs = new List<string>();
            if (container != null)
            {
                foreach (Page<BlobItem> page in container.GetBlobs(prefix: prefix_filter).AsPages())
                {
                    foreach (var b in page.Values)
                    {
                        blobs.Add((return_filename_only) ? b.Name : $"{container.Uri}/{b.Name}");
                    }
                }
            }
            return blobs;
        }

        /// <summary>
        /// Async twin of GetBlobs that builds the same list; pages are awaited one at a time and
        /// the whole listing is buffered before it returns.
        /// </summary>
        public static async Task<List<string>> GetBlobsAsync(BlobContainerClient container, string prefix_filter, bool return_filename_only = true)
        {
            List<string> blob_uri = new List<string>();
            if (container != null)
            {
                // Call the listing operation and enumerate the result segment.
                var blobitems_pages = container.GetBlobsAsync(prefix: prefix_filter).AsPages();
                await foreach (Page<BlobItem> page in blobitems_pages)
                {
                    foreach (var item in page.Values)
                    {
                        blob_uri.Add((return_filename_only) ? item.Name : $"{container.Uri}/{item.Name}");
                    }
                }
            }
            return blob_uri;
        }

        /// <summary>
        /// DeleteIfExists gives false when no blob of that name existed, so false means either a
        /// null container or nothing to delete; other service errors are thrown to the caller.
        /// </summary>
        public static bool DeleteBlob(BlobContainerClient container, string blob_fileName)
        {
            bool success = false;

            if (container != null)
            {
                BlobClient blob = container.GetBlobClient(blob_fileName);
                var b = blob.DeleteIfExists();
                success = b.Value;
            }
          
            return success;
        }
        public static async Task<bool> DeleteBlobAsync(BlobContainerClient container, string blob_fileName)
        {
            bool success = false;

            if (container != null)
            {
                BlobClient blob = container.GetBlobClient(blob_fileName);
                Response<bool> b = await blob.DeleteIfExistsAsync();
                // Response<bool> converts implicitly to its Value here, matching b.Value in
                // DeleteBlob.
                success = b;

            }
            return success;
        }

        public static bool BlobExists(BlobContainerClient container, string blob_fileName)
        {
            bool success = false;
            if (container != null)
            {
                BlobClient blob = container.GetBlobClient(blob_fileName);
                // Exists returns a Response<bool>, which converts implicitly to its Value.
                success = blob.Exists();
            }
            return success;
        }

        /// <summary>
        /// Reads a whole blob into memory. A download that throws, a missing blob and a zero-length
        /// blob all yield an empty array, so callers cannot tell these cases apart.
        /// </summary>
        public static byte[] GetBlobAsBinary(BlobContainerClient container, string blob_fileName)
        {
            MemoryStream stream = null;
            if (container != null)
            {
                // Only the last path segment is kept, so folder/file.bin is fetched as file.bin
                // from the container root; the other helpers use the name as given.
                blob_fileName = Path.GetFileName(blob_fileName);
                BlobClient blob = container.GetBlobClient(blob_fileName);
                BlobDownloadInfo download = null;
                try
                {
                    download = blob?.Download();
                }
                catch (Exception)
                { }

                if (download?.ContentLength > 0)
                {
                    // The buffer is presized to ContentLength and wrapped in a fixed-size
                    // MemoryStream; CopyTo fills it from position zero, and ToArray then returns
                    // exactly those bytes.
                    stream = new MemoryStream(new byte[(int)download.ContentLength]);
                    download.Content.CopyTo(stream);
                }
            }
            if (stream != null)
            {
                return stream.ToArray();
            }
            return new byte[0];
        }

        /// <summary>
        /// Decodes the bytes as UTF-8; an empty or failed read gives an empty string, and a leading
        /// byte order mark is kept as a character by GetString.
        /// </summary>
        public static string GetBlobAsText(BlobContainerClient container, string blob_fileName)
        {
            byte[] data = GetBlobAsBinary(container, blob_fileName);
            string strResult = string.Empty;
            if (data.Length > 0)
                strResult = Encoding.UTF8.GetString(data);
            return strResult;
        }

        /// <summary>
        /// Copies data into a new MemoryStream and rewinds it so the upload reads from the start.
        /// The URL is built only after Upload succeeds, so an empty string means a null container
        /// or a failed upload. Null data throws at data.Length, before the try.
        /// </summary>
        public static string UploadBinaryFile(BlobContainerClient container, string blob_filename, byte[] data)
        {
            string file_url = string.Empty;
            if (container != null)
            {
                BlobClient blob = container.GetBlobClient(blob_filename);
                if (blob != null)
                {
                    MemoryStream dataStream = new MemoryStream();
                    dataStream.Write(data, 0, data.Length);
                    dataStream.Position = 0;

                    // The upload overwrites an existing blob, so a failed upload leaves the old
                    // content in place.
                    try
                    {
                        blob.Upload(dataStream, overwrite: true);
                        file_url = container.Uri.ToString() + "/" + blob_filename;
                    }
                    catch (Exception)
                    { }
                }

            }
            return file_url;
        }

        /// <summary>
        /// Uploads from source_stream when one is given, otherwise from the local path
        /// source_filename. The returned URL is built before the upload and reset to empty if the
        /// upload throws. Progress goes through BlobProgress only when a callback is supplied.
        /// </summary>
        public static async Task<string> UploadBinaryFile(BlobContainerClient container, string source_filename, Stream source_stream, string blob_filename, object data, BlobTransferCallbackDelegate blobTransferCallback)
        {
            string file_url = string.Empty;
            if (container != null)
            {
                BlobClient blob = container.GetBlobClient(blob_filename);
                file_url = container.Uri.ToString() + "/" + blob_filename;
                if (blob != null)
                {
                    // Upload options with no conditions overwrite an existing blob, so a failed
                    // upload leaves the old content in place.
                    BlobUploadOptions options = new BlobUploadOptions();
                    BlobTransferCallbackParams transferCallbackParams = new BlobTransferCallbackParams();

                    transferCallbackParams.SourceFilename = source_filename;
                    transferCallbackParams.Container = container.Name;
                    transferCallbackParams.BlobUrl = file_url;
                    transferCallbackParams.Data = data;
                    transferCallbackParams.TragetFilename = blob_filename;

                    if (source_stream != null)
                    {
                        try
                        {
                            // Length throws on streams that cannot seek; FileSize then stays zero,
                            // and BlobProgress falls back to the size of a local file named
                            // SourceFilename if one exists.
                            transferCallbackParams.FileSize = source_stream.Length;
                        }
                        catch
                        { }
                    }

                    if (blobTransferCallback != null)
                        options.ProgressHandler = new BlobProgress(transferCallbackParams, blobTransferCallback);

                    StorageTransferOptions transferOptions = new StorageTransferOptions();
                    // A blob of up to 1 MiB is sent in a single request; larger content is split
                    // into blocks of at most 1 MiB, so a 3.5 MiB stream takes four blocks.
                    transferOptions.InitialTransferSize = 1024 * 1024;
                    transferOptions.MaximumTransferSize = 1024 * 1024;
                    options.TransferOptions = transferOptions;

                    try
                    {
                        if (source_stream != null)
                        {
                            await blob.UploadAsync(source_stream, options);
                        }
                        else
                        {
                            await blob.UploadAsync(source_filename, options);
                        }
                    }
                    catch (Exception)
                    {
                        file_url = String.Empty;
                    }
                }

            }
            return file_url;
        }

        /// <summary>
        /// Null or empty text is uploaded as an empty blob. The text is encoded as UTF-8 without a
        /// byte order mark and handed to UploadBinaryFile, whose URL or empty string is returned.
        /// </summary>
        public static string UploadTextFile(BlobContainerClient container, string blob_filename, string data)
        {
            string url = string.Empty;
            if (string.IsNullOrEmpty(data)) data = "";
            byte[] text_data = Encoding.UTF8.GetBytes(data);
            url = UploadBinaryFile(container, blob_filename, text_data);
            return url;
        }

        /// <summary>
        /// Unlike the other helpers this is an instance method, because it subscribes the instance
        /// handler UploadProgress_handler_ProgressChanged. The state and callback are stored on the
        /// ProgressExtended so the handler can recover them from sender. Progress&lt;T&gt; raises
        /// ProgressChanged through the SynchronizationContext captured at construction, or the
        /// thread pool if there is none, so callbacks may run on another thread and after Upload
        /// returns.
        /// </summary>
        public bool UploadFile(BlobContainerClient container, string source_path, string target_filename, Action<BlobUploadProgress> cb, object data = null)
        {
            bool success = false;
            if (container != null)
            {
                // Length is first read inside the try, so a missing source file ends in the catch
                // and the method returns false.
                System.IO.FileInfo fi = new System.IO.FileInfo(source_path);

                ProgressExtended<long> progress_handler = new ProgressExtended<long>();

                progress_handler.ProgressChanged += UploadProgress_handler_ProgressChanged;

                try
                {

                    BlobUploadProgress pstate_data = new BlobUploadProgress();

                    pstate_data.Complete = false;
                    pstate_data.ContainerName = container.Name;
                    pstate_data.TotalBytes = fi.Length;
                    pstate_data.CurrentBytes = 0;
                    pstate_data.Source = source_path;
                    pstate_data.Target = target_filename;
                    pstate_data.FileURL = container.Uri.ToString() + "/" + target_filename;
                    pstate_data.State = data;

                    progress_handler.State = pstate_data;
                    progress_handler.CallBack = cb;
                    var options = new BlobUploadOptions()
                    {
                        ProgressHandler = progress_handler
                    };
                    var blob = container.GetBlobClient(target_filename);
                    // The upload runs to its end here, so true means it succeeded and a failure
                    // reaches the catch.
                    blob.Upload(source_path, options);
                    success = true;
                }
                catch (Exception)
                {
                }
            }
            return success;
        }

        /// <summary>
        /// Receives the cumulative byte count, stores it on the shared state and marks Complete
        /// once it reaches TotalBytes. With TotalBytes 2000, e of 500 gives PercentageComplete 25
        /// with Complete false, and e of 2000 sets Complete true.
        /// </summary>
        private void UploadProgress_handler_ProgressChanged(object sender, long e)
        {
            var pstate = (BlobUploadProgress)((ProgressExtended<long>)sender).State;
            pstate.CurrentBytes = e;
            pstate.Complete = (e >= pstate.TotalBytes);
            var callback = (Action<BlobUploadProgress>)((ProgressExtended<long>)sender).CallBack;
            if (callback != null)
                callback(pstate);
        }

        /// <summary>
        /// Same steps as the upload handler but with BlobDownloadProgress state; an
        /// Action&lt;BlobUploadProgress&gt; accepts it because BlobDownloadProgress derives from
        /// BlobUploadProgress.
        /// </summary>
        private void DownloadProgress_handler_ProgressChanged(object sender, long e)
        {
            var pstate = (BlobDownloadProgress)((ProgressExtended<long>)sender).State;
            pstate.CurrentBytes = e;
            pstate.Complete = (e >= pstate.TotalBytes);

            var callback = (Action<BlobUploadProgress>)((ProgressExtended<long>)sender).CallBack;
            if (callback != null)
                callback(pstate);
        }

        

        /// <summary>
        /// Reads the blob properties first so that ContentLength becomes the total for percentages,
        /// then writes the blob to target_filename while observing ct. Any exception, including
        /// cancellation or a missing blob at GetProperties, sets Error, invokes the callback once
        /// more and returns false.
        /// </summary>
        public static async Task<bool> DownloadBinaryFile(BlobContainerClient container, string blob_filename, string target_filename, BlobTransferCallbackDelegate blobTransferCallback, CancellationToken ct, object data = null)
        {
            bool success = false;
            if (container != null)
            {
                BlobTransferCallbackParams transferCallbackParams = new BlobTransferCallbackParams();
                try
                {
                    transferCallbackParams.SourceFilename = blob_filename;
                    transferCallbackParams.Container = container.Name;
                    transferCallbackParams.BlobUrl = string.Empty;
                    transferCallbackParams.Data = data;
                    transferCallbackParams.TragetFilename = target_filename;

                    BlobClient blob = container.GetBlobClient(blob_filename);
                    Response<BlobProperties> properties = blob.GetProperties();

                    transferCallbackParams.FileSize = properties.Value.ContentLength;

                    BlobDownloadToOptions options = new BlobDownloadToOptions();
                    // BlobProgress is built even when the callback is null; its Report and the
                    // error paths below check for null.
                    options.ProgressHandler = new BlobProgress(transferCallbackParams, blobTransferCallback);

                    Response r = blob.DownloadTo(target_filename, options, ct);
                    // A failed response marks Error for the caller and reports failure.
                    if (r.IsError)
                    {
                        transferCallbackParams.Error = true;
                        blobTransferCallback?.Invoke(transferCallbackParams);
                    }
                      
                    success = !r.IsError;
                }
                catch (Exception)
                {
                    transferCallbackParams.Error = true;
                    blobTransferCallback?.Invoke(transferCallbackParams);
                }
            }
            return success;
        }

        /// <summary>
        /// Turns the byte counts that the SDK reports through IProgress&lt;long&gt; into
        /// BlobTransferCallbackParams. One instance changes and re-sends the same params object on
        /// every report, so a caller that keeps the reference sees later values.
        /// </summary>
        public class BlobProgress : IProgress<long>
        {
            BlobTransferCallbackDelegate _blobTransferCallback;
            BlobTransferCallbackParams _transferCallbackParams;
            public BlobProgress(BlobTransferCallbackParams transferCallbackParams, BlobTransferCallbackDelegate blobTransferCallback)
            {
                _transferCallbackParams = transferCallbackParams;
                _transferCallbackParams.Error = false;
                _blobTransferCallback = blobTransferCallback;
                // When no size was set, the length of a local file at SourceFilename is used. For
                // uploads that is the source file; for downloads SourceFilename is the blob name,
                // and the size was already set from the blob properties.
                if (_transferCallbackParams.FileSize == 0 && File.Exists(_transferCallbackParams.SourceFilename))
                {
                    System.IO.FileInfo fi = new System.IO.FileInfo(_transferCallbackParams.SourceFilename);
                    _transferCallbackParams.FileSize = fi.Length;
                }
            }
            
            /// <summary>
            /// With FileSize 4000, a value of 1000 gives 25 percent and 2666 gives 66.65, rounded
            /// to 67. With FileSize zero no percentage is computed, Error is set, and the first
            /// forwarded report already counts as complete. Once a report reaches FileSize,
            /// Completed is set and later reports are no longer forwarded.
            /// </summary>
            public void Report(long value)
            {
                if (_transferCallbackParams.FileSize > 0)
                {
                    int perc = 0;
                    if (value > 0)
                    {
                        double p = (double)value / _transferCallbackParams.FileSize * 100;
                        perc = Convert.ToInt32( Math.Round(p));
                    }
                    _transferCallbackParams.PercentageDone = perc;
                    _transferCallbackParams.SizeTransferreed = value;
                }
                else
                {
                    _transferCallbackParams.Error = true;
                }


                if (_blobTransferCallback != null && !_transferCallbackParams.Completed)
                {
                    _transferCallbackParams.Completed = value >= _transferCallbackParams.FileSize;
                    _blobTransferCallback(_transferCallbackParams);
                }
            }
        }
        public delegate void BlobTransferCallbackDelegate(BlobTransferCallbackParams blobTransferCallbackParams);
        /// <summary>
        /// A single mutable object shared by the transfer method, BlobProgress and the caller's
        /// delegate; Data passes the caller's object through unchanged.
        /// </summary>
        public class BlobTransferCallbackParams
        {
            public bool Completed { get; set; }
            public string Container { get; set; }
            public string SourceFilename { get; set; }
            public string TragetFilename { get; set; }

            public string BlobUrl { get; set; }
            public Object Data { get; set; }
            public int PercentageDone { get; set; }
            public long FileSize { get; set; }
            public long SizeTransferreed { get; set; }

            public bool Error { get; set; }
        }

        /// <summary>
        /// State passed to UploadFile callbacks; PercentageComplete is recomputed from TotalBytes
        /// and CurrentBytes on each read rather than stored.
        /// </summary>
        public class BlobUploadProgress
        {
            public bool Complete { get; set; }

            public int PercentageComplete
            {
                get
                {
                    return _GetProgressPercentage(this.TotalBytes, CurrentBytes);
                }
            }
            public long TotalBytes { get; set; }
            public long CurrentBytes { get; set; }

            public string ContainerName { get; set; }

            public string Source { get; set; }
            public string Target { get; set; }

            public string FileURL { get; set; }

            public Object State { get; set; }

            

            /// <summary>
            /// Returns 0 when the total is zero or negative, which avoids dividing by zero;
            /// otherwise it rounds to the nearest whole percent, so 1 of 3 bytes gives 33.
            /// </summary>
            protected int _GetProgressPercentage(double totalSize, double currentSize)
            {
                if (totalSize > 0)
                    return Convert.ToInt32(Math.Round((currentSize / totalSize) * 100));
                else
                    return 0;
            }


            public BlobUploadProgress()
            {
            }
        }
        public class BlobDownloadProgress : BlobUploadProgress
        {
            public BlobDownloadProgress()
            {
            }
        }
        /// <summary>
        /// Adds untyped slots so that a ProgressChanged handler, which only receives the sender and
        /// the value, can get back the per-upload state and callback by casting them to the types
        /// it expects.
        /// </summary>
        public class ProgressExtended<T> : Progress<T>
        {
            public object State { get; set; }
            public object CallBack { get; set; }
        }

        
    }
}
