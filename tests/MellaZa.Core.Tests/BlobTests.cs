/*
 * Tests the AzureBlobs helpers in the email container named by the blob connection string. The
 * checks cover plain uploads and reads, listing by name prefix, a write blocked by a lease and
 * deletion. They also cover transfers that report progress through a callback, a background file
 * upload and the BlobProgress reporter on its own. Missing blobs and failed calls must come back
 * as false, an empty string or an empty array, not as exceptions.
 */
using System.Text;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;

namespace MellaZa.Tests
{
    public class BlobTests
    {
        static async Task<BlobContainerClient> Container() => AzureBlobs.GetBlobContainer(await WebAPI.Common.GetBlobConnectionString(), Email.GetContainerName());

        [Fact]
        public async Task Blobs_are_uploaded_listed_read_and_deleted()
        {
            var container = await Container();
            string prefix = Unique.Name("blob-").ToLowerInvariant();
            string url = AzureBlobs.UploadBinaryFile(container, prefix + "-a.bin", new byte[] { 1, 2, 3 });
            // A successful upload returns the blob URL, which is the container URI, then "/", then
            // the name.
            Assert.Equal(container.Uri + "/" + prefix + "-a.bin", url);
            Assert.NotEmpty(AzureBlobs.UploadTextFile(container, prefix + "-b.txt", "héllo wörld"));

            Assert.Equal(new[] { prefix + "-a.bin", prefix + "-b.txt" }, AzureBlobs.GetBlobs(container, prefix));
            // With false, the async listing gives full URLs in place of names, in the same order.
            Assert.Equal(new[] { url, container.Uri + "/" + prefix + "-b.txt" }, await AzureBlobs.GetBlobsAsync(container, prefix, false));
            Assert.True(AzureBlobs.BlobExists(container, prefix + "-a.bin"));
            // The name is given with a leading folder path, and the blob must still be found by
            // its file name alone.
            Assert.Equal(new byte[] { 1, 2, 3 }, AzureBlobs.GetBlobAsBinary(container, "some/folder/" + prefix + "-a.bin"));
            Assert.Equal("héllo wörld", AzureBlobs.GetBlobAsText(container, prefix + "-b.txt"));

            var lease = container.GetBlobClient(prefix + "-a.bin").GetBlobLeaseClient();
            lease.Acquire(TimeSpan.FromSeconds(15));
            // While another client holds the lease, the write fails with an empty string and the
            // content stays 1, 2, 3.
            Assert.Equal("", AzureBlobs.UploadBinaryFile(container, prefix + "-a.bin", new byte[] { 9 }));
            lease.Release();
            Assert.Equal(new byte[] { 1, 2, 3 }, AzureBlobs.GetBlobAsBinary(container, prefix + "-a.bin"));

            Assert.True(AzureBlobs.DeleteBlob(container, prefix + "-a.bin"));
            Assert.True(await AzureBlobs.DeleteBlobAsync(container, prefix + "-b.txt"));
            // A second delete of the same blob reports false, and reads of it then give an empty
            // array and an empty string.
            Assert.False(AzureBlobs.DeleteBlob(container, prefix + "-b.txt"));
            Assert.Empty(AzureBlobs.GetBlobAsBinary(container, prefix + "-b.txt"));
            Assert.Equal("", AzureBlobs.GetBlobAsText(container, prefix + "-b.txt"));
        }

