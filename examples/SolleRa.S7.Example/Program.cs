// Example: starts the PLC stand-in at 127.0.0.1 (stubs/S7.Net/SimulatedPlc.cs; a real PLC takes its
// place in production), loads settings.json, writes its nodes and reads them back.
using Newtonsoft.Json;
using S7.Net;
using SolleRa.S7;

// Runs one round trip against the PLC named line1. It connects, waits until the CPU reports
// running, gives each configured node a sample value by its title, writes all nodes, then reads
// them back in bulk and reads Speed singly as a float. The device is created before ConnectAsync
// so that the connection finds it, and since it is the first using declaration it is disposed
// last.
using var device = new SimulatedPlc("127.0.0.1").AddDataBlock(1, 64);

var settings = JsonConvert.DeserializeObject<S7PlcSettings>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "settings.json")))!;
var config = settings.Get("line1")!;
using var plc = settings.GetPlc("line1")!;

await plc.ConnectAsync();
// Polls every 50 ms for at most 5 seconds; on timeout it carries on and only prints the state.
var deadline = DateTime.Now.AddSeconds(5);
while (!plc.IsRunning && DateTime.Now < deadline)
    await Task.Delay(50);
Console.WriteLine($"{plc.Name}: connected {plc.IsConnected}, running {plc.IsRunning}");

var values = new Dictionary<string, object>
{
    ["Running"] = true, ["Count"] = (short)1234, ["Speed"] = 3.5f, ["Total"] = 9.875, ["Name"] = "hello"
};
foreach (var node in config.Nodes)
{
    // A node whose Title is not one of these five keys throws KeyNotFoundException.
    node.Value = values[node.Title];
    Console.WriteLine($"write {node.Title} = {node.Value}");
}
Console.WriteLine($"written nodes: {plc.WriteNodes(config.Nodes)}");

foreach (var (title, value) in plc.ReadNodes(config.Nodes))
    Console.WriteLine($"read  {title} = {value}");
Console.WriteLine($"ReadNode<float> Speed = {plc.ReadNode<float>(config.GetNode("Speed")!)}");
