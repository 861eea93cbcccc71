/*
 * Sends notification emails by posting them as JSON to an HTTP endpoint whose URL is read from the
 * PUSHEMAIL_URL configuration entry. SendNotificationEmailAsync first serializes any attached
 * images with System.Text.Json and uploads them as a blob in the container used for video clips.
 * The value UploadBinaryFile returns goes out in the eat field, and success is judged from the
 * text the endpoint replies with. The outcome of sends is kept in one static error string read
 * through GetLastError. SendNotificationEmail wraps the async path for synchronous callers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Net;
using System.Net.Http;
using System.IO;
using Azure;
using Azure.Data.Tables;
using Azure.Data.Tables.Models;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage;
using MellaZa.WebAPI;
using System.Text.Json;
namespace MellaZa
{
    public class Email
    {
        /// <summary>
        /// One static value shared by every send, so under concurrent calls it holds whichever call
        /// wrote last. Each SendNotificationEmailAsync call clears it first.
        /// </summary>
        private static string _last_error = string.Empty;
        public static string GetLastError() { return _last_error; }
        /// <summary>
        /// Image blobs go into the same container name as video clip items.
        /// </summary>
        public static string GetContainerName() { return MellaZa.Video.VideoClipStorage.ClipItem.GetContainerName(); }
        public static async Task<bool> SendNotificationEmailAsync(List<string> sendto, string subject, string message_header, string message_body, List<KeyValuePair<string, byte[]>> message_body_images)
        {
            _last_error = string.Empty;

            // store image data in blob
            string url = string.Empty;
            // Without images no blob is written and url stays empty, so the eat field is sent as
            // an empty string.
            if (message_body_images != null && message_body_images.Count > 0)
            {
                // The list becomes a JSON array of Key/Value objects with each byte array as a
                // base64 string. A serialization failure yields an empty array, which is still
                // uploaded.
                byte[] data = _ToArray(message_body_images);
                // A fresh GUID name with the .eat extension keeps each upload from overwriting
                // another.
                string filename = Guid.NewGuid().ToString() + ".eat";
                BlobContainerClient bc = await GetContainer();
                url = AzureBlobs.UploadBinaryFile(bc, filename, data);
            }
            // Recipients are joined with commas into one sendto string, so ["a","b"] becomes
            // "a,b"; a null list throws here.
            string result = await _SendEmailPOST(string.Join(",", sendto), subject, message_header, message_body, url);
            bool success = true;
            // Any reply containing ERROR counts as failure, including the "ERROR"-prefixed text
            // _SendEmailPOST returns when it cannot send or read a 200 reply.
            if (!string.IsNullOrEmpty(result))
            {
                success = !result.Contains("ERROR");
            }
            else
            {
                // Reached only with an empty reply, so this stores "Error, No message".
                _last_error = (string.IsNullOrEmpty(result)) ? "Error, No message" : result;
            }

            return success;
        }
        public static bool SendNotificationEmail(List<string> sendto, string subject, string message_header, string message_body, List<KeyValuePair<string, byte[]>> message_body_images)
        {
            // Runs the async send on the thread pool and blocks until it finishes. Exceptions
            // reach the caller wrapped in an AggregateException from Result.
            Task<bool> t = Task.Run(async () => await SendNotificationEmailAsync(sendto, subject, message_header, message_body, message_body_images));
         
            return t.Result;
        }
        public  static  async Task<BlobContainerClient> GetContainer()
        {            
            // The blob connection string is fetched on every call, and a container client is built
            // from it and the clip container name.
            string connection_string = await Common.GetBlobConnectionString();
            BlobContainerClient container = AzureBlobs.GetBlobContainer(connection_string, GetContainerName());
            return container;
        }

        /// <summary>
        /// Returns an empty array instead of throwing when the object cannot be serialized.
        /// </summary>
        private static byte[] _ToArray(object serializable_object)
        {
            Byte[] data = new byte[0];
            try
            {
                data = JsonSerializer.SerializeToUtf8Bytes(serializable_object);
            }
            catch (Exception)
            {
                data = new Byte[0];
            }
            return data;
        }
        /// <summary>
        /// GET variant: every field is appended to the configured URL as a query parameter exactly
        /// as given, with the image blob name as eat.
        /// </summary>
        private static async Task<string> _SendEmail(string sendto, string subject, string message_header, string message_body, string imagedata_filename)
        {
            string result = "ERROR";
            string key = "PUSHEMAIL_URL";
            Dictionary<string, string> keys = await AzureConfiguration.GetConfigutationAsync(new string[] { key });
            if (keys.Count > 0)
            {
                string url = keys[key] + $"&sendto={sendto}&subject={subject}&eat={imagedata_filename}&bhead={message_header}&bmess={message_body}";
                HttpWebRequest web_request = (HttpWebRequest)WebRequest.Create(url);
                web_request.UserAgent = "SageGuard NVR";
                web_request.Method = "GET";
                HttpWebResponse? web_response = null;
                try
                {
                    // FromAsync adapts the Begin/End pair into an awaitable task. A failure
                    // appends its message to "ERROR", so the returned text still contains ERROR.
                    WebResponse wr = await Task.Factory.FromAsync<WebResponse>(web_request.BeginGetResponse, web_request.EndGetResponse, null);
                    web_response = (HttpWebResponse)wr;
                }
                catch (Exception ex)
                {
                    result += ex.Message;
                    web_response = null;
                }
                Stream? stream = null;
                if (web_response != null)
                {
                    try
                    {
                        stream = web_response.GetResponseStream();
                    }
                    catch (Exception ex)
                    {
                        result += ex.Message;
                    }
                }
                if (stream != null)
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        // A readable response replaces the whole result with the body, so a
                        // successful call returns exactly what the endpoint sent.
                        result = streamReader.ReadToEnd();
                    }
                }
            }
            else
            {
                result += " Failed to obtain email api url";
            }
            return result;
        }
        // Utilizes blob url 
        private static async Task<string> _SendEmailPOST_OLD(string sendto, string subject, string message_header, string message_body, string imagedata_url)
        {
            string result = "ERROR";
            string key = "PUSHEMAIL_URL";
            Dictionary<string, string> keys = await AzureConfiguration.GetConfigutationAsync(new string[] { key });
            if (keys.Count > 0)
            {
                string url = keys[key]; // no params in URL - all data in JSON body
                HttpWebRequest web_request = (HttpWebRequest)WebRequest.Create(url);
                web_request.UserAgent = "SageGuard NVR";
                web_request.Method = "POST";
                EmailData ed = new EmailData();
                ed.sendto = sendto;
                ed.subject = subject;
                ed.eat = imagedata_url;
                ed.bhead = message_header;
                ed.bmess = message_body;
                string postData = Newtonsoft.Json.JsonConvert.SerializeObject(ed);
                var data = Encoding.ASCII.GetBytes(postData);
                web_request.ContentType = "application/x-www-form-urlencoded";
                web_request.ContentLength = data.Length;
                // The body is fully written and the stream closed before the response is
                // requested, matching the ContentLength set from the byte count.
                using (var request_stream = web_request.GetRequestStream())
                {
                    request_stream.Write(data, 0, data.Length);
                }
                HttpWebResponse? web_response = null;
                try
                {
                    WebResponse wr = await Task.Factory.FromAsync<WebResponse>(web_request.BeginGetResponse, web_request.EndGetResponse, null);
                    web_response = (HttpWebResponse)wr;
                }
                catch (Exception ex)
                {
                    result += ex.Message;
                    web_response = null;
                }
                Stream? stream = null;
                if (web_response != null)
                {
                    try
                    {
                        stream = web_response.GetResponseStream();
                    }
                    catch (Exception ex)
                    {
                        result += ex.Message;
                    }
                }
                if (stream != null)
                {
                    using (StreamReader streamReader = new StreamReader(stream))
                    {
                        result = streamReader.ReadToEnd();
                    }
                }
            }
            else
            {
                result += " Failed to obtain email api url";
            }
            return result;
        }
        // Transfers email data in POST request
        private static async Task<string> _SendEmailPOST(string sendto, string subject, string message_header, string message_body, string imagedata_url)
        {
            string result = "ERROR";
            string key = "PUSHEMAIL_URL";
            Dictionary<string, string> keys = await AzureConfiguration.GetConfigutationAsync(new string[] { key });
            if (keys.Count > 0)
            {
                string url = keys[key]; // no params in URL - all data in JSON body
                var method = new HttpMethod("POST");
                using var request = new HttpRequestMessage(method,url);
                // EmailData property names become the JSON keys the endpoint receives, for example
                // {"sendto":"a,b","subject":...,"eat":...,"bhead":...,"bmess":...}.
                EmailData ed = new EmailData();
                ed.sendto = sendto;
                ed.subject = subject;
                ed.eat = imagedata_url;
                ed.bhead = message_header;
                ed.bmess = message_body;
                string postData = Newtonsoft.Json.JsonConvert.SerializeObject(ed);
                // UTF-8 keeps non-ASCII text in subjects and bodies intact.
                var data = Encoding.UTF8.GetBytes(postData);
                var byte_content = new ByteArrayContent(data);
                byte_content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                // A new HttpClient is created for each email and disposed with its response when
                // the send is done.
                using HttpClient httpclient = new HttpClient();
                request.Content = byte_content;
                HttpResponseMessage? response = null;
                try
                {
                    // A send exception leaves result as "ERROR" and its reason in the last error.
                    response = await httpclient.SendAsync(request);
                }
                catch (Exception ex) 
                {
                   _last_error = ex.Message;
                }
                using HttpResponseMessage? owned_response = response;
                try
                {
                    // Only a 200 OK reply replaces result with the body. Any other status, or a
                    // failure reading the body, leaves "ERROR".
                    if (response != null && response.StatusCode == HttpStatusCode.OK)
                        result = await response.Content.ReadAsStringAsync();
                }
                catch (Exception) 
                {
                    
                }
                
            }
            else
            {
                // Gives "ERROR Failed to obtain email api url", which SendNotificationEmailAsync
                // treats as failure.
                result += " Failed to obtain email api url";
            }
            return result;
        }
        /// <summary>
        /// Serialized as the request body. Its property names are the field names sent to the
        /// endpoint, so renaming one changes what the endpoint receives.
        /// </summary>
        private class EmailData
        {
            public string? sendto { get; set; }
            public string? subject { get; set; }
            public string? eat { get; set; }
            public string? bhead { get; set; }
            public string? bmess { get; set; }
        }
    }
}
