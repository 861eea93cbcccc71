/*
 * Holds which vision features a device may use and until when, and converts itself to and from
 * JSON for storage as a record's data.
 */
using System;
using System.Reflection.Metadata;

namespace MellaZa.Congnitive.Vision
{
    public class DeviceAuthorization
    {
        public string   SerialNumber { get; set; } = null;
        public bool     OCREnabled   { get; set; } = false;
        public bool     FACEEnabled  { get; set; } = false;
        public DateTime Expiration   { get; set; } = DateTime.MinValue;

        public string ToJson()
        {
            string json = string.Empty;

            json = Newtonsoft.Json.JsonConvert.SerializeObject(this);

            return json;
        }

        public static DeviceAuthorization FromJson(string json)
        {
            DeviceAuthorization auth = null;

            // Null, empty or malformed JSON all yield null instead of throwing; properties missing
            // from the JSON keep their defaults, such as an Expiration of DateTime.MinValue.
            if (string.IsNullOrEmpty(json) == false)
            {
                try
                {
                    auth = Newtonsoft.Json.JsonConvert.DeserializeObject<DeviceAuthorization>(json);
                }
                catch (Exception)
                { 
                }
            }

            return auth;
        }
    }
}
