// Uses MellaZa.Core as a caller would, against the stand-ins that stubs/run starts.
using MellaZa;
using MellaZa.Mobile;
using DeviceRegistry = MellaZa.DeviceUtilities.Monitor;
using MonitorClient = MellaZa.WebAPI.DeviceUtilities.Monitor;

// Two devices register through the device-monitor web API.
foreach (var (serial, ip) in new[] { ("EXAMPLE-0001", "203.0.113.10"), ("EXAMPLE-0002", "203.0.113.20") })
{
    var device = new AzureTable.DeviceInformation { SerialNumber = serial, ExternalIP = ip, InternalIP = "192.168.1.10", Port = "8000", Version = "3.3" };
    var reply = MonitorClient.UpdateDeviceInformation(device);
    Console.WriteLine($"registered {serial}: {reply.Success} ({reply.ErrorMessage})");
}
var basic = MonitorClient.GetBasicDevice("EXAMPLE-0001");
Console.WriteLine($"EXAMPLE-0001 is at {basic.IP}:{basic.Port}, last seen {basic.Data}");

// A command waits for the device, which reads it once.
await DeviceRegistry.AddUpdateDeviceCommandAsync(new AzureTable.DeviceCommand { SerialNumber = "EXAMPLE-0001", Command = "reboot", CommandData = "now" });
var command = DeviceRegistry.GetDeviceCommand("EXAMPLE-0001");
Console.WriteLine($"command for EXAMPLE-0001: {command.Command} {command.CommandData} (pending: {command.Success})");

// A phone's notification index, uploaded and listed.
var entry = new Notification.NotificationIndexEntry { Serialnumber = "EXAMPLE-0001", DeviceID = "phone-1", CameraID = 2, Sitename = "Front door", Time = DateTime.Now, Title = "Motion", Message = "Motion on camera 2" };
Notification.UploadIndex(entry);
foreach (var index in await Notification.GetIndexes("phone-1", "EXAMPLE-0001", entry.Time))
    Console.WriteLine($"notification {index.Filename}: {index.Title}, {index.Message}, at {index.Sitename}");
