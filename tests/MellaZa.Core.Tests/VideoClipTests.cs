/*
 * Tests for video clip storage: uploading clip files and index files, listing them per serial, and
 * parsing a clip's details. An index file name carries the serial, the user name, a state, the
 * start time and the duration in seconds. Its contents are either lines in a fixed order or JSON.
 * Both the name and the contents are read through ClipItem, which lowercases the name parts, marks
 * recording or unknown states as in progress, and leaves the contents unread while a clip is in
 * progress.
 */
using MellaZa.Video;
using static MellaZa.Video.VideoClipStorage;

namespace MellaZa.Tests
{
    public class VideoClipTests
    {
        /// <summary>
        /// Builds index names in the same underscore-separated layout that ClipItem parses, with
        /// the start time written in the shared file date format.
        /// </summary>
        static string IndexName(string serial, string state, DateTime start, int seconds) =>
            $"clips_{serial.ToLowerInvariant()}_alice_{state}_{start.ToString(WebAPI.Common.DATETIME_FILE_FORMAT)}_{seconds}.txt";

        [Fact]
        public async Task Clip_indexes_in_both_formats_are_uploaded_listed_and_parsed()
        {
            string serial = Unique.Name("CLIP-");
            var start = new DateTime(2024, 3, 5, 14, 7, 9, 123);
            string lines = IndexName(serial, "clipready", start, 30);
            string json = IndexName(serial, "clipready", start.AddMinutes(1), 45);
            string recording = IndexName(serial, "recording", start.AddMinutes(2), 0);
            Assert.NotEmpty(UploadTextFile(lines, "3\nGate\nhttps://media.example/c1.mp4\nhttps://media.example/c1.jpg\nyard\n12 MB"));
            Assert.NotEmpty(await UploadAsync("{\"CameraID\":4,\"CameraName\":\"Door\",\"URL\":\"https://media.example/c2.mp4\",\"GroupName\":\"porch\",\"ClipSize\":\"5 MB\"}", json));
            // An index in the "recording" state; its one-byte content is never parsed because the
            // clip is still in progress.
            Assert.NotEmpty(Upload(new byte[] { 0x31 }, recording));
            // The first line is not a number, so this index is left out of the parsed list below
            // but still counted among the URLs.
            Assert.NotEmpty(UploadTextFile(IndexName(serial, "clipready", start.AddMinutes(3), 5), "three\nGate\nu\ni"));

            var clips = GetClipIndexes(serial).OrderBy(c => c.StartTime).ToList();

            Assert.Equal(3, clips.Count);
            // Four lines are required and the sixth holds the size; "Size : " is put in front of
            // its text.
            Assert.Equal((serial.ToLowerInvariant(), "alice", start, 30, 3, "Gate", "yard", "Size : 12 MB"), (clips[0].Serialnumber, clips[0].Username, clips[0].StartTime, clips[0].Duration, clips[0].CameraID, clips[0].CameraName, clips[0].GroupName, clips[0].ClipSize));
            Assert.Equal(("https://media.example/c1.mp4", "https://media.example/c1.jpg"), (clips[0].URL, clips[0].ImageURL));
            Assert.Equal((4, "Door", "porch", "Size : 5 MB", 45, json), (clips[1].CameraID, clips[1].CameraName, clips[1].GroupName, clips[1].ClipSize, clips[1].Duration, clips[1].Filename));
            Assert.True(clips[2].InProgress);
            // The in-progress clip was not read, so its camera ID keeps the value -1.
            Assert.Equal(-1, clips[2].CameraID);
            // Group names come out one per parsed clip in upload order, and the in-progress clip
            // contributes null.
            Assert.Equal(new[] { "yard", "porch", null }, await GetGroupNamesAsync(serial));
            // URLs are listed for all four uploaded index files, even those that did not parse.
            Assert.Equal(4, GetClipIndexesUrl(serial).Count);
            Assert.Contains(GetAllClipIndexesUrl(), u => u.EndsWith("/" + lines));
            Assert.StartsWith("3\nGate", GetClipIndexContents(lines));
        }

