/*
 * Drives the Common HTTP helpers against a local echo listener and against a bare TCP socket. JSON
 * goes out with POST, PATCH, PUT and DELETE and is read back as a typed object or as raw text, and
 * a header dictionary reaches the server. Each call must close its connection. A reply other than
 * 200, an empty body or a missing server must give null or an empty array.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using MellaZa.WebAPI;
using Newtonsoft.Json;

namespace MellaZa.Tests
{
    /// <summary>
    /// The other end is a small HTTP listener on 127.0.0.1 that echoes each request as JSON:
    /// path /missing answers 404, path /empty answers 200 with no body.
    /// </summary>
    public class HttpHelperTests : IDisposable
    {
        /// <summary>
        /// The listener sends this back for each request: the HTTP method, the body as received and
        /// the X-Token header.
        /// </summary>
        public class Echo
        {
            public string Method { get; set; }
            public string Body { get; set; }
            public string Token { get; set; }
        }

        readonly HttpListener _listener = new HttpListener();
        readonly string _url;

        public HttpHelperTests()
        {
            // Binding to port 0 lets the system pick a free port, which is then released so that
            // the HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(_url);
            _listener.Start();
            // The serving loop runs in the background and answers one request at a time.
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            _ = Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = await _listener.GetContextAsync(); } catch { return; }
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    byte[] reply = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new Echo { Method = context.Request.HttpMethod, Body = body, Token = context.Request.Headers["X-Token"] }));
                    string path = context.Request.Url.AbsolutePath;
                    context.Response.StatusCode = path == "/missing" ? 404 : 200;
                    if (path != "/empty") context.Response.OutputStream.Write(reply);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => _listener.Close();

        /// <summary>
        /// This is the header dictionary that the helpers take; the listener echoes X-Token back as
        /// Token.
        /// </summary>
        static Dictionary<string, string> Token => new Dictionary<string, string> { ["X-Token"] = "t1" };

        [Fact]
        public async Task Json_is_sent_with_each_method_and_the_reply_read_back()
        {
            var posted = Common.PostAsJson<Echo, Echo>(_url + "post", new Echo { Body = "b" }, Token);
            // Null members are left out when the object is sent, which gives {"Body":"b"}, and the
            // header arrives as Token t1.
            Assert.Equal(("POST", "{\"Body\":\"b\"}", "t1"), (posted.Method, posted.Body, posted.Token));
            Assert.Equal("PATCH", (await Common.PatchAsJsonAsync<Echo, Echo>(_url, new Echo())).Method);
            Assert.Equal("PUT", (await Common.SendAsJsonAsync<string, Echo>(_url, HttpMethod.Put, "{\"raw\":1}")).Method);
            // A string payload is sent as it stands, not serialized a second time as a JSON
            // string.
            Assert.Equal("{\"raw\":1}", (await Common.PostAsJsonAsync<string, Echo>(_url, "{\"raw\":1}", CancellationToken.None)).Body);
            // Dates go out in the Microsoft format, so the Unix epoch becomes \/Date(0)\/.
            Assert.Equal("{\"When\":\"\\/Date(0)\\/\"}", (await Common.PostAsJsonAsync<object, Echo>(_url, new { When = DateTime.UnixEpoch })).Body);
            // Asking for string as the reply type returns the raw body text.
            Assert.StartsWith("{\"Method\":\"POST\"", await Common.PostAsJsonAsync<Echo, string>(_url, new Echo()));
        }

        [Fact]
        public async Task Gets_and_deletes_read_typed_text_stream_and_bytes()
        {
            Assert.Equal(("GET", "t1"), ((await Common.GetAsJsonAsync<Echo>(_url, Token)).Method, Common.GetAsJson<Echo>(_url, Token).Token));
            Assert.StartsWith("{\"Method\":\"GET\"", Common.GetAsJson<string>(_url));
            // The returned stream belongs to the caller, which disposes it.
            using (var reader = new StreamReader(await Common.GetAsStreamAsync(_url, Token)))
                Assert.Contains("\"Token\":\"t1\"", reader.ReadToEnd());
            Assert.Contains("\"Token\":\"t1\"", Encoding.UTF8.GetString(await Common.GetByteArrayAsync(_url, Token)));
            Assert.Equal(("DELETE", "t1"), ((await Common.DeleteAsync<Echo>(_url, Token)).Method, (await Common.DeleteAsync<Echo>(_url, Token)).Token));
        }

        [Fact]
        public async Task Each_call_closes_its_connection_when_done()
        {
            // A raw TCP server lets the test see the connection itself, not just the HTTP
            // exchange.
            var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/";
            var calls = new Func<Task>[]
            {
                () => Common.PostAsJsonAsync<Echo, Echo>(url, new Echo()),
                () => Common.GetAsJsonAsync<Echo>(url),
                async () => (await Common.GetAsStreamAsync(url)).Dispose(),
                () => Common.GetByteArrayAsync(url),
                () => Common.DeleteAsync<Echo>(url),
            };
            foreach (var call in calls)
            {
                Task done = call();
                using TcpClient connection = await server.AcceptTcpClientAsync();
                NetworkStream stream = connection.GetStream();
                var buffer = new byte[65536];
                Assert.True(await stream.ReadAsync(buffer) > 0);
                // A minimal HTTP/1.1 reply with the two-byte body {} completes each call.
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: 2\r\n\r\n{}"));
                await done;
                // A read that returns zero means the client closed the connection; this must
                // happen within five seconds after the call finishes.
                var closed = Task.Run(async () => { while (await stream.ReadAsync(buffer) > 0) { } });
                Assert.Same(closed, await Task.WhenAny(closed, Task.Delay(TimeSpan.FromSeconds(5))));
            }
            server.Stop();
        }

        [Fact]
        public async Task A_reply_other_than_200_or_no_server_gives_the_default()
        {
            // A 404 gives null. The next call gets a 200 with an empty body and, asking for a
            // string, still gets null.
            Assert.Null(await Common.PostAsJsonAsync<Echo, Echo>(_url + "missing", new Echo()));
            Assert.Null(await Common.PostAsJsonAsync<Echo, string>(_url + "empty", new Echo()));
            Assert.Null(await Common.GetAsJsonAsync<Echo>(_url + "missing"));
            Assert.Null(await Common.DeleteAsync<Echo>(_url + "missing"));
            Assert.Null(await Common.GetAsStreamAsync(_url + "missing"));
            // Byte reads give an empty array, not null.
            Assert.Empty(await Common.GetByteArrayAsync(_url + "missing"));
            // With the listener closed no server answers, and the call gives null instead of
            // throwing.
            _listener.Close();
            Assert.Null(await Common.GetAsJsonAsync<Echo>(_url));
        }
    }
}
