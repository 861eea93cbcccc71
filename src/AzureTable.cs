/*
 * Maps several record types to and from Azure Table Storage rows, and wraps the table calls used
 * to read, write and delete them. Each record class implements ITableEntityConverter. ToEntity
 * serializes the object into the Data column of a SafeGuardSettingsEntity under a fixed partition
 * key and a row key taken from the record; BasicDeviceInformation stores an "IP,Port" string
 * instead. FromEntity reverses that, and GetTableName names the table the row belongs in. The
 * static helpers take a TableClient from CreateAzureTableClient and move SafeGuardSettingsEntity
 * rows through it. All of them except DeleteEntitiesOlderThan turn failures into null, false or
 * empty results instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Security.Principal;
using Newtonsoft.Json;
using Azure;
using Azure.Data.Tables;
using Azure.Data.Tables.Models;
using System.Net.Mail;
using SafeGuard.Core.Utilities.Logging;
namespace MellaZa
{
    public static class AzureTable
    {
#region DNSRecord
        /// <summary>
        /// Stored as one row per device in the dnsrecords partition. The row key is SerialNumber
        /// exactly as given, not trimmed or upper-cased, unlike DeviceInformation, and every
        /// property is serialized into the Data JSON.
        /// </summary>
        public class DNSRecord : ITableEntityConverter
        {
            public string SerialNumber { get; set; }
            public string SubDomain { get; set; }
            public string RootDomain { get; set; }
            public string AuthenticationToken { get; set; }
            public string UpdateURL { get; set; }
            public string Result { get; set; }
            public string Message { get; set; }
            public string CurrentIPAddress { get; set; }
            public string LastIPChangeTime { get; set; }
            public string LastQueryTime { get; set; }
            public DNSRecord() { }
            public DNSRecord(SafeGuardSettingsEntity entity) { FromEntity(entity); }
            public void FromEntity(SafeGuardSettingsEntity entity)
            {
                // Expects a non-null entity. An empty Data leaves every property at its current
                // value, so a freshly constructed record stays all null.
                if (!string.IsNullOrEmpty(entity.Data))
                {
                    // Deserializes into a temporary record and copies each field onto this
                    // instance, which is how the constructor overload fills itself. A property
                    // added to the class must also be copied here to survive a read.
                    DNSRecord record = JsonConvert.DeserializeObject<DNSRecord>(entity.Data);
                    this.SerialNumber = record.SerialNumber;
                    this.SubDomain = record.SubDomain;
                    this.RootDomain = record.RootDomain;
                    this.AuthenticationToken = record.AuthenticationToken;
                    this.UpdateURL = record.UpdateURL;
                    this.Result = record.Result;
                    this.Message = record.Message;
                    this.CurrentIPAddress = record.CurrentIPAddress;
                    this.LastIPChangeTime = record.LastIPChangeTime;
                    this.LastQueryTime = record.LastQueryTime;
                }
            }
            public SafeGuardSettingsEntity ToEntity()
            {
                // The whole object goes into Data as JSON, and a null SerialNumber gives a null
                // row key.
                SafeGuardSettingsEntity entity = new SafeGuardSettingsEntity("dnsrecords", this.SerialNumber, JsonConvert.SerializeObject(this));
                return entity;
            }
            /// <summary>
            /// Shares the SGDynDns table with DyDNSSettings; the two are told apart only by
            /// partition key.
            /// </summary>
            public string GetTableName() { return "SGDynDns"; }
        }
#endregion
#region DyDNSSettings
        /// <summary>
        /// Holds one settings object for the whole table. ToEntity always writes partition
        /// system_settings and row settings, so each save targets the same row.
        /// </summary>
        public class DyDNSSettings : ITableEntityConverter
        {
            public string RootDomain { get; set; }
            public string Username { get; set; }
            public string AuthenticationToken { get; set; }
            public string UpdateURL { get; set; }
            public string UpdateFrequency { get; set; }
            public DyDNSSettings() { }
            public DyDNSSettings(SafeGuardSettingsEntity entity) { FromEntity(entity); }
            public void FromEntity(SafeGuardSettingsEntity entity)
            {
                // Same precondition as DNSRecord.FromEntity: the entity must not be null, and an
                // empty Data changes nothing.
                if (!string.IsNullOrEmpty(entity.Data))
                {
                    DyDNSSettings settings = JsonConvert.DeserializeObject<DyDNSSettings>(entity.Data);
                    this.RootDomain = settings.RootDomain;
                    this.Username = settings.Username;
                    this.AuthenticationToken = settings.AuthenticationToken;
                    this.UpdateURL = settings.UpdateURL;
                    this.UpdateFrequency = settings.UpdateFrequency;
                }
            }
            public SafeGuardSettingsEntity ToEntity()
            {
                SafeGuardSettingsEntity entity = new SafeGuardSettingsEntity("system_settings", "settings", JsonConvert.SerializeObject(this));
                return entity;
            }
            public string GetTableName() { return "SGDynDns"; }
        }
#endregion
#region DeviceData Verbose
        /// <summary>
        /// Verbose per-device status stored in the device_updates partition of
        /// SafeGuardDeviceVerbose. The whole object, including the Data dictionary, is serialized
        /// as JSON into the Data column.
        /// </summary>
        public class DeviceInformation : ITableEntityConverter
        {
            public int ID { get; set; }
            public bool Success { get; set; }
            public string ErrorMessage { get; set; }

            public string SerialNumber { get; set; }
            public string InternalIP { get; set; }
            public string ExternalIP { get; set; }
            public string Port { get; set; }
            public string Version { get; set; }
            public string LastUpdateTime { get; set; }
            public int MaximumCamerasSupported { get; set; }
            public string MachineKey { get; set; }
            public Dictionary<string,string> Data { get; set; }


            /// <summary>
            /// Parses LastUpdateTime, which may carry its own UTC offset, and converts it to this
            /// machine's local time zone. A null or unparseable string returns new DateTime(),
            /// which is DateTime.MinValue.
            /// </summary>
            public DateTime LastUpdateLocalTime()
            {
                DateTime d;
                d = new DateTime();
                DateTimeOffset dto;
                if (DateTimeOffset.TryParse(this.LastUpdateTime, out dto))
                {
                    d = dto.LocalDateTime;
                }
                return d;
            }
            public DeviceInformation() { }
            public DeviceInformation(SafeGuardSettingsEntity entity) { FromEntity(entity); }
            public static string GetErrorPrefix() { return "[ERROR] "; }
            public void FromEntity(SafeGuardSettingsEntity entity)
            {
                if (entity != null)
                {
                    // Unlike DNSRecord, a null entity is tolerated and leaves this object
                    // untouched. Data holding the JSON literal null deserializes to null and is
                    // likewise ignored.
                    DeviceInformation data = JsonConvert.DeserializeObject<DeviceInformation>(entity.Data);
                    if (data != null)
                    {
                        this.ID = data.ID;
                        this.Success = data.Success;
                        this.ErrorMessage = data.ErrorMessage;
                        this.SerialNumber = data.SerialNumber;
                        this.ExternalIP = data.ExternalIP;
                        this.InternalIP = data.InternalIP;
                        this.Port = data.Port;
                        this.Version = data.Version;
                        this.LastUpdateTime = data.LastUpdateTime;
                        this.MachineKey = data.MachineKey;
                        this.MaximumCamerasSupported = data.MaximumCamerasSupported;
                        this.Data = data.Data; 
                    }
                }
            }
            public SafeGuardSettingsEntity ToEntity()
            {
                SafeGuardSettingsEntity entity = null;
                // The row key is the serial number trimmed and upper-cased, so " ab12 " and "AB12"
                // land on the same row, and lookups must normalize the serial the same way. A null
                // or empty serial gives an empty row key.
                entity = new SafeGuardSettingsEntity("device_updates", !string.IsNullOrEmpty(this.SerialNumber) ? this.SerialNumber.Trim().ToUpper() : "", JsonConvert.SerializeObject(this));
                return entity;
            }
            public string GetTableName() { return "SafeGuardDeviceVerbose"; }
        }
#endregion
#region DeviceData Basic
        /// <summary>
        /// Compact per-device record: the row key carries the value held in Data, and the Data
        /// column carries only "IP,Port".
        /// </summary>
        public class BasicDeviceInformation : ITableEntityConverter
        {
            public string IP { get; set; }
            public string Port { get; set; }
            public string Data { get; set; }
            public BasicDeviceInformation() { }
            public BasicDeviceInformation(SafeGuardSettingsEntity entity) { FromEntity(entity); }
            public static string GetErrorPrefix() { return "[ERROR] "; }
            public void FromEntity(SafeGuardSettingsEntity entity)
            {
                // Reading and writing use Data differently. ToEntity takes Data as the row key,
                // but here Data is filled with the row's Timestamp in local time using the pattern
                // MMM dd yyyy h:mm tt. The entity must not be null.
                if (!string.IsNullOrEmpty(entity.Data))
                {
                    // RemoveEmptyEntries drops blank parts, so "x,,80" still yields IP x and Port
                    // 80. Fewer than two parts leaves IP, Port and Data unset, and parts after the
                    // second are ignored.
                    string[] ip_port = entity.Data.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    if (ip_port.Length >= 2)
                    {
                        this.IP = ip_port[0];
                        this.Port = ip_port[1];
                        // A row without a Timestamp shows DateTime.MinValue in the same format
                        // instead of failing.
                        this.Data = (entity.Timestamp == null) ? new DateTime().ToString("MMM dd yyyy h:mm tt") : entity.Timestamp.Value.LocalDateTime.ToString("MMM dd yyyy h:mm tt");
                    }
                }
            }
            public string GetTableName() { return "SafeGuardDeviceBasic"; }
            public SafeGuardSettingsEntity ToEntity()
            {
                // The partition name matches DeviceInformation's device_updates, but the row lives
                // in a different table, SafeGuardDeviceBasic.
                SafeGuardSettingsEntity entity = new SafeGuardSettingsEntity("device_updates", this.Data, this.IP + "," + this.Port);
                return entity;
            }
        }
#endregion    
#region DeviceCommands
        // Stored in device_commands partition in SafeGuardDeviceCommands table
        public class DeviceCommand : ITableEntityConverter
        {

            public string SerialNumber { get; set; }
            public string Command { get; set; }
            public string CommandData { get; set; }
            public bool Stale { get; set; }
            public string ErrorMessage { get; set; }
            public bool Success { get; set; }

            /// <summary>
            /// Starts a new command as not yet successful with an empty error message. The entity
            /// constructor does not run this, so a command read from a row begins with ErrorMessage
            /// null.
            /// </summary>
            public DeviceCommand() 
            { 
                this.ErrorMessage = string.Empty;
                this.Success = false;
            }
            public DeviceCommand(SafeGuardSettingsEntity entity) { FromEntity(entity); }
            public void FromEntity(SafeGuardSettingsEntity entity)
            {
                if (entity != null)
                {
                    // Only SerialNumber, Command, Stale and CommandData are copied. ErrorMessage
                    // and Success are written by ToEntity but keep their current values when a row
                    // is read.
                    DeviceCommand data = JsonConvert.DeserializeObject<DeviceCommand>(entity.Data);
                    if (data != null)
                    {
                        this.SerialNumber = data.SerialNumber;
                        this.Command = data.Command;
                        this.Stale = data.Stale;
                        this.CommandData = data.CommandData;
                    }
                }
            }
            public string GetTableName() { return "SafeGuardDeviceCommands"; }
            public SafeGuardSettingsEntity ToEntity()
            {
                // The row key is normalized as in DeviceInformation: trimmed, upper-cased, and
                // empty when the serial is missing. That makes one command row per device, and
                // upserting a new command for the same serial replaces that row's Data.
                SafeGuardSettingsEntity entity = new SafeGuardSettingsEntity("device_commands", !string.IsNullOrEmpty(this.SerialNumber) ? this.SerialNumber.Trim().ToUpper() : "", JsonConvert.SerializeObject(this));
                return entity;
            }
        }
#endregion
#region common functions
        /// <summary>
        /// The single row shape used by every table here: the key columns, Timestamp and ETag that
        /// ITableEntity requires, plus one string column Data holding the payload. The
        /// parameterless constructor lets the SDK create instances when reading rows.
        /// </summary>
        public class SafeGuardSettingsEntity : ITableEntity
        {
            public SafeGuardSettingsEntity() { }
            public SafeGuardSettingsEntity(string partition_key, string key, string data)
            {
                PartitionKey = partition_key;
                RowKey = key;
                Data = data;
            }      
            public string Data { get; set; }
            public string PartitionKey { get; set; }
            public string RowKey { get; set; }
            public DateTimeOffset? Timestamp { get; set; }
            public ETag ETag { get; set; }
        }
        /// <summary>
        /// Shared by the record classes, so any of them can be turned into a row and tied to its
        /// table through the same three calls.
        /// </summary>
        public interface ITableEntityConverter
        {
            void FromEntity(SafeGuardSettingsEntity entity);
            SafeGuardSettingsEntity ToEntity();
            string GetTableName();
        }
        /// <summary>
        /// Returns the name of the setting that holds the table connection string, not the
        /// connection string itself.
        /// </summary>
        public static string GetTableAccountConnectionStringKey() { return "TABLE_CONNECTION_STRING"; }
        /// <summary>
        /// Constructing the client sends no request and does not create the table.
        /// </summary>
        public static TableClient CreateAzureTableClient(string connection_string, string table_name)
        {
            TableClient tableClient = new TableClient(connection_string, table_name);
            return tableClient;
        }
        public static List<SafeGuardSettingsEntity> GetAllRows(TableClient client, string partition)
        {
            List<SafeGuardSettingsEntity> entities = new List<SafeGuardSettingsEntity>();
            try
            {
                // CreateQueryFilter quotes and escapes the interpolated partition as an OData
                // string literal. The Pageable fetches further pages while the foreach runs, which
                // is why the enumeration sits inside the try.
                Pageable<SafeGuardSettingsEntity> response = client.Query<SafeGuardSettingsEntity>(filter: TableClient.CreateQueryFilter($"PartitionKey eq {partition}"));
                foreach (SafeGuardSettingsEntity entity in response)
                {
                    entities.Add(entity);
                }
            }
            catch (Exception)
            {
            }
            // Any failure is swallowed, including one after some pages were read, so the list may
            // be empty or partial and the caller cannot tell which.
            return entities;
        }
        // primary key = row key, partition key = partition
        public static SafeGuardSettingsEntity GetEntity(TableClient client, string partitionKey, string rowKey, ILogger? logger = null)
        {
            SafeGuardSettingsEntity? entity = null;
            try
            {
                // A missing row makes GetEntity throw RequestFailedException with status 404,
                // which lands in the catch. Not-found and real errors both return null, differing
                // only in the log entry when a logger is given.
                Response<SafeGuardSettingsEntity> response_entity = client.GetEntity<SafeGuardSettingsEntity>(partitionKey, rowKey);
                if (response_entity != null && response_entity.Value != null)
                { 
                    entity = response_entity.Value;
                }
            }
            catch (Exception ex)
            {
                logger?.Write(SafeGuard.Core.Utilities.Logging.Loglevel.Medium, "AzureTable", "GetEntity", ex.Message);
            }
            return entity;
        }
        /// <summary>
        /// Same lookup as GetEntity but awaited. A missing row is reported through the catch, so
        /// every not-found writes two Medium log entries, the keys and then the message, when a
        /// logger is supplied.
        /// </summary>
        public static async Task<SafeGuardSettingsEntity> GetEntityAsyncOLD(TableClient client, string partitionKey, string rowKey, ILogger? logger = null)
        {
            SafeGuardSettingsEntity? entity = null;
            try
            {
                Response<SafeGuardSettingsEntity> response_entity = await client.GetEntityAsync<SafeGuardSettingsEntity>(partitionKey, rowKey); // throws 404 exception if not found
                if (response_entity != null && response_entity.Value != null)
                {
                    entity = response_entity.Value;
                }

            }
            catch (Exception ex)
            {
                // Empty or null keys are written as "null" so the log line always shows both
                // positions.
                logger?.Write(SafeGuard.Core.Utilities.Logging.Loglevel.Medium, "AzureTable", "GetEntityAsync", "Error, partitionkey:" + (!string.IsNullOrEmpty(partitionKey) ? partitionKey : "null") + ", rowkey:" +(!string.IsNullOrEmpty(rowKey) ? rowKey : "null"));
                logger?.Write(SafeGuard.Core.Utilities.Logging.Loglevel.Medium, "AzureTable", "GetEntityAsync", ex.Message);
            }
            return entity;
        }
        public static async Task<SafeGuardSettingsEntity?> GetEntityAsync(TableClient client, string partitionKey, string rowKey, ILogger? logger = null)
        {
            SafeGuardSettingsEntity? entity = null;
            try
            {
                // GetEntityIfExistsAsync reports a missing row through HasValue instead of
                // throwing. A not-found therefore returns null without logging, and only real
                // failures reach the catch.
                NullableResponse<SafeGuardSettingsEntity> response_entity = await client.GetEntityIfExistsAsync<SafeGuardSettingsEntity>(partitionKey, rowKey);
                // see https://github.com/Azure/azure-sdk-for-net/blob/main/sdk/tables/Azure.Data.Tables/samples/Sample01_HelloWorld.Async.cs#L473
                if (response_entity.HasValue && response_entity.Value != null)
                {
                    entity = response_entity.Value; 
                }
               
            }
            catch (Exception ex)
            {
                logger?.Write(SafeGuard.Core.Utilities.Logging.Loglevel.Medium, "AzureTable", "GetEntityAsync", "Error, partitionkey:" + (!string.IsNullOrEmpty(partitionKey) ? partitionKey : "null") + ", rowkey:" + (!string.IsNullOrEmpty(rowKey) ? rowKey : "null"));
                logger?.Write(SafeGuard.Core.Utilities.Logging.Loglevel.Medium, "AzureTable", "GetEntityAsync", ex.Message);
            }
            return entity;
        }
        /// <summary>
        /// Returns the same entity object it was given on success. It returns null when client or
        /// entity is null, when the response reports an error, or when the call throws; the
        /// exception itself is discarded.
        /// </summary>
        public static async Task<SafeGuardSettingsEntity> InsertOrUpdateEntityAsync(TableClient client, SafeGuardSettingsEntity entity)
        {
            SafeGuardSettingsEntity? insertedEntity = null;
            if (client != null && entity != null)
            {
                try
                {
                    // Merge mode keeps any columns on an existing row that this entity lacks and
                    // overwrites Data; with no existing row it inserts.
                    Response r = await client.UpsertEntityAsync<SafeGuardSettingsEntity>(entity, TableUpdateMode.Merge);
                    if (r != null && r.IsError == false)
                    {
                        insertedEntity = entity;
                    }
                }
                catch (Exception)
                {
                    insertedEntity = null;
                }
            }
            return insertedEntity;
        }
        /// <summary>
        /// Deletes by partition and row key only. A null entity throws inside the try, so the
        /// method returns false with a logged message rather than propagating.
        /// </summary>
        public static async Task<bool> DeleteEntityAsync(TableClient client, SafeGuardSettingsEntity entity, ILogger? logger = null)
        {
            bool success = false;
            if (client != null)
            {
                try
                {
                    Response r = await client.DeleteEntityAsync(entity.PartitionKey, entity.RowKey); // throws exception on failure
                    success = !r.IsError;
                }
                catch (Exception ex)
                {
                    logger?.Write(SafeGuard.Core.Utilities.Logging.Loglevel.Medium, "AzureTable", "DeleteEntityAsync", ex.Message);
                }
            }

            return success;
        }
        /// <summary>
        /// Takes raw keys, builds a key-only entity and calls DeleteEntityAsync without a logger,
        /// so failures come back only as false. Despite its name it is asynchronous and must be
        /// awaited.
        /// </summary>
        public static async Task<bool> DeleteEntity(TableClient client, string partitionkey, string rowkey)
        {
            SafeGuardSettingsEntity entity = new SafeGuardSettingsEntity();
            entity.PartitionKey = partitionkey;
            entity.RowKey = rowkey;
            entity.ETag = new ETag("*");
            bool b = await AzureTable.DeleteEntityAsync(client, entity);
            return b;
        }
        /// <summary>
        /// Returns how many rows were deleted; an empty or null partition returns 0 without
        /// touching the table.
        /// </summary>
        public static async Task<int> DeleteEntitiesOlderThan(TableClient tableClient, string partition, TimeSpan aged)
        {
            int count = 0;
            if (!string.IsNullOrEmpty(partition))
            {
                // Only the partition filter goes to the service; the age test runs in memory over
                // every row of the partition as pages arrive. With aged of 7 days, rows stamped
                // within the last 7 days stay and older ones are deleted. Rows with no Timestamp
                // compare false and are kept.
                IEnumerable<SafeGuardSettingsEntity> query =
                    from entity in tableClient.Query<SafeGuardSettingsEntity>(!string.IsNullOrEmpty(partition) ? TableClient.CreateQueryFilter($"PartitionKey eq {partition}") : null)
                    where entity.Timestamp < DateTime.UtcNow.Subtract(aged)
                    select entity;
                foreach (SafeGuardSettingsEntity entity in query)
                {
                    // Unlike the other helpers, nothing is caught here: a failed delete propagates
                    // to the caller, ends the loop and discards the count so far.
                    Response r = await tableClient.DeleteEntityAsync(entity.PartitionKey, entity.RowKey); // throws exception on failure
                    if (r.IsError == false)
                    {
                        count++;
                    }
                }
            }
            return count;
        }
#endregion // common functions
    }
}
