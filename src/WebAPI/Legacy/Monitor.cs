/*
 * Reports a device to a legacy monitor host with one HTTP GET whose query values are mostly passed
 * through DataEncryption.Encrypt, then returns the reply decrypted. The host is read from
 * LEGACY_MONITOR_HOST when the class is first used, with a fixed fallback. A failure to get, read
 * or decrypt the response yields an empty string.
 */
using MellaZa.LegacyDataEncryption;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;

namespace MellaZa.WebAPI.Legacy
{
    public class Monitor
    {
        private static string _host = Environment.GetEnvironmentVariable("LEGACY_MONITOR_HOST") ?? "legacy-monitor.example";

        /// <summary>
        /// dvrports is joined with commas and sent unencrypted; for example, [80, 8000] becomes
        /// 80,8000. A null list throws in String.Join before any request is made. The created and
        /// time values use DateTime.Now.ToString(), so their text follows the current culture.
        /// </summary>
        public static string Send(string serialnumber, int web_port, List<int> dvrports, string internalIP)
        {
            string result = string.Empty;
            string url = "http://";
            url += _host;
            url += String.Format("/ip.asp?name={0}&port={1}&pass={2}&created={3}&driveinfo={4}&dvrinfo={5}", DataEncryption.Encrypt(serialnumber, false), DataEncryption.Encrypt(web_port.ToString(), false), DataEncryption.Encrypt("noused", false), DateTime.Now.ToString(), DataEncryption.Encrypt("noused", false), DataEncryption.Encrypt("noused", false));
            url += String.Format("&version={0}&internalip={1}&dvrports={2}&time={3}", DataEncryption.Encrypt("3.3", false), DataEncryption.Encrypt(internalIP, false), String.Join(",", dvrports), DateTime.Now.ToString());

            // Request creation sits outside any try, so a malformed host throws to the caller; the
            // later steps catch their own errors.
            var request = (HttpWebRequest)WebRequest.Create(url);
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
                try
                {
                    using (var br = new StreamReader(response.GetResponseStream()))
                    {
                        result = br.ReadToEnd();
                        // Only a non-empty body is decrypted; an empty body is returned as an
                        // empty string.
                        if (!string.IsNullOrEmpty(result)) result = DataEncryption.Decrypt(result);
                    }
                }
                catch (Exception)
                {
                    result = string.Empty;
                }
            }
            return result;
        }
    }
}