        [Fact]
        public async Task Clip_files_are_checked_moved_and_deleted()
        {
            string name = Unique.Name("clip-").ToLowerInvariant() + ".mp4";
            string source = Path.GetTempFileName();
            File.WriteAllBytes(source, new byte[2048]);
            var reports = new List<bool>();

            // The progress callback reports completion once here and once for the download below,
            // giving the count of two.
            Assert.EndsWith("/" + name, UploadFile(source, name, null, p => reports.Add(p.Completed)));
            // Only the last path segment of the address is used, so an unrelated host and path
            // still find the clip.
            Assert.True(ClipExists("https://any.example/path/" + name));
            Assert.True(await FileExistsAsync(name));
            Assert.True(IsAzureAvaliable());
            Assert.True(await IsAzureAvaliableAsync());

            string target = source + ".down";
            Assert.True(DownloadFile(name, target, null, p => reports.Add(p.Completed)));
            Assert.Equal(2048, new FileInfo(target).Length);
            Assert.Equal(2, reports.Count(c => c));

            Assert.True(DeleteClip(name));
            Assert.False(ClipExists(name));
            Assert.False(FileExists(name));
            Assert.False(ClipExists(""));
            File.Delete(source);
            File.Delete(target);
        }

        [Fact]
        public void File_names_give_identity_state_time_and_duration()
        {
            // Upper-case parts of the name are lowercased, and "ClipReady" counts as a finished
            // clip.
            var ready = new ClipItem("https://x.example/c/CLIPS_SN9_Bob_ClipReady_2024-03-05-14-07-09-123_30.txt");
            Assert.Equal(("sn9", "bob", false, new DateTime(2024, 3, 5, 14, 7, 9, 123), 30), (ready.Serialnumber, ready.Username, ready.InProgress, ready.StartTime, ready.Duration));

            var bad = new ClipItem("clips_sn9_bob_partial_2024-13-45_30.txt");
            // An unknown state counts as in progress, and an invalid date leaves both the start
            // time and the duration unset.
            Assert.Equal(("sn9", true, default(DateTime), 0), (bad.Serialnumber, bad.InProgress, bad.StartTime, bad.Duration));
            // Too few name parts: nothing is filled in.
            Assert.Null(new ClipItem("clips_sn9_bob.txt").Serialnumber);
        }

        [Fact]
        public void Line_indexes_need_four_lines_and_fill_the_optional_ones()
        {
            var short_index = new ClipItem("clips_sn9_bob_clipready_2024-03-05-14-07-09-123_30.txt");
            // Three lines are fewer than the four required, so the clip is marked in progress.
            short_index.ParseFileContents("1\nCam\nhttps://x.example/c.mp4");
            Assert.True(short_index.InProgress);

            var full = new ClipItem("clips_sn9_bob_clipready_2024-03-05-14-07-09-123_30.txt");
            // A whitespace image line becomes empty, a blank size line becomes "n/a", and line
            // nine gives the camera number.
            full.ParseFileContents("2\nCam\nhttps://x.example/c.mp4\n \ngroup\n\nkey\nnote\n7\nhttps://x.example/c.srt");
            Assert.Equal((2, 7, "", "Size : n/a", "key", "note", "https://x.example/c.srt"), (full.CameraID, full.CameraNumber, full.ImageURL, full.ClipSize, full.MachineKey, full.Notes, full.SubtitleFileURL));

            var four = new ClipItem("clips_sn9_bob_clipready_2024-03-05-14-07-09-123_30.txt");
            four.ParseFileContents("5\nCam\nu\ni");
            // Without a ninth line the camera number falls back to the camera ID, and the missing
            // group and size stay null.
            Assert.Equal((5, null, null), (four.CameraNumber, four.GroupName, four.ClipSize));
        }

        [Fact]
        public void Json_indexes_keep_the_file_name_fields_and_in_progress_clips_are_not_read()
        {
            var clip = new ClipItem("clips_sn9_bob_clipready_2024-03-05-14-07-09-123_30.txt");
            var read = clip.FromContentJSON("{\"Serialnumber\":\"other\",\"Duration\":99,\"CameraName\":\"Lobby\"}");
            // Serial and duration keep the values from the file name even though the JSON supplies
            // different ones.
            Assert.Equal(("sn9", 30, "Lobby", "Size : n/a"), (read.Serialnumber, read.Duration, read.CameraName, read.ClipSize));
            Assert.Null(clip.FromContentJSON("not json"));

            var busy = new ClipItem("clips_sn9_bob_recording_2024-03-05-14-07-09-123_30.txt");
            // In-progress clips return the same instance without reading the JSON, so CameraName
            // stays null.
            Assert.Same(busy, busy.FromContentJSON("{\"CameraName\":\"Lobby\"}"));
            Assert.Null(busy.CameraName);
        }
    }
}
