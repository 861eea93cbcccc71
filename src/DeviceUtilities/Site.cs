/*
 * Stores each user's site connection list as one JSON record in the general table storage, under a
 * fixed section with the user ID as key. SiteRecord serializes itself whole, nested
 * UniversalConnectionInformation entries included, and SiteStorage saves and reads that JSON. The
 * synchronous GetRecord runs the async read on the thread pool and blocks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MellaZa.DeviceUtilities
{
    [Serializable]
    public class UniversalConnectionInformation
    {
        public string Sitename   { get; set; } = null;
        public string Host       { get; set; } = null;
        public string Username   { get; set; } = null;
        public string Password   { get; set; } = null;
        public int    Port1      { get; set; } = 0;
        public int    Port2      { get; set; } = 0;
        public string CATID      { get; set; } = null;

        public UniversalConnectionInformation() 
        { 
        }
    }

    public class SiteRecord
    {
        public string UserID                                        { get; set; } = null;
        public string Name                                          { get; set; } = null;
        public List<UniversalConnectionInformation> UniversalConnections { get; set; } = null;

        public string ToContentJSON() => Newtonsoft.Json.JsonConvert.SerializeObject(this);          
        /// <summary>
        /// Any deserialization failure yields null rather than an exception, so null covers both
        /// invalid and absent content.
        /// </summary>
        public static SiteRecord FromContentJSON(string data) 
        {
            SiteRecord record = null;

            try
            {
                record = Newtonsoft.Json.JsonConvert.DeserializeObject<SiteRecord>(data);
            }
            catch (Exception)
            {
            }

            return record;
        }
    }

    public class SiteStorage
    {
        private static string SECTION = "site_connections";

        public static async Task<bool> AddUpdateAsync(SiteRecord record)
        {
            // The record's own UserID becomes the key and is also repeated inside the stored JSON;
            // a null record throws before any storage call.
            return await TableStorage.SaveRecordAsync(SECTION, record.UserID, record.ToContentJSON());
        }

        public static async Task<SiteRecord> GetRecordAsync(string userid)
        {
            SiteRecord record = null;

            SafeGuardGeneralStorage storage = await TableStorage.GetRecordAsync(SECTION, userid);
            // Returns null both when no record exists and when its data does not parse.
            if (storage != null)
            {
                record = SiteRecord.FromContentJSON(storage.Data);
            }

            return record;
        }

        public static SiteRecord GetRecord(string userid)
        {
            var task = Task.Run(async () =>
            {
                return await GetRecordAsync(userid);
            });

            return task.Result;
        }
    }
}
