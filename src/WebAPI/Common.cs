/*
 * Static helpers that read storage and queue connection strings from configuration and send JSON,
 * GET and DELETE requests over HttpClient. The Patch, Post and synchronous wrappers all pass
 * through to the cancellable SendAsJsonAsync. That method serializes the body, sends it, and turns
 * a 200 OK response into U: by JSON deserialization, or, when U is string, by returning the raw
 * text. Every request method creates and disposes its own HttpClient per call, so no client or
 * header state is shared between calls. Most failures do not reach the caller: they are logged
 * when a logger is given, and the method returns default, null or an empty array.
 */
using Newtonsoft.Json;
using SafeGuard.Core.Utilities.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MellaZa.WebAPI
{
    public static class Common
    {
        /// <summary>
        /// Returns datetime formatted as "yyyy-MM-dd-HH-mm-ss-fff" using the invariant culture. Used for generating files witn dates in the filename.
        /// </summary>
        public static string DATETIME_FILE_FORMAT { get { return "yyyy-MM-dd-HH-mm-ss-fff"; } }

        /// <summary>
        /// Asks the configuration source for the single table account key and returns its value, or
        /// an empty string when the result lacks that key. The queue and blob variants below follow
        /// the same pattern with their own keys.
        /// </summary>
        public static async Task<string> GetTableConnectionString()
        {
            var config = await AzureConfiguration.GetConfigutationAsync(new string[] { AzureTable.GetTableAccountConnectionStringKey() });
            return config.ContainsKey(AzureTable.GetTableAccountConnectionStringKey()) ? config[AzureTable.GetTableAccountConnectionStringKey()] : string.Empty;
        }

        public static async Task<string> GetQueueConnectionString()
        {
            var config = await AzureConfiguration.GetConfigutationAsync(new string[] { ServiceBus.Queue.GetQueueAccountConnectionStringKey() });
            return config.ContainsKey(ServiceBus.Queue.GetQueueAccountConnectionStringKey()) ? config[ServiceBus.Queue.GetQueueAccountConnectionStringKey()] : string.Empty;
        }

        public static async Task<string> GetBlobConnectionString()
        {
            var config = await AzureConfiguration.GetConfigutationAsync(new string[] { AzureBlobs.GetBlobAccountConnectionStringKey() });
            return config.ContainsKey(AzureBlobs.GetBlobAccountConnectionStringKey()) ? config[AzureBlobs.GetBlobAccountConnectionStringKey()] : string.Empty;
        }

        /// <summary>
        /// Null headers become an empty dictionary here. SendAsJsonAsync treats null and empty
        /// alike, so either way no extra headers are sent.
        /// </summary>
        public static async Task<U> PatchAsJsonAsync<T, U>(string url, T data, Dictionary<string, string> headers = null, ILogger logger = null)
        {
            if (headers == null) headers = new Dictionary<string, string>();

            return await Common.SendAsJsonAsync<T, U>(url, new HttpMethod("PATCH"), data, headers, logger);
        }

        /// <summary>
        /// Posts without cancellation. The overload below forwards a caller's token instead.
        /// </summary>
        public static async Task<U> PostAsJsonAsync<T, U>(string url, T data, Dictionary<string, string> headers = null, ILogger logger = null)
        {
            return await Common.SendAsJsonAsync<T, U>(url, HttpMethod.Post, data, headers, logger);
        }

        public static async Task<U> PostAsJsonAsync<T, U>(string url, T data, CancellationToken ct, Dictionary<string, string> headers = null, ILogger logger = null)
        {
            return await Common.SendAsJsonAsync<T, U>(url, HttpMethod.Post, data, ct, headers, logger);
        }

        /// <summary>
        /// Sends a Javascript Object Notation (JSON) request to the specified endpoint
        /// </summary>
        /// <typeparam name="T">The type of data added to the body of the request</typeparam>
        /// <typeparam name="U">The expected return type of the request</typeparam>
        /// <param name="url">The endpoint expected to accept the JSON request</param>
        /// <param name="method">The HTTP method [e.g. PATCH, PUT, POST, DELETE, etc]</param>
        /// <param name="data">The data to be serialized as JSON</param>
        /// <returns>The result of the request cast to the appropriate type</returns>
        public static async Task<U> SendAsJsonAsync<T, U>(string url, HttpMethod method, T data, Dictionary<string, string> headers = null, ILogger logger = null)
        {
            // Passes CancellationToken.None, so this call ends only on completion, a send failure
            // or HttpClient's own timeout.
            return await SendAsJsonAsync<T, U>(url, method, data, CancellationToken.None, headers, logger);
        }

        /// <summary>
        /// Builds Newtonsoft settings that write dates in the Microsoft \/Date(...)\/ form and
        /// convert them to UTC. These match the date options SendAsJsonAsync sets inline, without
        /// its rule that skips null values.
        /// </summary>
        private static Newtonsoft.Json.JsonSerializerSettings _SetMicrosoftDateFormatSettings()
        {
            Newtonsoft.Json.JsonSerializerSettings microsoftDateFormatSettings = new Newtonsoft.Json.JsonSerializerSettings
            {
                DateFormatHandling = Newtonsoft.Json.DateFormatHandling.MicrosoftDateFormat,
                DateTimeZoneHandling = Newtonsoft.Json.DateTimeZoneHandling.Utc,
            };
            return microsoftDateFormatSettings;
        }

        /// <summary>
        /// Core sender. Only a 200 OK with a non-empty body, arriving while the token is not
        /// cancelled, produces a value. Any other status (201 and 204 included), an empty body, a
        /// cancelled token or any caught exception yields default(U), with at most an Info log
        /// entry.
        /// </summary>
        public static async Task<U> SendAsJsonAsync<T, U>(string url, HttpMethod method, T data, CancellationToken ct, Dictionary<string, string> headers = null, ILogger logger = null)
        {
            // A string payload is sent as-is. A null or empty string falls through to the
            // serializer, so it goes out as a JSON literal rather than an empty body.
            string json = typeof(T) == typeof(string) ? data as string : string.Empty;
            if (string.IsNullOrEmpty(json)) json = JsonConvert.SerializeObject(data, Newtonsoft.Json.Formatting.None, new Newtonsoft.Json.JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, DateFormatHandling = DateFormatHandling.MicrosoftDateFormat, DateTimeZoneHandling = DateTimeZoneHandling.Utc });
            // Stays default unless the success path assigns it, and that default is what every
            // failure branch returns.
            U result = default(U);
            try
            {
                using var request = new HttpRequestMessage(method, url);
                // The body is UTF-8 bytes with an explicit application/json content type and no
                // charset parameter.
                var buffer = Encoding.UTF8.GetBytes(json);
                var byte_content = new ByteArrayContent(buffer);
                byte_content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

                if (headers != null && headers.Count > 0)
                {
                    // The bool result of TryAddWithoutValidation is ignored, so a header the
                    // request collection refuses is dropped without notice.
                    foreach (var header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }

                using var httpclient = new HttpClient();
                request.Content = byte_content;
                HttpResponseMessage response = null;
                try
                {
                    // Send errors, cancellation through ct included, are caught here and leave
                    // response null. The branch below then logs Null Response after the Error1
                    // entry.
                    response = await httpclient.SendAsync(request, ct);
                }
                catch (Exception ex)
                {
                    if (logger != null) logger.Write(Loglevel.Info, "MellaZa.WebAPI.Common", "SendAsJsonAsync", "Error1 : " + ex.Message);
                }
                using HttpResponseMessage owned_response = response;

                // The token is checked again after sending, so a cancellation that arrives after a
                // 200 is still treated as failure and logged as Cancelled by token.
                if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK && !ct.IsCancellationRequested)
                {
                    var string_data = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(string_data))
                    {
                        // For any U other than string, the body is parsed as JSON, and a parse
                        // error jumps to the outer catch, logged as Error2. For string, ChangeType
                        // hands back the raw text unchanged, so a JSON-quoted string body keeps
                        // its quotes.
                        if (typeof(U) != typeof(string))
                        {
                            result = JsonConvert.DeserializeObject<U>(string_data);
                        }
                        else result = (U)Convert.ChangeType(string_data, typeof(U));
                    }
                    else
                    {
                        if (logger != null) logger.Write(Loglevel.Info, "MellaZa.WebAPI.Common", "SendAsJsonAsync", "Error : No Data In Reponse");
                    }
                }
                else
                {
                    if (response != null)
                    {
                        if(response.StatusCode != System.Net.HttpStatusCode.OK)
                        {
                            if (logger != null) logger.Write(Loglevel.Info, "MellaZa.WebAPI.Common", "SendAsJsonAsync", "Status Not Ok : " + response.StatusCode.ToString());
                        }
                        else
                        {
                            if (logger != null) logger.Write(Loglevel.Info, "MellaZa.WebAPI.Common", "SendAsJsonAsync", "Cancelled by token");

                        }
                       
                    }    
                    else if (logger != null) logger.Write(Loglevel.Info, "MellaZa.WebAPI.Common", "SendAsJsonAsync", "Null Response");
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the send itself, such as a malformed URL in the
                // HttpRequestMessage constructor or a deserialization error.
                if (logger != null) logger.Write(Loglevel.Info, "MellaZa.WebAPI.Common", "SendAsJsonAsync", "Error2 : " + ex.Message);
            }

            return result;
        }

        /// <summary>
        /// Runs the async post on the thread pool and blocks on Result, so the awaits inside do not
        /// need the caller's synchronization context. An exception that escapes, such as a
        /// serialization failure before the try in SendAsJsonAsync, surfaces wrapped in
        /// AggregateException.
        /// </summary>
        public static U PostAsJson<T, U>(string url, T data, Dictionary<string, string> headers = null)
        {
            var t = Task.Run(async () =>
        {
            return await PostAsJsonAsync<T, U>(url, data, headers);
        });

            return t.Result;
        }

        /// <summary>
        /// Uses the same success rule as SendAsJsonAsync, but with no body, token or logger: only a
        /// 200 OK with non-empty content yields a value. Every failure is swallowed and default(T)
        /// is returned.
        /// </summary>
        public static async Task<T> GetAsJsonAsync<T>(string url, Dictionary<string, string> headers = null)
        {
            T result = default(T);
            try
            {
                using var httpclient = new HttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Get, url);

                if (headers != null && headers.Count > 0)
                {
                    // Headers.Add validates each header, so an invalid or content-only header
                    // throws. The outer catch then returns default(T) without sending.
                    foreach (var header in headers) request.Headers.Add(header.Key, header.Value);
                }

                HttpResponseMessage response = null;
                try
                {
                    response = await httpclient.SendAsync(request);
                }
                catch (Exception)
                {
                }
                using HttpResponseMessage owned_response = response;

                if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var string_data = await response.Content.ReadAsStringAsync();
                    if (!string.IsNullOrEmpty(string_data))
                    {
                        if (typeof(T) != typeof(string))
                        {
                            result = JsonConvert.DeserializeObject<T>(string_data);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(string_data)) result = (T)Convert.ChangeType(string_data, typeof(T));
                        }
                    }
                }
            }
            catch { }

            return result;
        }

        /// <summary>
        /// Blocking wrapper using the same thread-pool pattern as PostAsJson.
        /// </summary>
        public static T GetAsJson<T>(string url, Dictionary<string, string> headers = null)
        {
            var t = Task.Run(async () =>
            {
                return await GetAsJsonAsync<T>(url, headers);
            });

            return t.Result;
        }

        /// <summary>
        /// Returns null on any failure. GetStreamAsync throws on a non-success status, so error
        /// responses also end as null rather than as a stream of the error body.
        /// </summary>
        public static async Task<Stream> GetAsStreamAsync(string url, Dictionary<string, string> headers = null)
        {
            Stream stream = null;

            try
            {
                using var httpclient = new HttpClient();
                using var request = new HttpRequestMessage(HttpMethod.Get, url);

                if (headers != null && headers.Count > 0)
                {
                    foreach (var item in headers)
                    {
                        // Remove before Add replaces any existing default value for that name
                        // instead of appending a second one.
                        httpclient.DefaultRequestHeaders.Remove(item.Key);
                        httpclient.DefaultRequestHeaders.Add(item.Key, item.Value);
                    }
                }

                try
                {
                    stream = await httpclient.GetStreamAsync(url);
                }
                catch (Exception)
                {
                }
            }
            catch { }

            return stream;
        }

        /// <summary>
        /// Unlike GetAsStreamAsync, failure gives an empty array rather than null, so callers check
        /// Length. GetByteArrayAsync also throws on a non-success status, which lands in the empty
        /// catch.
        /// </summary>
        public static async Task<byte[]> GetByteArrayAsync(string url, Dictionary<string, string> headers = null)
        {
            byte[] data = new byte[] { };

            try
            {
                using var httpclient = new HttpClient();
                var request = new HttpRequestMessage(HttpMethod.Get, url);

                if (headers != null && headers.Count > 0)
                {
                    foreach (var item in headers)
                    {
                        httpclient.DefaultRequestHeaders.Remove(item.Key);
                        httpclient.DefaultRequestHeaders.Add(item.Key, item.Value);
                    }
                }

                try
                {
                    data = await httpclient.GetByteArrayAsync(url);
                }
                catch (Exception)
                {
                }
            }
            catch { }

            return data;
        }

        /// <summary>
        /// Sends DELETE with the headers set as client defaults. As in the other helpers, only a
        /// 200 OK with a non-empty body produces a value. Errors are logged at Error level with
        /// just the exception message.
        /// </summary>
        public static async Task<T> DeleteAsync<T>(string url, Dictionary<string, string> headers = null, ILogger logger = null)
        {
            T result = default(T);
            try
            {
                using var httpclient = new HttpClient();
                if (headers != null && headers.Count > 0)
                {
                    // Add throws on a duplicate or invalid header; the outer catch logs it and no
                    // request is sent.
                    foreach (var header in headers) httpclient.DefaultRequestHeaders.Add(header.Key, header.Value);
                }

                HttpResponseMessage response = null;
                try
                {
                    response = await httpclient.DeleteAsync(url);
                }
                catch (Exception ex)
                {
                    logger?.Write(Loglevel.Error, ex.Message);
                }
                using HttpResponseMessage owned_response = response;

                if (response != null && response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var string_data = await response.Content.ReadAsStringAsync();

                    if (!string.IsNullOrEmpty(string_data))
                    {
                        if (typeof(T) != typeof(string))
                        {
                            result = JsonConvert.DeserializeObject<T>(string_data);
                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(string_data)) result = (T)Convert.ChangeType(string_data, typeof(T));
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                logger?.Write(Loglevel.Error, ex.Message);
            }

            return result;
        }

    }
}
