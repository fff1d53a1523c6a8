/*
 * Shows sensors from the PV-Blocks manager, either one sensor chosen by --id or the full list, as
 * indented JSON or a four-column table; CSV is refused with a message. ExecuteAsync applies --host
 * to the shared HTTP service and picks ShowSensor or ShowSensors from the id. It then passes the
 * settings to SettingsDumper and returns 0. Both display paths stop early with a message when the
 * manager returns null.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using pvblocks_api;
using ServiceStack.Text;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

[Description("Gets data from the system.")]
[UsedImplicitly]
public sealed class GetSensorCommand : AsyncCommand<GetSensorCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;

    public GetSensorCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    // ReSharper disable once ClassNeverInstantiated.Global
    public sealed class Settings : SystemSettings
    {
        [CommandOption("--id <SENSORID>")]
        [Description("Get info about the sensor.")]
        public int SensorId { get; set; } = 0;
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        if (!string.IsNullOrEmpty(settings.Hostname))
        {
            _httpService.Client = settings.Hostname;
        }

        // Zero or a negative id falls through to listing every sensor. For example, --id 7 shows
        // only sensor 7, while --id 0 or no option shows all of them.
        if (settings.SensorId > 0)
        {
            await ShowSensor(settings);
        }
        else
        {
            await ShowSensors(settings);
        }

        await Task.CompletedTask;

        SettingsDumper.Dump(settings, settings.DebugArguments);

        return 0;
    }

    private async Task ShowSensors(Settings settings)
    {
        var sensors = await _pvblocksManager.GetSensors();
        // A null list prints a notice and returns without other output. An empty list still prints
        // JSON "[]" or an empty table.
        if (sensors == null)
        {
            AnsiConsole.WriteLine("The sensor cannot be downloaded.");
            return;
        }

        switch (settings.OutputFormat)
        {
            case OutputFormat.Json:
                {
                    var options = new System.Text.Json.JsonSerializerOptions() { WriteIndented = true };
                    AnsiConsole.WriteLine(System.Text.Json.JsonSerializer.Serialize(sensors, options));
                    break;
                }
            case OutputFormat.Csv:
                // Sensors have no CSV rendering here, so only this notice is printed.
                AnsiConsole.WriteLine("CSV output format is not supported for this request.");
                break;
            case OutputFormat.Table:
                {
                    var table = new Table().RoundedBorder();

                    table.AddColumn("[grey]ID[/]");
                    table.AddColumn("[grey]Name[/]");
                    table.AddColumn("[grey]Description[/]");
                    table.AddColumn("[grey]Enabled[/]");

                    foreach (var item in sensors)
                    {
                        // Brackets are doubled so that names and descriptions are not read as
                        // Spectre markup tags; null fields fall back to the grey null marker.
                        string? description = item.Description?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                        string? name = item.Name?.ToString()?.Replace("[", "[[").Replace("]", "]]");

                        // Enabled is shown as a coloured Yes or No, so this column never uses the
                        // null marker.
                        table.AddRow(item.Id.ToString(), name ?? "[grey]null[/]", description ?? "[grey]null[/]", item.Enabled ? "[green]Yes[/]" : "[red]No[/]");
                    }
                    AnsiConsole.Write(table);
                }
                break;
        }
    }

    private async Task ShowSensor(Settings settings)
    {
        var sensor = await _pvblocksManager.GetSensor(settings.SensorId);
        // A null result is reported as a missing id. For example, --id 42 with no such sensor
        // prints that sensor 42 does not exist.
        if (sensor == null)
        {
            AnsiConsole.WriteLine($"The sensor with ID: {settings.SensorId}, does not exist");
            return;
        }

        switch (settings.OutputFormat)
        {
            case OutputFormat.Json:
                {
                    var options = new System.Text.Json.JsonSerializerOptions() { WriteIndented = true };
                    AnsiConsole.WriteLine(System.Text.Json.JsonSerializer.Serialize(sensor, options));
                    break;
                }
            case OutputFormat.Csv:
                AnsiConsole.WriteLine("CSV output format is not supported for this request.");
                break;
            case OutputFormat.Table:
                {
                    var table = new Table().RoundedBorder();

                    table.AddColumn("[grey]ID[/]");
                    table.AddColumn("[grey]Name[/]");
                    table.AddColumn("[grey]Description[/]");
                    table.AddColumn("[grey]Enabled[/]");

                    string? description = sensor.Description?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                    string? name = sensor.Name?.ToString()?.Replace("[", "[[").Replace("]", "]]");

                    // Uses the same four columns as the list view, but with a single row built
                    // from the one sensor.
                    table.AddRow(sensor.Id.ToString(), name ?? "[grey]null[/]", description ?? "[grey]null[/]", sensor.Enabled ? "[green]Yes[/]" : "[red]No[/]");
                    AnsiConsole.Write(table);
                }
                break;
        }
    }
}
