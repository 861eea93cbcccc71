using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Azure.Data.Tables;
using MellaZa;
using MellaZa.WebAPI;

namespace SafeGuard.Core.Utilities.WebAPI
{
    /// <summary>
    /// General storage: small text records kept by section and key in one Azure table, with the
    /// section as partition key, the key as given as row key and the record's text in Data.
    /// Failures are returned as null, an empty list or false.
    /// </summary>
    public static class TableStorage
    {
        public class SafeGuardGeneralStorage
        {
            public string Section { get; set; }
            public string SerialNumber { get; set; }
            public string Data { get; set; }
        }

        public static string GetTableName() { return "SafeGuardGeneralStorage"; }

        /// <summary>
        /// Null when no connection string is configured; the table helpers treat a null client
        /// as a failed call.
        /// </summary>
        private static async Task<TableClient> _GetTableClient()
        {
            TableClient client = null;
            try
            {
                client = AzureTable.CreateAzureTableClient(await Common.GetTableConnectionString(), GetTableName());
            }
            catch (Exception)
            {
            }
            return client;
        }

        private static SafeGuardGeneralStorage _FromEntity(AzureTable.SafeGuardSettingsEntity entity)
        {
            SafeGuardGeneralStorage record = new SafeGuardGeneralStorage();
            record.Section = entity.PartitionKey;
            record.SerialNumber = entity.RowKey;
            record.Data = entity.Data;
            return record;
        }

        public static async Task<SafeGuardGeneralStorage> GetRecordAsync(string section, string key)
        {
            SafeGuardGeneralStorage record = null;
            AzureTable.SafeGuardSettingsEntity entity = await AzureTable.GetEntityAsync(await _GetTableClient(), section, key);
            if (entity != null)
                record = _FromEntity(entity);
            return record;
        }

        public static async Task<List<SafeGuardGeneralStorage>> GetAllRecordsAsync(string section)
        {
            List<SafeGuardGeneralStorage> records = new List<SafeGuardGeneralStorage>();
            foreach (AzureTable.SafeGuardSettingsEntity entity in AzureTable.GetAllRows(await _GetTableClient(), section))
            {
                records.Add(_FromEntity(entity));
            }
            return records;
        }

        public static async Task<bool> SaveRecordAsync(string section, string key, string data)
        {
            AzureTable.SafeGuardSettingsEntity entity = await AzureTable.InsertOrUpdateEntityAsync(await _GetTableClient(), new AzureTable.SafeGuardSettingsEntity(section, key, data));
            return entity != null;
        }

        public static async Task<bool> SaveRecordAsync(SafeGuardGeneralStorage record)
        {
            return await SaveRecordAsync(record.Section, record.SerialNumber, record.Data);
        }

        public static async Task<bool> DeleteRecordAsync(string section, string key)
        {
            return await AzureTable.DeleteEntity(await _GetTableClient(), section, key);
        }
    }
}
