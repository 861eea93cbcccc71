/*
 * Stores per-serial-number IP override records as JSON strings in the general table storage under
 * the "ipoverrides" section, keyed by serial number. IPOverrideRecord converts itself to and from
 * that JSON. IPOverrides wraps the storage save, delete, single get and list calls, and adds
 * blocking versions of the two reads.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.Threading.Tasks;
using static SafeGuard.Core.Utilities.WebAPI.TableStorage;

namespace MellaZa.DeviceUtilities
{

    public class IPOverrideRecord
    {
        public string SerialNumber { get; set; }
        public string IPAddress { get; set; }
        public string ToContentJSON()
        {
            return JsonConvert.SerializeObject(this);
        }
        /// <summary>
        /// Returns null instead of throwing when the text is null or is not valid JSON for this
        /// type, so callers test the result for null rather than catching an exception.
        /// </summary>
        public static IPOverrideRecord FromContentJSON(string data)
        {
            IPOverrideRecord result = null;
            try
            {
                result = JsonConvert.DeserializeObject<IPOverrideRecord>(data);
            }
            catch (System.Exception) { }

            return result;
        }
    }
    public class IPOverrides
    {
        static string SECTION = "ipoverrides";
        public static async Task<bool> AddUpdateAsync(IPOverrideRecord record)
        {
            // The serial number is passed as the record key, and the whole record, serial
            // included, is passed as the stored data.
            return await SafeGuard.Core.Utilities.WebAPI.TableStorage.SaveRecordAsync(SECTION, record.SerialNumber, record.ToContentJSON());
        }
        public static async Task<bool> DeleteAsync(string serialnumber)
        {
            return await SafeGuard.Core.Utilities.WebAPI.TableStorage.DeleteRecordAsync(SECTION, serialnumber);
        }
        public static async Task<IPOverrideRecord> GetOneAsync(string serialnumber)
        {
            IPOverrideRecord record = null;
            SafeGuardGeneralStorage storage = await SafeGuard.Core.Utilities.WebAPI.TableStorage.GetRecordAsync(SECTION, serialnumber);
            if (storage != null)
            {
                record = IPOverrideRecord.FromContentJSON(storage.Data);
            }
            return record;
        }
        public static IPOverrideRecord GetOne(string serialnumber)
        {
            // Runs the async lookup on a thread-pool thread and blocks on Result, so a failure
            // reaches the caller as an AggregateException.
            Task<IPOverrideRecord> task = Task.Run(async () => { return await GetOneAsync(serialnumber); });
            return task.Result;
        }
        public static async Task<List<IPOverrideRecord>> GetAllAsync()
        {
            List<IPOverrideRecord> records = new List<IPOverrideRecord>();
            List<SafeGuardGeneralStorage> storage = await SafeGuard.Core.Utilities.WebAPI.TableStorage.GetAllRecordsAsync(SECTION);
            if (storage != null)
            {
                foreach (var item in storage)
                {
                    IPOverrideRecord record = IPOverrideRecord.FromContentJSON(item.Data);
                    // Rows whose data does not parse are dropped, so the list can be shorter than
                    // the stored row count; a null storage list gives an empty list.
                    if (record != null)
                        records.Add(record);
                }
            }
            return records;
        }
        public static List<IPOverrideRecord> GetAll()
        {
            Task<List<IPOverrideRecord>> task = Task.Run(async () => { return await GetAllAsync(); });
            return task.Result;
        }
    }
}
