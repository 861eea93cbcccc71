// Stand-in, for this machine only, for the four servers that MellaZa.Core calls by address: the
// configuration store, the device-monitor web API, the legacy monitor and the push-email endpoint.
// stubs/run starts it beside Azurite with --config (stubs/config.json), --outbox (where email is
// delivered), --cert and --key (the self-signed localhost certificate for HTTPS).
using System.Security.Cryptography.X509Certificates;
using Azure.Data.Tables;
using Azure.Storage.Blobs;
using MellaZa;
using MellaZa.LegacyDataEncryption;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using DeviceMonitor = MellaZa.DeviceUtilities.Monitor;

var builder = WebApplication.CreateBuilder(args);
var config = JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(builder.Configuration["config"]!))!;
string outbox = builder.Configuration["outbox"]!;
// The clients build their URLs with no port, over HTTP, and over HTTPS for GetBasic and postdevice.
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(80);
    kestrel.ListenLocalhost(443, listen => listen.UseHttps(X509Certificate2.CreateFromPemFile(builder.Configuration["cert"]!, builder.Configuration["key"]!)));
});
var app = builder.Build();

// The storage account laid out as the production one stands; the library never creates these.
var tables = new TableServiceClient(config["TABLE_CONNECTION_STRING"]);
foreach (string table in new[] { new AzureTable.BasicDeviceInformation().GetTableName(), new AzureTable.DeviceInformation().GetTableName(),
                                 new AzureTable.DeviceCommand().GetTableName(), new AzureTable.DNSRecord().GetTableName(),
                                 SafeGuard.Core.Utilities.WebAPI.TableStorage.GetTableName() })
    tables.CreateTableIfNotExists(table);
new BlobContainerClient(config["BLOB_CONNECTION_STRING"], MellaZa.Mobile.Notification.NotificationIndexEntry.GetContainerName()).CreateIfNotExists();

static IResult Json(object? value) => Results.Text(JsonConvert.SerializeObject(value), "application/json");
static string Caller(HttpContext context) => context.Connection.RemoteIpAddress?.ToString() ?? string.Empty;

// Configuration store: the asked-for keys that config.json holds.
app.MapGet("/api/SGConfigStore", (string? key) =>
    Json((key ?? string.Empty).Split(',').Where(config.ContainsKey).ToDictionary(name => name, name => config[name])));

// Device-monitor web API, whose server side is the library's own device registry.
app.MapPost("/api/devices/postdevice", async (HttpRequest request) =>
{
    var device = JsonConvert.DeserializeObject<AzureTable.DeviceInformation>(await new StreamReader(request.Body).ReadToEndAsync());
    await DeviceMonitor.AddUpdateDeviceAsync_internal(device!);
    return Json(device);
});
app.MapGet("/api/devices/GetBasic", async (string? serialnumber) => Json(await DeviceMonitor.GetBasicDeviceAsync(serialnumber!)));
app.MapGet("/api/devices/GetVerbose", async (string? serialnumber) => Json(await DeviceMonitor.GetVerboseDeviceAsync(serialnumber!)));
app.MapGet("/api/devices/getip", Caller);

// Legacy monitor: the caller's address in the legacy encoding, for a device that names itself.
app.MapGet("/ip.asp", (HttpContext context, string? name) => string.IsNullOrEmpty(name) ? string.Empty : DataEncryption.Encrypt(Caller(context)));

// Push-email endpoint: delivers by appending the message to the outbox file.
var outbox_lock = new object();
app.MapPost("/api/pushemail", async (HttpRequest request) =>
{
    var message = JObject.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    string sendto = (string?)message["sendto"] ?? string.Empty;
    if (string.IsNullOrWhiteSpace(sendto))
        return "ERROR: no recipients";
    lock (outbox_lock)
        File.AppendAllText(outbox, message.ToString(Formatting.None) + Environment.NewLine);
    return "Sent to " + sendto;
});

app.Run();
