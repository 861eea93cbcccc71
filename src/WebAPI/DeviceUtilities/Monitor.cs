/*
 * Client calls to a device monitor service whose domain is read from DEVICE_MONITOR_DOMAIN when
 * the class is first used, with a fixed fallback name. Each endpoint URL is the domain plus a
 * path, passed to UriBuilder as its host argument together with a scheme; if the builder throws,
 * the call is skipped. The update and IP calls use HttpWebRequest directly, while the two lookups
 * go through Common.GetAsJsonAsync and have blocking wrappers that run them on the thread pool.
 * Failures are mostly reported inside the returned object, or as an empty string, rather than by
 * exceptions.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using SafeGuard.Core.Utilities.Logging;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace MellaZa.WebAPI.DeviceUtilities
{
    public static class Monitor
    {
        /// <summary>
        /// Read once at type initialization, so changing the variable later has no effect in this
        /// process. The value carries no scheme; each call adds one through UriBuilder.
        /// </summary>
        private static string _domain = Environment.GetEnvironmentVariable("DEVICE_MONITOR_DOMAIN") ?? "device-monitor.example";

        /// <summary>
        /// Posts device_info as JSON and returns the service's reply, deserialized into a
        /// DeviceInformation. The starting result has Success false and a 404 message. It comes
        /// back unchanged when the input is null or has a blank serial number, the URL cannot be
        /// built, the request stream or response cannot be obtained, or the body is empty or
        /// unparseable.
        /// </summary>
        public static AzureTable.DeviceInformation UpdateDeviceInformation(AzureTable.DeviceInformation device_info)
        {
            var deviceInfoResult = new AzureTable.DeviceInformation(); 
            deviceInfoResult.Success = false;
            deviceInfoResult.ErrorMessage = "[ERROR] 404 Page Not Found";

            var url = _domain + "/api/devices/postdevice";
            UriBuilder ub = null;
            try 
            {
                ub = new UriBuilder(Uri.UriSchemeHttps, url);
            }
            catch (Exception) { }

            if (ub != null && device_info != null && !string.IsNullOrWhiteSpace(device_info.SerialNumber))
            {
                var data = string.Empty;
                var request = (HttpWebRequest)WebRequest.Create(ub.Uri);
                request.UserAgent = "BeldaZa NVR";
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Accept = "application/json";
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(device_info);
                if (!string.IsNullOrWhiteSpace(json))
                {
                    Stream postData = null;

                    try
                    {
                        // If the request stream cannot be opened, nothing is sent and the failure
                        // result is returned.
                        postData = request.GetRequestStream();
                    }
                    catch (Exception) 
                    {
                    }
                    
                    if (postData != null)
                    {
                        try
                        {
                            // Write errors are swallowed, and the code still goes on to request a
                            // response.
                            Byte[] byteArray = Encoding.UTF8.GetBytes(json);
                            postData.Write(byteArray, 0, byteArray.Length);
                            postData.Flush();
                            postData.Close();
                        }
                        catch (Exception){}

                        HttpWebResponse response = null;
                        try
                        {
                            // GetResponse throws for non-2xx statuses, so an error reply takes
                            // this catch and leaves the failure result in place.
                            response = (HttpWebResponse)request.GetResponse();
                        }
                        catch (Exception)
                        {
                            response = null;
                        }

                        // postData is reused as a check: it is reset, then set only if the
                        // response yields a stream. The reader below opens the response stream
                        // again itself.
                        postData = null;
                        if(response != null)
                        {
                            try
                            {
                                postData = response.GetResponseStream();
                            }
                            catch (Exception){ }
                        }
                        
                        if (postData != null)
                        {
                            try
                            {
                                using (var sr = new StreamReader(response.GetResponseStream()))
                                {
                                    data = sr.ReadToEnd();
                                }
                            }
                            catch(Exception) 
                            {
                                data = string.Empty;
                            }

                            if (!string.IsNullOrEmpty(data))
                            {
                                try
                                {
                                    // A parse error keeps the failure result. A successful parse
                                    // replaces it entirely, so Success and ErrorMessage come from
                                    // the service's JSON.
                                    deviceInfoResult = Newtonsoft.Json.JsonConvert.DeserializeObject<AzureTable.DeviceInformation>(data);
                                }
                                catch (Exception){}
                            }
                        }
                    }

                }
            }

            return deviceInfoResult;
        }

        /// <summary>
        /// Writes an Info entry tagged with this class and the given method name; with a null
        /// logger it does nothing.
        /// </summary>
        private static void _WriteToDebugLog(ILogger logger, string method, string message)
        {
            if (logger == null) return;
            logger.Write(Loglevel.Info, "MellaZa.WebAPI.DeviceUtilities.Monitor", method, message);
        }

        /// <summary>
        /// Blocking wrapper: runs the async lookup on the thread pool and waits on Result.
        /// </summary>
        public static AzureTable.BasicDeviceInformation GetBasicDevice(string serialnumber, ILogger logger = null)
        {
            var t = Task.Run(async () =>
            {
                return await GetDeviceBasicAsync(serialnumber, logger);
            });

            return t.Result;
        }

        /// <summary>
        /// Looks up the basic record by serial number. GetAsJsonAsync returns null on any HTTP or
        /// parse failure, and that null is replaced below by an object whose IP carries the error
        /// prefix. A failed URL build is only logged and returns the empty object created first,
        /// without the prefix.
        /// </summary>
        public static async Task<AzureTable.BasicDeviceInformation> GetDeviceBasicAsync(string serialnumber, ILogger logger = null)
        {
            AzureTable.BasicDeviceInformation device_info_result = new AzureTable.BasicDeviceInformation();

            // The serial number is URL-encoded, so characters such as & or # stay in its value.
            string url = _domain + "/api/devices/GetBasic?serialnumber=" + WebUtility.UrlEncode(serialnumber) + "&access=x&version=x&data=x";
            UriBuilder ub = null;
            try
            {
                // This lookup and the device update use HTTPS; the other endpoints use HTTP.
                ub = new UriBuilder(Uri.UriSchemeHttps, url);
            }
            catch (Exception ex) 
            {
                _WriteToDebugLog(logger, "GetDeviceBasicAsync", ex.Message);
            }

            if(ub != null)
            {
                device_info_result = await Common.GetAsJsonAsync<AzureTable.BasicDeviceInformation>(ub.Uri.ToString());
            }
            else _WriteToDebugLog(logger, "GetDeviceBasicAsync", "Url builder failed.");

            if (device_info_result == null) 
            {
                device_info_result = new AzureTable.BasicDeviceInformation();
                // The error text goes into the IP field behind the prefix from GetErrorPrefix, so
                // a caller reads failure from that field rather than from a null or an exception.
                device_info_result.IP = AzureTable.BasicDeviceInformation.GetErrorPrefix() + "Serial Number Not Found";
            }
            return device_info_result;
        }

        /// <summary>
        /// Blocking wrapper following the same thread-pool pattern as GetBasicDevice.
        /// </summary>
        public static AzureTable.DeviceInformation GetDeviceVerbose(string serialnumber, ILogger logger = null)
        {
            var t = Task.Run(async () =>
            {
                return await GetDeviceVerboseAsync(serialnumber, logger);
            });

            return t.Result;
        }

        /// <summary>
        /// Verbose counterpart over plain HTTP. A null from GetAsJsonAsync becomes Success false
        /// with a 404 message, the same failure shape UpdateDeviceInformation uses. A failed URL
        /// build returns the freshly constructed object, whose Success and ErrorMessage keep the
        /// type's defaults.
        /// </summary>
        public static async Task<AzureTable.DeviceInformation> GetDeviceVerboseAsync(string serialnumber, ILogger logger = null)
        {
            AzureTable.DeviceInformation device_info_result = new AzureTable.DeviceInformation();

            string url = _domain + "/api/devices/GetVerbose?serialnumber=" + WebUtility.UrlEncode(serialnumber) + "&access=x&version=x&data=x";
            UriBuilder ub = null;
            try
            {
                ub = new UriBuilder(Uri.UriSchemeHttp, url);
            }
            catch (Exception ex)
            {
                // Logged under the wrapper's name, GetDeviceVerbose, for both this and the message
                // below.
                _WriteToDebugLog(logger, "GetDeviceVerbose", ex.Message);
            }

            if (ub != null)
            {
                device_info_result = await Common.GetAsJsonAsync<AzureTable.DeviceInformation>(ub.Uri.ToString());
            }
            else _WriteToDebugLog(logger, "GetDeviceVerbose", "Url builder failed.");

            if (device_info_result == null)
            {
                device_info_result = new AzureTable.DeviceInformation();
                device_info_result.Success = false;
                device_info_result.ErrorMessage = "[ERROR] 404 Page Not Found";
            }

            return device_info_result;
        }


        /// <summary>
        /// GETs the getip endpoint over HTTP and returns the response body as text, unparsed. It
        /// returns an empty string when the URL, the request or the response stream fails.
        /// </summary>
        public static string GetIP()
        {
            string result = "";

            string url = _domain + "/api/devices/getip";
            UriBuilder ub = null;
            try
            {
                ub = new UriBuilder(Uri.UriSchemeHttp, url);
            }
            catch (Exception){}

            if (ub != null)
            {
                var request = (HttpWebRequest)WebRequest.Create(ub.Uri);
                request.UserAgent = "BeldaZa NVR";
                request.Method = "GET";
                HttpWebResponse response = null;

                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (Exception)
                {
                    response = null;
                }

                Stream s = null;
                if (response != null)
                {
                    try
                    {
                        s = response.GetResponseStream();
                    }
                    catch (Exception)
                    {
                    }
                }

                if (s != null)
                {
                    // The reader opens the response stream again; s only confirms that one was
                    // available.
                    using (var br = new StreamReader(response.GetResponseStream()))
                    {
                        result = br.ReadToEnd();
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns the configured domain exactly as read at type initialization, without a scheme.
        /// </summary>
        public static string GetDomain()
        {
            return _domain;
        }
    }
}
