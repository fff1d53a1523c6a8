// Plain stand-in for the pvblocks measurement system (the real one commands hardware and is not
// rebuilt): a small web app on loopback that answers the client's API requests from a state
// loaded from a JSON file and applies the changes it is asked for in memory. Received firmware is
// saved beside the state file as firmware-GUID.bin, and every reset and InfluxDB line it receives
// is printed on its console; it also answers the InfluxDB v2 write request.
// Start: PvBlocksSystem --state STATE.json --urls http://127.0.0.1:PORT [--apikey KEY]
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using pvblocks_api.Model;
using pvblocks_api.Model.RecordUtils;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();
var app = builder.Build();

var statePath = Path.GetFullPath(app.Configuration["state"] ?? throw new ArgumentException("Give the state file with --state FILE"));
var json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
var state = JsonSerializer.Deserialize<SystemState>(File.ReadAllText(statePath), json)!;
var apikey = app.Configuration["apikey"];

// Requests carrying another key than the one the stand-in was started with are refused; the
// InfluxDB write endpoint carries its own token.
app.Use(async (context, next) =>
{
    if (!string.IsNullOrEmpty(apikey) && !context.Request.Path.StartsWithSegments("/api/v2")
        && context.Request.Headers["X-Api-Key"] != apikey)
    {
        context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return;
    }
    await next();
});

var devices = () => state.PvBlocks.SelectMany(b => b.MeasurementDevices);
var sensors = () => devices().SelectMany(d => d.Sensors);
Block? BlockByGuid(Guid guid) => state.PvBlocks.FirstOrDefault(b => b.UniqueIdentifier == guid);
IResult Found<T>(T? item) => item == null ? Results.NotFound() : Results.Ok(item);
IResult ChangeSensor(int id, Action<Sensor> change)
{
    var sensor = sensors().FirstOrDefault(s => s.Id == id);
    if (sensor != null) change(sensor);
    return Found(sensor);
}

app.MapGet("/api/Status", () => Results.Ok(new { online = true }));
app.MapGet("/api/Site", () => state.Site);
app.MapGet("/api/Scheduler", () => state.SchedulerRunning);
app.MapPost("/api/Scheduler", ([FromBody] bool running) => state.SchedulerRunning = running);

app.MapGet("/api/Sensors", () => sensors());
app.MapGet("/api/Sensors/{id:int}", (int id) => Found(sensors().FirstOrDefault(s => s.Id == id)));
app.MapPost("/api/Sensors/{id:int}/enabled", (int id, [FromBody] bool enabled) => ChangeSensor(id, s => s.Enabled = enabled));
app.MapPost("/api/Sensors/{id:int}/description", (int id, [FromBody] string description) => ChangeSensor(id, s => s.Description = description));
app.MapDelete("/api/Sensors/{id:int}", (int id) =>
    devices().Sum(d => d.Sensors.RemoveAll(s => s.Id == id)) > 0 ? Results.NoContent() : Results.NotFound());

app.MapGet("/api/PvDevices", () => state.PvDevices);
app.MapGet("/api/PvDevices/{id:int}", (int id) => Found(state.PvDevices.FirstOrDefault(d => d.Id == id)));
app.MapGet("/api/PvDevices/meteo", () => state.MeteoDeviceId);
app.MapGet("/api/Influx", () => state.Influx);

