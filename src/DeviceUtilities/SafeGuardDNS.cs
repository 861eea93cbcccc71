/*
 * Reads and writes dynamic DNS data in an Azure table: one settings entity, and one DNSRecord row
 * per device serial number. Every call first fetches the table connection string and builds a new
 * TableClient for the table named by a default AzureTable object. It takes the partition key from
 * that object's ToEntity, so all DNS records share one partition and the serial number is the row
 * key. Rows go through AzureTable helpers and are wrapped in DNSRecord or DyDNSSettings; the
 * synchronous methods block on the async ones through Task.Run.
 */
using Azure.Data.Tables;
using System.Threading.Tasks;
using MellaZa.WebAPI;
using System;
using System.Collections.Generic;

namespace MellaZa.DeviceUtilities
{

    public static class SafeGuardDNS
    {
        public static async Task<List<AzureTable.DNSRecord>> GetAllDNSRecordsAsync()
        {
            string connectionString = await Common.GetTableConnectionString();
            TableClient tableClient = new TableClient(connectionString, new AzureTable.DNSRecord().GetTableName());
            List<AzureTable.DNSRecord> devices = new List<AzureTable.DNSRecord>();
            if (tableClient != null)
            {
                // Only rows in the DNS record partition are read, and each becomes a DNSRecord
                // through its entity constructor; no rows gives an empty list.
                List<AzureTable.SafeGuardSettingsEntity> result = AzureTable.GetAllRows(tableClient, new AzureTable.DNSRecord().ToEntity().PartitionKey);
                foreach (AzureTable.SafeGuardSettingsEntity item in result)
                {
                    devices.Add(new AzureTable.DNSRecord(item));
                }
            }
            return devices;
        }
        public static List<AzureTable.DNSRecord> GetAllDNSRecords()
        {
            Task<List<AzureTable.DNSRecord>> task = Task.Run(async () => { return await GetAllDNSRecordsAsync(); });
            return task.Result;
        }
        public static async Task<AzureTable.DyDNSSettings?> GetDyDNSSettingsAsync()
        {
            AzureTable.DyDNSSettings? settings = null;
            string connectionString = await Common.GetTableConnectionString();
            TableClient tableClient = new TableClient(connectionString, new AzureTable.DyDNSSettings().GetTableName());
            if (tableClient != null)
            {
                // Settings live in a single entity whose partition and row keys both come from a
                // default DyDNSSettings, so the table has one settings row; when that row is
                // absent the method returns null.
                AzureTable.SafeGuardSettingsEntity? entity = AzureTable.GetEntity(tableClient, new AzureTable.DyDNSSettings().ToEntity().PartitionKey, new AzureTable.DyDNSSettings().ToEntity().RowKey);
                if (entity != null)
                    settings = new AzureTable.DyDNSSettings(entity);
            }
            return settings;
        }
        public static AzureTable.DyDNSSettings? GetDyDNSSettings()
        {
            Task<AzureTable.DyDNSSettings?> task = Task.Run(async () => { return await GetDyDNSSettingsAsync(); });
            return task.Result;
        }
        public static async Task<bool> SetDNSSettngsAsync(AzureTable.DyDNSSettings settings)
        {
            bool success = false;
            string connectionString = await Common.GetTableConnectionString();
            AzureTable.SafeGuardSettingsEntity? entity = settings.ToEntity();
            if (entity != null)
            {
                TableClient tableClient = new TableClient(connectionString, new AzureTable.DyDNSSettings().GetTableName());
                if (tableClient != null)
                    entity = await AzureTable.InsertOrUpdateEntityAsync(tableClient, entity);

                // Success means the insert-or-update helper handed back a non-null entity; a
                // settings object whose ToEntity returns null gives false without any write.
                success = entity != null;
            }
            return success;
        }
        public static async Task<bool> AddUpdateDNSRecordAsync(AzureTable.DNSRecord record)
        {
            bool success = false;
            string connectionString = await Common.GetTableConnectionString();
            // Follows the same write path as the settings save: the record's own entity keys
            // decide which row is written.
            AzureTable.SafeGuardSettingsEntity? entity = record.ToEntity();
            if (entity != null)
            {
                TableClient tableClient = new TableClient(connectionString, new AzureTable.DNSRecord().GetTableName());
                if (tableClient != null)
                    entity = await AzureTable.InsertOrUpdateEntityAsync(tableClient, entity);

                success = entity != null;
            }
            return success;
        }
        public static bool AddUpdateDNSRecord(AzureTable.DNSRecord record)
        {
            Task<bool> task = Task.Run(async () => { return await AddUpdateDNSRecordAsync(record); });
            return task.Result;
        }
        public static async Task<AzureTable.DNSRecord?> GetDyDNSRecordAsync(string serial_number)
        {
            AzureTable.DNSRecord? record = null;
            string connectionString = await Common.GetTableConnectionString();
            TableClient tableClient = new TableClient(connectionString, new AzureTable.DNSRecord().GetTableName());
            if (tableClient != null)
            {
                // The serial number is used as the row key exactly as passed, with no trimming or
                // change of case.
                AzureTable.SafeGuardSettingsEntity? entity = AzureTable.GetEntity(tableClient, new AzureTable.DNSRecord().ToEntity().PartitionKey, serial_number);
                if (entity != null)
                    record = new AzureTable.DNSRecord(entity);
            }
            return record;
        }
        public static AzureTable.DNSRecord? GetDNSRecord(string serial_number)
        {
            // This is the blocking lookup of one DNS record; it returns null when no row exists
            // for the serial.
            Task<AzureTable.DNSRecord?> task = Task.Run(async () => { return await GetDyDNSRecordAsync(serial_number); });
            return task.Result;
        }
        public static async Task<bool> DeleteDNSRecordAsync(string serialnumber)
        {
            bool success = false;

            // A null, empty or whitespace serial returns false without contacting storage.
            if (!string.IsNullOrWhiteSpace(serialnumber))
            {
                string connectionString = await Common.GetTableConnectionString();
                // The serial is trimmed and upper-cased before it is used as the row key, so "
                // ab12 " deletes row "AB12".
                serialnumber = serialnumber.Trim().ToUpper();
                success = await AzureTable.DeleteEntity(new TableClient(connectionString, new AzureTable.DNSRecord().GetTableName()), new AzureTable.DNSRecord().ToEntity().PartitionKey, serialnumber);
            }
            return success;
        }
        public static bool DeleteDNSRecord(string serialnumber)
        {
            Task<bool> task = Task.Run(async () => { return await DeleteDNSRecordAsync(serialnumber); });
            return task.Result;
        }
    }
}
