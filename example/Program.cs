// Does Crestron Home's part, which cannot run here: dotnet run --project example -- HOST PORT [USERNAME PASSWORD]
// Pairs the strip's devices, prints what they commit, and hands them the commands typed one a line:
// "ID COMMAND [PARAM]", "ID set KEY VALUE" or "ID ui".
using System;
using System.Linq;
using Crestron.RAD.Common.Interfaces.ExtensionDevice;
using Crestron.RAD.DeviceTypes.ExtensionDevice;
using Crestron.SimplSharp;
using Paired;

var gateway = new WattboxGateway();
// Credentials are replaced only when both are given; otherwise the defaults stay.
if (args.Length > 3)
{
    gateway.Username = args[2];
    gateway.Password = args[3];
}
// Prints each device once when it is paired, then again after each of its commits.
gateway.PairedDeviceAdded += (information, paired) =>
{
    void Print(AExtensionDevice device) => Console.WriteLine($"{information.Id} {information.Name}: "
        + string.Join(" ", device.CommittedValues.Select(value => $"{value.Key}={value.Value}")));
    Print((AExtensionDevice)paired);
    ((AExtensionDevice)paired).Committed += Print;
};
gateway.Initialize(new IPAddress(args[0]), int.Parse(args[1]));
gateway.Connect();

// Reads until input ends, then disconnects.
for (string line; (line = Console.ReadLine()) != null;)
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length < 2)
        continue;
    if (!gateway.PairedDevices.TryGetValue(words[0], out var paired))
    {
        Console.WriteLine($"No device with id {words[0]}");
        continue;
    }
    var device = (AExtensionDevice)paired;
    if (words[1] == "ui")
        Console.WriteLine(device.ReadUiDefinition(AppContext.BaseDirectory));
    else if (words[1] == "set" && words.Length > 3)
        Console.WriteLine(Set(device, words[2], words[3]).Result);
    else
        Console.WriteLine(device.DeliverCommand(words[1], words.Skip(2).ToArray()).Result);
}
gateway.Disconnect();
gateway.Dispose();

// Tries bool, then int, then falls back to string, so "5" is sent as int. The type must match the
// property's, or the device returns Exception.
static IOperationResult Set(AExtensionDevice device, string key, string value) =>
    bool.TryParse(value, out var flag) ? device.SetPropertyValue(key, flag)
    : int.TryParse(value, out var number) ? device.SetPropertyValue(key, number)
    : device.SetPropertyValue(key, value);
