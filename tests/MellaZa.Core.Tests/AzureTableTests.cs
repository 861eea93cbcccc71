/*
 * Exercises the AzureTable row helpers against the general storage table. Each test writes into
 * its own partition, so its listings hold only its own rows. The checks cover replacement on a
 * repeated key, reads through three getters, deletion one row at a time and by age, and the text
 * layout of basic device rows.
 */
using Azure.Data.Tables;
using static MellaZa.AzureTable;

namespace MellaZa.Tests
{
    public class AzureTableTests
    {
        /// <summary>
        /// This is the general storage table, one of the tables the local services program creates
        /// at start, so no test has to create it.
        /// </summary>
        static async Task<TableClient> Client() => CreateAzureTableClient(await WebAPI.Common.GetTableConnectionString(), SafeGuard.Core.Utilities.WebAPI.TableStorage.GetTableName());

        [Fact]
        public async Task Rows_are_written_read_listed_and_deleted()
        {
            var client = await Client();
            string partition = Unique.Name("part-");
            Assert.NotNull(await InsertOrUpdateEntityAsync(client, new SafeGuardSettingsEntity(partition, "a", "one")));
            Assert.NotNull(await InsertOrUpdateEntityAsync(client, new SafeGuardSettingsEntity(partition, "b", "two")));
            // Key "a" is written again, so its row is replaced: "a" reads "three" and the listing
            // still holds only two rows.
            Assert.NotNull(await InsertOrUpdateEntityAsync(client, new SafeGuardSettingsEntity(partition, "a", "three")));

            Assert.Equal("three", GetEntity(client, partition, "a").Data);
            Assert.Equal("two", (await GetEntityAsync(client, partition, "b")).Data);
            Assert.Equal("two", (await GetEntityAsyncOLD(client, partition, "b")).Data);
            Assert.Equal(new[] { "a", "b" }, GetAllRows(client, partition).Select(e => e.RowKey).OrderBy(k => k));

            // Deletion goes by partition and row key alone; the entity's Data is null here.
            Assert.True(await DeleteEntityAsync(client, new SafeGuardSettingsEntity(partition, "a", null)));
            Assert.True(await DeleteEntity(client, partition, "b"));
            Assert.Empty(GetAllRows(client, partition));
        }

        [Fact]
        public async Task Missing_rows_and_failed_calls_give_null_false_or_empty()
        {
            var client = await Client();
            string partition = Unique.Name("part-");
            Assert.Null(GetEntity(client, partition, "none"));
            Assert.Null(await GetEntityAsync(client, partition, "none"));
            Assert.Null(await GetEntityAsyncOLD(client, partition, "none"));
            Assert.False(await DeleteEntity(client, partition, "none"));
            // A null client counts as a failed call and gives null instead of throwing.
            Assert.Null(await InsertOrUpdateEntityAsync(null, new SafeGuardSettingsEntity(partition, "a", "x")));
            // Pointing the client at a table name that was never created makes the listing come
            // back empty rather than fail.
            Assert.Empty(GetAllRows(CreateAzureTableClient(await WebAPI.Common.GetTableConnectionString(), "NoSuchTable" + partition.Substring(5)), partition));
        }

        [Fact]
        public async Task Rows_older_than_the_age_are_deleted()
        {
            var client = await Client();
            string partition = Unique.Name("part-");
            await InsertOrUpdateEntityAsync(client, new SafeGuardSettingsEntity(partition, "a", "1"));
            await InsertOrUpdateEntityAsync(client, new SafeGuardSettingsEntity(partition, "b", "2"));
            // The pause puts both rows' timestamps strictly before the zero-age cutoff used below.
            await Task.Delay(50);

            Assert.Equal(0, await DeleteEntitiesOlderThan(client, partition, TimeSpan.FromDays(1)));
            // An empty partition name deletes nothing, even with a zero age.
            Assert.Equal(0, await DeleteEntitiesOlderThan(client, "", TimeSpan.Zero));
            Assert.Equal(2, GetAllRows(client, partition).Count);
            Assert.Equal(2, await DeleteEntitiesOlderThan(client, partition, TimeSpan.Zero));
            Assert.Empty(GetAllRows(client, partition));
        }

        [Fact]
        public void Basic_device_rows_hold_ip_and_port_as_text()
        {
            var row = new BasicDeviceInformation { IP = "198.51.100.5", Port = "81", Data = "SN-1" }.ToEntity();
            Assert.Equal(("device_updates", "SN-1", "198.51.100.5,81"), (row.PartitionKey, row.RowKey, row.Data));

            row.Timestamp = new DateTimeOffset(2024, 3, 5, 15, 7, 0, TimeSpan.Zero);
            var read = new BasicDeviceInformation(row);
            Assert.Equal(("198.51.100.5", "81"), (read.IP, read.Port));
            // When the row is read back, Data becomes the row's timestamp in local time; where
            // local time is UTC this reads "Mar 05 2024 3:07 PM".
            Assert.Equal(row.Timestamp.Value.LocalDateTime.ToString("MMM dd yyyy h:mm tt"), read.Data);
            // With no comma between IP and port in the stored text, IP stays null.
            Assert.Null(new BasicDeviceInformation(new SafeGuardSettingsEntity("device_updates", "SN-1", "198.51.100.5")).IP);
        }
    }
}
