/*
 * Serves relay connection settings (SAS key name, SAS key, host, proxy host and port) from a
 * static cache filled from the Azure configuration store, and builds relay URIs and shared access
 * signature tokens from them. Every getter first runs the cache initializer, which fetches the
 * five values only while the cache is empty or one of the four core values is empty.
 * GetHttpRelayInfo combines the cached values into one dictionary of URIs, credentials and a
 * signed authorization token. The synchronous getters block on the async initializer.
 */
using MellaZa.WebAPI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace MellaZa.ServiceBus
{
    public static class Relay
    {
        /// <summary>
        /// Starts empty; after the first load it always holds all five SAFEGUARD_WCFRELAY keys,
        /// with missing configuration values stored as empty strings, so the indexers in the
        /// getters do not throw.
        /// </summary>
        private static Dictionary<string, string> _cache = new Dictionary<string, string>();
        public static async Task<string> GetSASKeyNameAsync()
        {
            await _InitRelayConfigValuesAsync();
            return _cache["SAFEGUARD_WCFRELAY_SAS_KEYNAME"];
        }
        public static string GetSASKeyName()
        {
            _InitRelayConfigValues();
            return _cache["SAFEGUARD_WCFRELAY_SAS_KEYNAME"];
        }
        public static async Task<string> GetSASKeyAsync()
        {
            await _InitRelayConfigValuesAsync();
            return _cache["SAFEGUARD_WCFRELAY_SAS_KEY"];
        }
        public static string GetSASKey()
        {
            _InitRelayConfigValues();
            return _cache["SAFEGUARD_WCFRELAY_SAS_KEY"];
        }
        public static async Task<string> GetHostAsync()
        {
            await _InitRelayConfigValuesAsync();
            return _cache["SAFEGUARD_WCFRELAY_HOST"];
        }
        public static async Task<string> GetAzureDomainProxyAsync()
        {
            await _InitRelayConfigValuesAsync();
            return _cache["SAFEGUARD_WCFRELAY_HOST_PROXY"];
        }
        public static string GetHost()
        {
            _InitRelayConfigValues();
            return _cache["SAFEGUARD_WCFRELAY_HOST"];
        }
        public static async Task<string> GetNamespaceAsync()
        {
            await _InitRelayConfigValuesAsync();
            // Only the first dot-separated label is kept, so a host of "myns.a.b" yields "myns";
            // an empty host, or one without a dot, yields an empty string.
            string retval = _cache["SAFEGUARD_WCFRELAY_HOST"];
            if (!string.IsNullOrEmpty(retval) && retval.Contains("."))
            {
                var parts = retval.Split('.');
                retval = parts[0];
            }
            else
                retval = string.Empty;

            return retval;
        }
        public static string GetNamespace()
        {
            Task<string> task = Task.Run(async () => { return await GetNamespaceAsync(); });
            return task.Result;
        }
        public static async Task<string> GetPortAsync()
        {
            await _InitRelayConfigValuesAsync();
            return _cache["SAFEGUARD_WCFRELAY_PORT"];
        }
        public static string GetPort()
        {
            _InitRelayConfigValues();
            return _cache["SAFEGUARD_WCFRELAY_PORT"];
        }
        static async Task<bool> _InitRelayConfigValuesAsync()
        {
            string key_keyname = "SAFEGUARD_WCFRELAY_SAS_KEYNAME";
            string key_key = "SAFEGUARD_WCFRELAY_SAS_KEY";
            string key_host = "SAFEGUARD_WCFRELAY_HOST";
            string key_port = "SAFEGUARD_WCFRELAY_PORT";
            string key_host_azure = "SAFEGUARD_WCFRELAY_HOST_PROXY";

            // The count check guards the indexers that follow it. An empty proxy host alone does
            // not cause a refetch, but any empty core value makes every call fetch again.
            if (_cache.Count == 0 ||
                string.IsNullOrEmpty(_cache[key_keyname]) ||
                string.IsNullOrEmpty(_cache[key_key]) ||
                string.IsNullOrEmpty(_cache[key_host]) ||
                string.IsNullOrEmpty(_cache[key_port]))
            {
                // The configuration call's result becomes the new cache, so any key it omits is
                // first added with an empty value.
                Dictionary<string, string> retval = await AzureConfiguration.GetConfigutationAsync(new string[] { key_keyname, key_key, key_host, key_port, key_host_azure });
                if (!retval.ContainsKey(key_keyname))
                    retval[key_keyname] = string.Empty;
                if (!retval.ContainsKey(key_key))
                    retval[key_key] = string.Empty;
                if (!retval.ContainsKey(key_host))
                    retval[key_host] = string.Empty;
                if (!retval.ContainsKey(key_port))
                    retval[key_port] = string.Empty;
                if (!retval.ContainsKey(key_host_azure))
                    retval[key_host_azure] = string.Empty;

                // The fetched values, every key now present, replace the cache in a single
                // assignment, so concurrent readers never see a dictionary being written or one
                // missing a key.
                _cache = retval;
            }
            return true;
        }
        static bool _InitRelayConfigValues()
        {
            // Blocks the caller on the async initializer through Task.Run; the bool result is
            // always true.
            Task<bool> task = Task.Run(async () => { return await _InitRelayConfigValuesAsync(); });
            return task.Result;
        }

        public static async Task<string> GetServiceBusTokenAsync(string url)
        {
            return _CreateServiceBusToken(url, await GetSASKeyNameAsync(), await GetSASKeyAsync());
        }
        public static string GetServiceBusToken(string url)
        {
            return _CreateServiceBusToken(url, GetSASKeyName(), GetSASKey());
        }

        public static async Task<Dictionary<string, string>> GetHttpRelayInfo(string serial_number, string web_method)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            dict["host"] = await GetHostAsync();
            dict["port"] = await GetPortAsync();
            dict["host_proxy"] = await GetAzureDomainProxyAsync();

            string host = dict["host"];
            string host_proxy = dict["host_proxy"];
            string terminating_slash = "/";

            // A trailing '~' on the web method is removed and suppresses the trailing slash.
            // Serial "S1" with "status~" gives the path "/S1_HTTP/status", while "status" gives
            // "/S1_HTTP/status/".
            if (!string.IsNullOrEmpty(web_method) && web_method.EndsWith('~'))
            {
                web_method = web_method.Substring(0, web_method.Length - 1);
                terminating_slash = "";
            }

            // An empty or non-numeric port, as stored when the configuration lacks one, makes
            // Convert.ToInt32 throw FormatException.
            UriBuilder ub = new UriBuilder(Uri.UriSchemeHttps, host, Convert.ToInt32(dict["port"]), $"/{serial_number}_HTTP/{web_method}{terminating_slash}");
            dict["resourceuri"] = ub.Uri.ToString();
            ub = new UriBuilder(Uri.UriSchemeHttps, host_proxy, Convert.ToInt32(dict["port"]), $"/{serial_number}_HTTP/{web_method}{terminating_slash}");
            dict["resourceuri_proxy"] = ub.Uri.ToString();
            dict["servicebuskeyname"] = await GetSASKeyNameAsync();
            dict["servicebuskey"] = await GetSASKeyAsync();
            // The token is signed over the direct-host URI, the same one stored as resourceuri,
            // not over the proxy URI.
            ub = new UriBuilder(Uri.UriSchemeHttps, host, Convert.ToInt32(dict["port"]), $"/{serial_number}_HTTP/{web_method}{terminating_slash}");
            dict["ServiceBusAuthorization"] = await GetServiceBusTokenAsync(ub.Uri.ToString());

            return dict;
        }
        static string _CreateServiceBusToken(string resourceUri, string keyName, string key)
        {
            // The expiry is Unix time in seconds plus 3600, so each token is valid for one hour
            // from creation.
            TimeSpan sinceEpoch = DateTime.UtcNow - new DateTime(1970, 1, 1);
            var expiry = Convert.ToString((int)sinceEpoch.TotalSeconds + 3600);

            // This follows the Service Bus shared access signature scheme: the HMAC-SHA256 of the
            // URL-encoded URI, a newline and the expiry, keyed with the UTF-8 bytes of the SAS
            // key.
            string stringToSign = System.Net.WebUtility.UrlEncode(resourceUri) + "\n" + expiry;

            using System.Security.Cryptography.HMACSHA256 hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(key));
            string signature = Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(stringToSign)));
            // The base64 signature is URL-encoded because it can contain '+', '/' and '='; the key
            // name is inserted without encoding.
            string token = string.Format(System.Globalization.CultureInfo.InvariantCulture, "SharedAccessSignature sr={0}&sig={1}&se={2}&skn={3}", System.Net.WebUtility.UrlEncode(resourceUri), System.Net.WebUtility.UrlEncode(signature), expiry, keyName);
            return token;
        }
    }
}
