/*
 * Fetches configuration values by name from an HTTP endpoint that returns a JSON object of string
 * keys to string values. The endpoint address comes from the SGCONFIGSTORE_URL environment
 * variable or a built-in fallback, with the requested names appended. The single-value helpers
 * fall back to a caller-supplied default. Every network or parse failure is swallowed, so callers
 * see only missing keys.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace MellaZa.WebAPI
{
    public static class AzureConfiguration
    {
        public static async Task<Dictionary<string, string>> GetConfigutationAsync(params string[] keynames)
        {
            string url = Environment.GetEnvironmentVariable("SGCONFIGSTORE_URL") ?? @"https://api.config-service.example/api/SGConfigStore?code=YOUR_FUNCTION_KEY&key=";

            // Names are comma-joined as given and appended to the address, which must already end
            // ready for them: asking for "A" and "B" appends "A,B".
            url += string.Join(",", keynames);

            return await _GetJSONAzureFunction(url);
        }

        public static Dictionary<string, string> GetConfigutation(params string[] keynames)
        {
            var task = Task.Run(async () =>
            {
                return await GetConfigutationAsync(keynames);
            });

            return task.Result;
        }


        public static async Task<string> GetOneConfigurationAsync(string keyname, string default_value)
        {
            string result = default_value;

            Dictionary<string, string> config = await GetConfigutationAsync(keyname);
            // The null check covers a response body of JSON null, which deserializes to null
            // rather than to an empty dictionary; a key the service omits leaves the default in
            // place.
            if (config != null && config.ContainsKey(keyname))
            {
                result = config[keyname];
            }

            return result;
        }

        public static string GetOneConfigutation(string keyname, string default_value)
        {
            var task = Task.Run(async () =>
            {
                return await GetOneConfigurationAsync(keyname, default_value);
            });

            return task.Result;
        }

        private static async Task<Dictionary<string, string>> _GetJSONAzureFunction(string url)
        {
            Dictionary<string, string> results     = new Dictionary<string, string>();

            using HttpClient           httpclient  = new HttpClient();

            string                     data        = string.Empty;
            try
            {
                // A failed request leaves data empty, so the method returns an empty dictionary
                // instead of throwing.
                data = await httpclient.GetStringAsync(url);

            }
            catch
            { 
            }

            if (string.IsNullOrEmpty(data) == false)
            {
                try
                { 
                    results = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
                }
                catch (Exception )
                {
                }
            }

            return results;
        }
    }
}
