/*
 * Keeps device records in table storage across three tables: a basic table with each device's
 * upper-cased serial, IP and port, a verbose table with the full device information, and a command
 * table with one pending command per device. Every call first fetches the table connection string,
 * then builds a TableClient for the table named by a throwaway instance of the record type, whose
 * ToEntity() also supplies the partition key; the row key is the trimmed, upper-cased serial
 * number. Single-device reads apply any IP override for that serial after loading, and device
 * commands are handed out once by marking them stale on read. Each synchronous method runs its
 * async twin on the thread pool and blocks on the result.
 */
using SafeGuard.Core.Utilities.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace MellaZa.DeviceUtilities
{
    using static AzureTable;

    public static class Monitor
    {
        /// <summary>
        /// Upserts the basic row first and the verbose row only if that worked, and reports the
        /// outcome both as the return value and in the device's Success and ErrorMessage fields.
        /// </summary>
        public static async Task<bool> AddUpdateDeviceAsync_internal(DeviceInformation device)
        {
            bool           success        = false;
            
            if (device != null)
            {
                string connection_string = await WebAPI.Common.GetTableConnectionString();

                // Stamps the update time as a UTC string with a four-digit year, millisecond
                // precision and a trailing Z, so every saved verbose row carries the time of its
                // last write.
                device.LastUpdateTime = DateTime.Now.ToUniversalTime().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'fff'Z'");

                BasicDeviceInformation     basic_device              = new BasicDeviceInformation();
                // Upper-casing matches the form the readers normalize serials to; a device with a
                // null SerialNumber throws at this point.
                basic_device.Data                                    = device.SerialNumber.ToUpper();
                basic_device.IP                                      = device.ExternalIP;
                basic_device.Port                                    = device.Port;
                SafeGuardSettingsEntity entity                       = basic_device.ToEntity();

                // Basic and verbose rows live in separate tables, each named by its record type,
                // and share the one connection string fetched above.
                entity         = await AzureTable.InsertOrUpdateEntityAsync(new Azure.Data.Tables.TableClient(connection_string,  basic_device.GetTableName()),      entity);
                success        = entity != null;

                if (success)
                {
                    // Reached only after the basic upsert succeeded; if this second write fails,
                    // the basic row stays updated while the verbose one does not.
                    entity          = device.ToEntity();
                    entity          = await AzureTable.InsertOrUpdateEntityAsync(new Azure.Data.Tables.TableClient(connection_string, device.GetTableName()),             entity);
                }

                // Success needs both upserts: true from the first write turns false when the
                // second returns null, and false stays false.
                success = success ? entity != null : success;
                if (success)
                    device.ErrorMessage = "Updated Existing Entry";
                else
                    device.ErrorMessage = DeviceInformation.GetErrorPrefix() + "POST, Failed To Update Device";
            }
            else
                device?.ErrorMessage = DeviceInformation.GetErrorPrefix() + "POST, Bad Device Data Submitted";

            // A null device has nothing to mark, so the call only returns false.
            device?.Success    = success;

            return success;
        }

        public static bool AddUpdateDevice_internal(DeviceInformation device)
        {
            var task = Task.Run(async () =>
            {
                return await AddUpdateDeviceAsync_internal(device);
            });

            return task.Result;
        }

        /// <summary>
        /// Same lookup as GetBasicDeviceAsync, but it reads the entity and the IP override through
        /// the blocking calls GetEntity and GetOne inside the async method.
        /// </summary>
        public static async Task<BasicDeviceInformation> GetBasicDeviceAsyncOLD(string serialnumber, ILogger logger = null)
        {
            BasicDeviceInformation di = null;

            if (string.IsNullOrWhiteSpace(serialnumber) == false)
            {
                serialnumber = serialnumber.Trim().ToUpper();

                string connection_string = await WebAPI.Common.GetTableConnectionString();

                SafeGuardSettingsEntity entity = AzureTable.GetEntity(new Azure.Data.Tables.TableClient(connection_string, new BasicDeviceInformation().GetTableName()), new BasicDeviceInformation().ToEntity().PartitionKey, serialnumber, logger);
                if (entity != null && string.IsNullOrWhiteSpace(entity.Data) == false)
                {
                    di = new BasicDeviceInformation(entity);
                    if (di == null)
                    {
                        if (logger != null)
                        {
                            logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", $"AzureTable.BasicDeviceInformation from entity failed");
                        }
                    }
                }
                else
                {
                    if (logger != null)
                    {
                        logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", $"Serial : >{serialnumber}<");
                        logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", $"Connection : {(string.IsNullOrEmpty(connection_string) ? "not set" : "set")}");

                        if (entity == null)
                        {
                            logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", $"AzureTable.SafeGuardSettingsEntity is null");
                        }
                        else
                        {
                            logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", $"AzureTable.SafeGuardSettingsEntity.Data is null");
                        }
                    }
                }
            }
            else
            {
                if (logger != null)
                {
                    logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", "Serial # not assigned");
                }
            }


            if (di == null)
            {
                di = new BasicDeviceInformation();
                di.IP = BasicDeviceInformation.GetErrorPrefix() + "Serial Number Not Found";
            }
            else
            {
                IPOverrideRecord record = IPOverrides.GetOne(serialnumber);
                if (record != null)
                    di.IP = record.IPAddress;
            }

            return di;
        }

        /// <summary>
        /// Returns the basic record for one serial number and never returns null. A failed lookup
        /// yields an empty record whose IP field carries the error prefix and a not-found message,
        /// so callers must inspect IP to tell failure from success.
        /// </summary>
        public static async Task<BasicDeviceInformation> GetBasicDeviceAsync(string serialnumber, ILogger logger = null)
        {
            BasicDeviceInformation di = null;

            if (string.IsNullOrWhiteSpace(serialnumber) == false)
            {
                // Trimming and upper-casing make " sv24-1003 " and "SV24-1003" hit the same row
                // key.
                serialnumber = serialnumber.Trim().ToUpper();

                string                    connection_string = await WebAPI.Common.GetTableConnectionString();
                // A row that exists but has blank Data counts as not found, the same as a missing
                // row.
                SafeGuardSettingsEntity entity            = await AzureTable.GetEntityAsync(new Azure.Data.Tables.TableClient(connection_string, new BasicDeviceInformation().GetTableName()), new BasicDeviceInformation().ToEntity().PartitionKey, serialnumber, logger);
                if (entity != null && string.IsNullOrWhiteSpace(entity.Data) == false)
                {
                    di = new BasicDeviceInformation(entity);
                    if (di == null)
                    {
                        if (logger != null)
                        {
                            logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", $"AzureTable.BasicDeviceInformation from entity failed");
                        }
                    }
                }
                else
                {
                    // Diagnostics log the normalized serial and only whether the connection string
                    // is set, never its value, then which of the two not-found cases occurred.
                    if (logger != null)
                    {
                        logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", $"Serial : >{serialnumber}<");
                        logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", $"Connection : {(string.IsNullOrEmpty(connection_string) ? "not set" : "set")}");

                        if (entity == null)
                        {
                            logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", $"AzureTable.SafeGuardSettingsEntity is null");
                        }
                        else
                        {
                            logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", $"AzureTable.SafeGuardSettingsEntity.Data is null");
                        }
                    }
                }
            }
            else
            {
                if (logger != null)
                {
                    logger.Write(Loglevel.Information, "MellaZa.Core", "GetBasicDeviceAsync", "Serial # not assigned");
                }
            }


            if (di == null)
            {
                di    = new BasicDeviceInformation();
                di.IP = BasicDeviceInformation.GetErrorPrefix() + "Serial Number Not Found";
            }
            else
            {
                // An override record for the serial replaces the stored IP, so the returned IP can
                // differ from the one saved by AddUpdateDeviceAsync_internal; the override is
                // looked up with the normalized serial.
                IPOverrideRecord record = await IPOverrides.GetOneAsync(serialnumber);
                if (record != null)
                    di.IP = record.IPAddress;
            }

            return di;
        }

        public static BasicDeviceInformation GetBasicDevice(string serialnumber, ILogger logger = null)
        {
            var task = Task.Run(async () =>
            {
                return await GetBasicDeviceAsync(serialnumber, logger);
            });

            return task.Result;
        }

        /// <summary>
        /// Loads every basic row in the partition into a dictionary keyed by row key. An empty
        /// connection string yields an empty dictionary, rows with blank Data are skipped, and,
        /// unlike the single lookups, no IP override is applied.
        /// </summary>
        public static async Task<Dictionary<string, BasicDeviceInformation>> GetAllDevicesAsync()
        {
            Dictionary<string, BasicDeviceInformation> di = new Dictionary<string, BasicDeviceInformation>();

            string connection_string = await WebAPI.Common.GetTableConnectionString();

            if (string.IsNullOrEmpty(connection_string) == false)
            {
                List<SafeGuardSettingsEntity> entities = AzureTable.GetAllRows(new Azure.Data.Tables.TableClient(connection_string, new BasicDeviceInformation().GetTableName()), new BasicDeviceInformation().ToEntity().PartitionKey);
                foreach (SafeGuardSettingsEntity entity in entities)
                {
                    if (entity != null && string.IsNullOrWhiteSpace(entity.Data) == false)
                    {
                        BasicDeviceInformation device = new BasicDeviceInformation(entity);
                        // The indexer rather than Add means a repeated row key replaces the
                        // earlier entry instead of throwing.
                        di[entity.RowKey] = device;
                    }
                }
            }

            return di;
        }

        public static Dictionary<string, BasicDeviceInformation> GetAllDevices()
        {
            var task = Task.Run(async () =>
            {
                return await GetAllDevicesAsync();
            });

            return task.Result;
        }

        /// <summary>
        /// Verbose counterpart of GetBasicDeviceAsync: it reports failure through Success and
        /// ErrorMessage on a fresh DeviceInformation rather than returning null. On success it
        /// replaces ExternalIP with any override for the serial.
        /// </summary>
        public static async Task<DeviceInformation> GetVerboseDeviceAsync(string serialnumber)
        {
            DeviceInformation di = null;

            if (string.IsNullOrWhiteSpace(serialnumber) == false)
            {
                string connection_string = await WebAPI.Common.GetTableConnectionString(); 

                serialnumber       = serialnumber.Trim().ToUpper();
                // Uses the same normalized serial as the basic lookup, so one serial finds both
                // its basic and verbose rows.
                SafeGuardSettingsEntity entity = await AzureTable.GetEntityAsync(new Azure.Data.Tables.TableClient(connection_string, new DeviceInformation().GetTableName()), new DeviceInformation().ToEntity().PartitionKey, serialnumber);
                if (entity != null && string.IsNullOrWhiteSpace(entity.Data) == false)
                {
                    di = new DeviceInformation(entity);
                }
            }

            if (di == null)
            {
                di = new DeviceInformation();
                di.Success = false;
                di.ErrorMessage = DeviceInformation.GetErrorPrefix() + "Serial Number Not Found";
            }
            else
            {
                di.Success = true;
                IPOverrideRecord record = await IPOverrides.GetOneAsync(serialnumber);
                if (record != null)
                    di.ExternalIP = record.IPAddress;
            }

            return di;
        }

        public static DeviceInformation GetVerboseDevice(string serialnumber)
        {
            var task = Task.Run(async () =>
            {
                return await GetVerboseDeviceAsync(serialnumber);
            });

            return task.Result;
        }

        public static async Task<bool> DeleteDeviceAsync(string serialnumber)
        {
            bool success = false;

            // A blank serial returns false without any storage call.
            if (string.IsNullOrWhiteSpace(serialnumber) == false)
            {
                string connection_string = await WebAPI.Common.GetTableConnectionString();

                serialnumber = serialnumber.Trim().ToUpper();

                // The verbose row is deleted only if the basic row was deleted, and the result
                // reports the second delete. Each delete goes to its own table: the basic row to
                // the basic device table, the verbose row to the verbose device table.
                success = await AzureTable.DeleteEntity(new Azure.Data.Tables.TableClient(connection_string, new BasicDeviceInformation().GetTableName()), new BasicDeviceInformation().ToEntity().PartitionKey, serialnumber);
                if (success)
                {
                    success = await AzureTable.DeleteEntity(new Azure.Data.Tables.TableClient(connection_string, new DeviceInformation().GetTableName()), new DeviceInformation().ToEntity().PartitionKey, serialnumber);
                }
            }

            return success;
        }

        public static bool DeleteDevice(string serialnumber)
        {
            var task = Task.Run(async () =>
            {
                return await DeleteDeviceAsync(serialnumber);
            });

            return task.Result;
        }

        public static async Task<List<string>> DeleteDeviceAsync(string[] serials_to_delete)
        {
            List<string> deleted_serials = new List<string>();

            // Deletes every device whose serial equals or starts with any given prefix, ignoring
            // case, and returns the serials whose basic and verbose deletes both succeeded. An
            // empty array returns an empty list at once; a null array throws at the length check.
            if (serials_to_delete.Length > 0)
            {
                //
                //  (1) - Get all devices
                //
                Dictionary<string, BasicDeviceInformation> devices = GetAllDevices();

                //  (2) - Find serial numbers of devices to delete, like serial number starts with "SV24-10"
                List<string> serials = devices.Where(new DeleteDevicesPredicate(serials_to_delete).Delete).Select(d => d.Key).ToList();

                //  (3) - Delete each serial number
                foreach (string serial in serials)
                {
                    // Each matched serial goes through the single-device delete, which normalizes
                    // it again; matches come from the basic table's row keys, so a serial found
                    // there is also removed from the verbose table.
                    bool deleted = await DeleteDeviceAsync(serial);
                    // Debug output appears only in builds that define DEBUG, so release callers
                    // learn of failures only from the returned list.
                    Debug.WriteLine($"{serial} : {deleted}");
                    if (deleted)
                        deleted_serials.Add(serial);
                }
            }

            return deleted_serials;
        }

        public static List<string> DeleteDevice(string[] serials_to_delete)
        {
            var task = Task.Run(async () =>
            {
                return await DeleteDeviceAsync(serials_to_delete);
            });

            return task.Result;
        }

        #region DeviceCommand_Tables
        /// <summary>
        /// Upserts the command row and records the outcome in ErrorMessage, using the device error
        /// prefix on failure; a null command returns false.
        /// </summary>
        public static async Task<bool> AddUpdateDeviceCommandAsync(DeviceCommand device_command)
        {
            bool success = false;

            if (device_command != null)
            {
                string connection_string = await WebAPI.Common.GetTableConnectionString();

                SafeGuardSettingsEntity entity = device_command.ToEntity();
                entity          = await AzureTable.InsertOrUpdateEntityAsync(new Azure.Data.Tables.TableClient(connection_string,  device_command.GetTableName()),      entity);
                success         = entity != null;
                if (success)
                    device_command.ErrorMessage = "Updated Entry";
                else
                    device_command.ErrorMessage = DeviceInformation.GetErrorPrefix() + "POST, Failed To Update Device Command";
            }
            else
                device_command?.ErrorMessage = DeviceInformation.GetErrorPrefix() + "POST, Bad Device Command Submitted";

            return success;
        }

        /// <summary>
        /// Hands out a device's pending command once. A missing or blank row yields an empty
        /// command with Success false, and a stale command comes back with Success false. A fresh
        /// one is written back as stale and returned with Success set to whether that write worked.
        /// With stealth true the command is returned as found without being marked, so a later
        /// normal read still receives it.
        /// </summary>
        public static async Task<DeviceCommand> GetDeviceCommandAsync(string serialnumber, bool stealth = false)
        {
            DeviceCommand dc = null;

            if (string.IsNullOrWhiteSpace(serialnumber) == false)
            {
                serialnumber       = serialnumber.Trim().ToUpper();
                string connection_string = await WebAPI.Common.GetTableConnectionString();
                // Unlike the other readers here, an empty connection string skips the lookup and
                // falls into the not-found result.
                if (string.IsNullOrWhiteSpace(connection_string) == false) 
                {
                    SafeGuardSettingsEntity   entity           = AzureTable.GetEntity(new Azure.Data.Tables.TableClient(connection_string, new DeviceCommand().GetTableName()), new DeviceCommand().ToEntity().PartitionKey, serialnumber);
                    if (entity != null && string.IsNullOrWhiteSpace(entity.Data) == false)
                    {
                        dc = new DeviceCommand(entity);
                    }
                }
            }

            if (dc == null)
            {
                dc = new DeviceCommand();
                dc.Success = false;
            }
            else
            {
                if (dc.Stale == false)
                {
                    if (stealth == false)
                    {
                        // Stale must be true while AddUpdateDeviceCommandAsync builds its entity
                        // from dc, so the stored row becomes stale. Resetting it afterwards makes
                        // the returned copy look fresh to this caller; the write also overwrites
                        // dc.ErrorMessage.
                        dc.Stale = true;
                        dc.Success = await AddUpdateDeviceCommandAsync(dc);
                        dc.Stale = false;
                    }
                    else
                        dc.Success = true;
                }
                else
                    dc.Success = false;
            }

            return dc;
        }

        public static async Task<bool> DeleteDeviceCommandAsync(string serialnumber)
        {
            bool success = false;

            if (string.IsNullOrWhiteSpace(serialnumber) == false)
            {
                string connection_string = await WebAPI.Common.GetTableConnectionString();

                serialnumber = serialnumber.Trim().ToUpper();
                // Removes only the command row; the device's basic and verbose rows are untouched.
                success = await AzureTable.DeleteEntity(new Azure.Data.Tables.TableClient(connection_string, new DeviceCommand().GetTableName()), new DeviceCommand().ToEntity().PartitionKey, serialnumber);
            }

            return success;
        }

        /// <summary>
        /// Lists every command row that has data, stale or not, without marking any of them; an
        /// empty connection string returns an empty list.
        /// </summary>
        public static async Task<List<DeviceCommand>> GetAllDeviceCommandsAsync()
        {
            List<DeviceCommand> dc = new List<DeviceCommand>();

            string connection_string = await WebAPI.Common.GetTableConnectionString();

            if (string.IsNullOrEmpty(connection_string) == false)
            {
                List<SafeGuardSettingsEntity> entities = AzureTable.GetAllRows(new Azure.Data.Tables.TableClient(connection_string, new DeviceCommand().GetTableName()), new DeviceCommand().ToEntity().PartitionKey);
                foreach (SafeGuardSettingsEntity entity in entities)
                {
                    if (entity != null && string.IsNullOrWhiteSpace(entity.Data) == false)
                    {
                        DeviceCommand device = new DeviceCommand(entity);
                        dc.Add(device);
                    }
                }
            }

            return dc;
        }

        public static List<DeviceCommand> GetAllDeviceCommands()
        {
            var task = Task.Run(async () =>
            {
                return await GetAllDeviceCommandsAsync();
            });

            return task.Result;
        }

        public static DeviceCommand GetDeviceCommand(string serialnumber, bool stealth = false)
        {
            var task = Task.Run(async () =>
            {
                return await GetDeviceCommandAsync(serialnumber, stealth);
            });

            return task.Result;
        }
        #endregion

        /// <summary>
        /// Match rule for the bulk delete: an entry matches when its key equals any target exactly
        /// or, when both key and target are non-empty, starts with it case-insensitively.
        /// </summary>
        private class DeleteDevicesPredicate
        {
            private List<string> _serialstartswith = null;

            public DeleteDevicesPredicate(params string[] serialstartswith)
            {
                _serialstartswith = new List<string>(serialstartswith);
            }

            public bool Delete(KeyValuePair<string, BasicDeviceInformation> item)
            {
                bool delete = false;

                // Stops at the first matching target, so target order does not change the result.
                // Example: key "SV24-1003" against targets "AB" and "sv24-10" fails the first,
                // then lower-cases both sides and matches the second.
                foreach (string target in this._serialstartswith)
                {
                    // An empty target can match only an empty key, so an empty string in the list
                    // never selects every device.
                    delete = item.Key == target;
                    if (delete == false)
                    {
                        if (string.IsNullOrEmpty(target) == false && string.IsNullOrEmpty(item.Key) == false)
                            delete = item.Key.ToLower().StartsWith(target.ToLower());
                    }


                    if (delete == true)
                    {
                        break;
                    }
                }
                return delete;
            }
        }
    }
}