// The device's information, one line for each of its 15 properties, then a header line and the
// rows from `from` to `to`.
app.MapGet("/api/Measurements/{id:int}/calibrated", (int id, DateTime from, DateTime to, bool skipDeviceInfo) =>
{
    if (state.PvDevices.FirstOrDefault(d => d.Id == id) is not { } device) return Results.NotFound();
    var measurements = state.Measurements.Where(m => m.PvDeviceId == id).ToList();
    var columns = measurements.SelectMany(m => m.Values.Keys).Distinct().ToList();
    var lines = skipDeviceInfo ? new List<string>() : typeof(PvDevice).GetProperties().Select(p => $"# {p.Name}: {p.GetValue(device)}").ToList();
    lines.Add(string.Join(",", columns.Prepend("timestamp")));
    lines.AddRange(measurements.Where(m => m.Timestamp >= from && m.Timestamp <= to).Select(m => string.Join(",",
        columns.Select(c => m.Values.TryGetValue(c, out var v) ? v.ToString(CultureInfo.InvariantCulture) : "").Prepend($"{m.Timestamp:yyyy-MM-dd HH:mm:ss}"))));
    return Results.Text(string.Join("\n", lines) + "\n", "text/csv");
});

// The InfluxDB v2 write endpoint: prints each line-protocol record it receives.
app.MapPost("/api/v2/write", async (HttpRequest request, string org, string bucket) =>
{
    if (request.Headers.Authorization != $"Token {state.Influx.Token}") return Results.Unauthorized();
    var body = await new StreamReader(request.Body).ReadToEndAsync();
    foreach (var line in body.Split('\n', StringSplitOptions.RemoveEmptyEntries))
    {
        Console.WriteLine($"influx {org}/{bucket}: {line}");
    }
    return Results.NoContent();
});

app.MapGet("/api/PvBlocks", () => state.PvBlocks);
app.MapDelete("/api/PvBlocks/{id:int}", (int id) => state.PvBlocks.RemoveAll(b => b.Id == id) > 0 ? Results.NoContent() : Results.NotFound());
app.MapGet("/api/PvBlocks/{id:int}/status", (int id) => Found(state.PvBlocks.FirstOrDefault(b => b.Id == id)?.Status));
app.MapPost("/api/PvBlocks/{id:int}/reset", (int id) =>
{
    if (id != 0 && state.PvBlocks.All(b => b.Id != id)) return Results.NotFound();
    Console.WriteLine(id == 0 ? "reset pvbase" : $"reset pvblock {id}");
    return Results.Ok(true);
});

app.MapPost("/api/Hardware/{guid:guid}/blink", (Guid guid) =>
{
    if (BlockByGuid(guid) is not { } block) return Results.NotFound();
    Console.WriteLine($"blink pvblock {block.Id}");
    return Results.Ok(true);
});
app.MapPost("/api/Hardware/{guid:guid}/firmware", (Guid guid, [FromBody] byte[] firmware) =>
{
    if (BlockByGuid(guid) is not { } block) return Results.NotFound();
    File.WriteAllBytes(Path.Combine(Path.GetDirectoryName(statePath)!, $"firmware-{guid}.bin"), firmware);
    Console.WriteLine($"firmware for pvblock {block.Id}: {firmware.Length} bytes");
    return Results.Ok(true);
});
// Answers a block command with the command and the parameters it was given.
app.MapPost("/api/Hardware/{guid:guid}/sendCommand", (Guid guid, CommandNameObject command) =>
    BlockByGuid(guid) is { } block && block.AvailableCommands.Any(c => c.Name == command.CommandName)
        ? Results.Ok(new { pvblock = block.Id, command = command.CommandName, parameters = command.Parameters, result = "done" })
        : Results.NotFound());

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"listening on {string.Join(", ", app.Urls)}"));
app.Run();

public class Block : PvBlock
{
    public PvBlockStatus? Status { get; set; }
}

public class SystemState
{
    public Site Site { get; set; } = new();
    public bool SchedulerRunning { get; set; }
    public List<Block> PvBlocks { get; set; } = new();
    public List<PvDevice> PvDevices { get; set; } = new();
    public int MeteoDeviceId { get; set; }
    public List<Measurement> Measurements { get; set; } = new();
    public InfluxData Influx { get; set; } = new();
}

public class Measurement
{
    public int PvDeviceId { get; set; }
    public DateTime Timestamp { get; set; }
    public Dictionary<string, double> Values { get; set; } = new();
}
