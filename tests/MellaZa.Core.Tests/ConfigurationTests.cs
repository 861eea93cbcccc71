/*
 * Checks values read from the configuration store and the Service Bus relay details built from
 * them, down to the shared access signature inside a relay token.
 */
using System.Security.Cryptography;
using System.Text;
using MellaZa.ServiceBus;
using MellaZa.WebAPI;

namespace MellaZa.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public async Task Configuration_values_come_from_the_store()
        {
            // Three keys are asked for and one of them is absent, so the result holds two entries:
            // absent keys are left out, not mapped to null.
            var config = AzureConfiguration.GetConfigutation("TABLE_CONNECTION_STRING", "PUSHEMAIL_URL", "NO_SUCH_KEY");

            Assert.Equal(2, config.Count);
            Assert.StartsWith("http://localhost/api/pushemail", config["PUSHEMAIL_URL"]);
            // All three connection strings come back as the same development storage string.
            Assert.Equal("UseDevelopmentStorage=true", await Common.GetTableConnectionString());
            Assert.Equal("UseDevelopmentStorage=true", await Common.GetBlobConnectionString());
            Assert.Equal("UseDevelopmentStorage=true", await Common.GetQueueConnectionString());
        }

        [Fact]
        public async Task One_value_falls_back_to_its_default_only_when_absent()
        {
            // The default is used only for an absent key; a key that is present returns its stored
            // value.
            Assert.Equal("fallback", AzureConfiguration.GetOneConfigutation("NO_SUCH_KEY", "fallback"));
            Assert.Equal("443", await AzureConfiguration.GetOneConfigurationAsync("SAFEGUARD_WCFRELAY_PORT", "fallback"));
        }

        [Fact]
        public async Task Relay_values_and_namespace_come_from_the_store()
        {
            Assert.Equal("RootManageSharedAccessKey", Relay.GetSASKeyName());
            Assert.Equal(await Relay.GetSASKeyAsync(), Relay.GetSASKey());
            Assert.Equal("mellaza-relay.servicebus.example", await Relay.GetHostAsync());
            Assert.Equal("443", Relay.GetPort());
            Assert.Equal("relay-proxy.example", await Relay.GetAzureDomainProxyAsync());
            Assert.Equal("mellaza-relay", Relay.GetNamespace());
        }

        [Fact]
        public async Task Relay_info_ends_the_path_with_a_slash_unless_the_method_ends_with_a_tilde()
        {
            // With "status" the path becomes /SN42_HTTP/status/; a trailing tilde, as in
            // "status~", is dropped and no slash is added.
            var info = await Relay.GetHttpRelayInfo("SN42", "status");
            var bare = await Relay.GetHttpRelayInfo("SN42", "status~");

            Assert.Equal("https://mellaza-relay.servicebus.example/SN42_HTTP/status/", info["resourceuri"]);
            // The proxy URI keeps the same path and puts the proxy domain in place of the relay
            // host.
            Assert.Equal("https://relay-proxy.example/SN42_HTTP/status/", info["resourceuri_proxy"]);
            Assert.Equal("https://mellaza-relay.servicebus.example/SN42_HTTP/status", bare["resourceuri"]);
            Assert.Equal("RootManageSharedAccessKey", info["servicebuskeyname"]);
            Assert.StartsWith("SharedAccessSignature sr=" + System.Net.WebUtility.UrlEncode(info["resourceuri"]) + "&", info["ServiceBusAuthorization"]);
        }

        [Fact]
        public async Task Relay_token_is_signed_with_the_key_by_HMAC_SHA256()
        {
            string uri = "https://mellaza-relay.servicebus.example/SN7_HTTP/";
            // The token is "SharedAccessSignature " followed by sr, sig, se and skn fields joined
            // by &, with URL-encoded values.
            string token = await Relay.GetServiceBusTokenAsync(uri);

            var fields = token.Substring("SharedAccessSignature ".Length).Split('&').Select(f => f.Split('=', 2)).ToDictionary(f => f[0], f => System.Net.WebUtility.UrlDecode(f[1]));
            Assert.Equal(uri, fields["sr"]);
            Assert.Equal(Relay.GetSASKeyName(), fields["skn"]);
            long expiry = long.Parse(fields["se"]);
            // The expiry is in Unix seconds, about one hour (3600 seconds) ahead, checked within
            // 100 seconds either way.
            Assert.InRange(expiry - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 3500, 3700);
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(Relay.GetSASKey()));
            // The signature is the base64 form of an HMAC-SHA256, keyed with the UTF-8 bytes of
            // the SAS key, over the URL-encoded URI, a newline and the expiry text.
            string expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(System.Net.WebUtility.UrlEncode(uri) + "\n" + fields["se"])));
            Assert.Equal(expected, fields["sig"]);
        }
    }
}
