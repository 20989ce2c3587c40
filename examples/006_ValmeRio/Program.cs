// 006 example: parse launch options, resolve the hotkey, and plan an efficiency route over an
// AreaMonsterSnapshot read from the JSON file given with --feed.
using System.Text.Json;
using System.Text.Json.Serialization;
using MultiPilotRadar;
using TorraLix.Runtime;
using ValmeRio.Radar;
using ValmeRio.Shared;

var options = SidecarOptions.Parse(args);
var hotkey = RadarHotkeyBinding.ParseOrDefault(options.Hotkey);
Console.WriteLine($"hotkey: {hotkey.DisplayText} (modifiers 0x{hotkey.ModifierFlags:X}, key 0x{hotkey.VirtualKey:X2})");
Console.WriteLine($"route self-test: {(EfficiencyRoutePlanner.RunSelfTest() ? "pass" : "FAIL")}");
if (options.FeedPath is null)
{
    Console.Error.WriteLine("usage: --feed <snapshot.json> [--hotkey TEXT]");
    return 2;
}

var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
var snapshot = JsonSerializer.Deserialize<AreaMonsterSnapshot>(File.ReadAllText(options.FeedPath), jsonOptions)!;
var plan = new EfficiencyRoutePlanner().Plan(snapshot, SpeedMappingRouteSettings.Default, 1.0, snapshot.AreaHash);
if (plan is null)
{
    Console.WriteLine("route: no objective");
    return 1;
}

Console.WriteLine($"target: {plan.Target.Kind} \"{plan.Target.Name}\" at ({plan.Target.X}, {plan.Target.Y}), terrain-aware {plan.TerrainAware}");
Console.WriteLine("waypoints: " + string.Join(" -> ", plan.Waypoints.Select(point => $"({point.X}, {point.Y})")));
return 0;