        [Fact]
        public async Task Transfers_report_progress_to_completion_and_missing_files_report_failure()
        {
            var container = await Container();
            string name = Unique.Name("xfer-").ToLowerInvariant() + ".bin";
            // The payload is 3 MiB plus 100 bytes, 3,145,828 bytes in all.
            byte[] payload = Encoding.ASCII.GetBytes(new string('x', 3 * 1024 * 1024 + 100));
            var reports = new List<(int, bool)>();
            AzureBlobs.BlobTransferCallbackParams last = null;
            // The lock guards the report list, because reports may come from more than one thread.
            AzureBlobs.BlobTransferCallbackDelegate callback = p => { lock (reports) { reports.Add((p.PercentageDone, p.Completed)); last = p; } };

            // The value "state" is handed back in each report's Data.
            string url = await AzureBlobs.UploadBinaryFile(container, "local.bin", new MemoryStream(payload), name, "state", callback);
            Assert.Equal(container.Uri + "/" + name, url);
            Assert.Equal((100, true), reports.Last());
            // Exactly one report is marked completed: the last one, at 100 percent.
            Assert.Single(reports, r => r.Item2);
            Assert.Equal(((object)"state", (long)payload.Length, false), (last.Data, last.FileSize, last.Error));

            string target = Path.Combine(Path.GetTempPath(), name);
            reports.Clear();
            Assert.True(await AzureBlobs.DownloadBinaryFile(container, name, target, callback, CancellationToken.None));
            Assert.Equal(payload, File.ReadAllBytes(target));
            Assert.Equal((100, true), reports.Last());
            File.Delete(target);

            reports.Clear();
            // A missing blob gives false and a last report with Error set. Without a callback the
            // result is still false, and no file is left at the target.
            Assert.False(await AzureBlobs.DownloadBinaryFile(container, name + ".missing", target, callback, CancellationToken.None));
            Assert.True(last.Error);
            Assert.False(await AzureBlobs.DownloadBinaryFile(container, name + ".missing", target, null, CancellationToken.None));
            Assert.False(File.Exists(target));
            Assert.Equal("", await AzureBlobs.UploadBinaryFile(container, "/no/such/file.bin", null, name, null, callback));
            // The failed upload under the same name left the earlier blob whole.
            Assert.Equal(payload.Length, AzureBlobs.GetBlobAsBinary(container, name).Length);
        }

        [Fact]
        public async Task A_file_upload_calls_back_with_the_bytes_sent()
        {
            var container = await Container();
            string source = Path.GetTempFileName();
            File.WriteAllBytes(source, new byte[5000]);
            string name = Unique.Name("file-").ToLowerInvariant() + ".bin";
            // Reports arrive on the thread pool and share one state object, so the completing
            // report is copied when it is seen.
            var done = new TaskCompletionSource<(long, int, object, string)>();

            // Completion is awaited through the callback after UploadFile returns, for up to 30
            // seconds.
            Assert.True(new AzureBlobs().UploadFile(container, source, name, p => { if (p.Complete) done.TrySetResult((p.CurrentBytes, p.PercentageComplete, p.State, p.FileURL)); }, "state"));

            Assert.Equal((5000L, 100, (object)"state", container.Uri + "/" + name), await done.Task.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.Equal(5000, AzureBlobs.GetBlobAsBinary(container, name).Length);
            // A container that does not exist makes UploadFile return false.
            Assert.False(new AzureBlobs().UploadFile(AzureBlobs.GetBlobContainer(await WebAPI.Common.GetBlobConnectionString(), "no-such-container"), source, name, null));
            File.Delete(source);
        }

        [Fact]
        public void Progress_is_a_rounded_percentage_and_completion_is_reported_once()
        {
            var calls = new List<(int, bool)>();
            var state = new AzureBlobs.BlobTransferCallbackParams { FileSize = 10_485_760, Error = true };
            var progress = new AzureBlobs.BlobProgress(state, p => calls.Add((p.PercentageDone, p.Completed)));
            // Building a BlobProgress clears an Error flag already set on the state it is given.
            Assert.False(state.Error);

            // 3,145,728 of 10,485,760 bytes is 30 percent. The first full-size report gives 100
            // and completed, and the repeated full report adds no call.
            progress.Report(3_145_728);
            progress.Report(10_485_760);
            progress.Report(10_485_760);
            Assert.Equal(new[] { (30, false), (100, true) }, calls);
            // SizeTransferreed holds the last byte count reported.
            Assert.Equal(10_485_760, state.SizeTransferreed);

            var unknown = new AzureBlobs.BlobTransferCallbackParams { SourceFilename = "/no/such/file" };
            // With no FileSize and a source file that does not exist, a report sets Error; a null
            // callback does not stop it.
            new AzureBlobs.BlobProgress(unknown, null).Report(10);
            Assert.True(unknown.Error);
        }
    }
}
