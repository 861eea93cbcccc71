/*
 * Stores per-device vision feature authorizations in the shared general table storage, under one
 * fixed section, with the device serial number as record key and the authorization's JSON as
 * record data. Each async method makes one storage call. Each synchronous twin runs it on the
 * thread pool and blocks on its result, so storage exceptions reach synchronous callers wrapped in
 * an AggregateException.
 */
using SafeGuard.Core.Utilities;
using SafeGuard.Core.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MellaZa.Congnitive.Vision
{
    public static class CognitiveVisionAuthorization
    {
        /// <summary>
        /// Section name shared by every read, write and delete here; records saved under another
        /// section are invisible to these methods.
        /// </summary>
        private static string SECTION_COGNITIVE_VISION = "Cognitive.Vision";

        public static async Task<DeviceAuthorization> GetAuthorizationAsync(string serialnumber)
        {
            // The serial number is passed through unchanged, so a lookup matches only the exact
            // key it was saved with.
            SafeGuardGeneralStorage storage = await TableStorage.GetRecordAsync(SECTION_COGNITIVE_VISION, serialnumber);

            // Returns null both when no record exists and when its data is empty or does not
            // parse.
            return DeviceAuthorization.FromJson(storage?.Data);
        }

        public static DeviceAuthorization GetAuthorization(string serialnumber)
        {
            var task = Task.Run(async () =>
            {
                return await GetAuthorizationAsync(serialnumber);
            });

            return task.Result;
        }

        public static async Task<bool> SetAuthorizationAsync(DeviceAuthorization auth)
        {
            SafeGuardGeneralStorage storage = new SafeGuardGeneralStorage();
            storage.SerialNumber            = auth.SerialNumber;
            storage.Section                 = SECTION_COGNITIVE_VISION;
            // Serializes the whole authorization, so the stored data repeats the serial number
            // that is also the key.
            storage.Data                    = auth.ToJson();

            return await TableStorage.SaveRecordAsync(storage);
        }

        public static bool SetAuthorization(DeviceAuthorization auth)
        {
            var task = Task.Run(async () =>
            {
                return await SetAuthorizationAsync(auth);
            });

            return task.Result;
        }

        public static async Task<bool> DeleteAuthorizationAsync(string serialnumber)
        {
            return await TableStorage.DeleteRecordAsync(SECTION_COGNITIVE_VISION, serialnumber);
        }

        public static bool DeleteAuthorization(string serialnumber)
        {
            var task = Task.Run(async () =>
            {
                return await DeleteAuthorizationAsync(serialnumber);
            });

            return task.Result;
        }

        public static async Task<List<DeviceAuthorization>> GetAllAuthorizationsAsync()
        {
            List<DeviceAuthorization> auths = new List<DeviceAuthorization>();

            List<SafeGuardGeneralStorage> storages = await TableStorage.GetAllRecordsAsync(SECTION_COGNITIVE_VISION);

            foreach (SafeGuardGeneralStorage storage in storages)
            {
                // Records whose data does not parse are dropped, so the list can be shorter than
                // the section's record count.
                DeviceAuthorization auth = DeviceAuthorization.FromJson(storage?.Data);
                if (auth != null)
                    auths.Add(auth);
            }

            return auths;
        }

        public static List<DeviceAuthorization> GetAllAuthorizations()
        {
            var task = Task.Run(async () =>
            {
                return await GetAllAuthorizationsAsync();
            });

            return task.Result;
        }
    }
}
