/*
 * Holds the shared --apikey and --host options and two maintenance commands that work on one PV
 * block chosen by --id. SystemFixCommand looks the block up, picks the sensor names expected for
 * its type and flags every sensor whose name is not expected. After confirmation it disables the
 * flagged sensors that are enabled and deletes those already disabled. SystemRmPvblockCommand
 * looks the block up and deletes it after confirmation. Both apply --host to the shared HTTP
 * service before their requests and return 0 even when the id is unknown or 0.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using pvblocks_api;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

/// <summary>
/// Base settings for commands that talk to a PV-Blocks system. The commands apply Hostname only
/// when it is non-empty, so the null! default leaves the service's current client in place.
/// </summary>
public abstract class SystemSettings : DefaultSettings
{
    [CommandOption("-a|--apikey")]
    [Description("Apikey to use")]
    public string ApiKey { get; set; } = null!;

    [CommandOption("--host")]
    [Description("The hostname or ipaddress of the pvblocks system")]
    public string Hostname { get; set; } = null!;
}

[Description("Fixes settings in the system.")]
[UsedImplicitly]
public sealed class SystemFixCommand : AsyncCommand<SystemFixCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;

    public SystemFixCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    // ReSharper disable once ClassNeverInstantiated.Global
    public sealed class Settings : SystemSettings
    {
        [CommandOption("--id <PVBLOCKID>")]
        [Description("Get info about pvblock.")]
        public int PvBlockId { get; set; } = 0;
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        if (!string.IsNullOrEmpty(settings.Hostname))
        {
            _httpService.Client = settings.Hostname;
        }

        // With no --id (value 0), the command does nothing beyond dumping the settings.
        if (settings.PvBlockId > 0)
        {
            await FixPvBlock(settings);
        }

        await Task.CompletedTask;

        SettingsDumper.Dump(settings, settings.DebugArguments);

        return 0;
    }

    private async Task FixPvBlock(Settings settings)
    {
        var pvblock = (await _pvblocksManager.GetPvBlocks()).FirstOrDefault(p => p.Id == settings.PvBlockId);
        if (pvblock == null)
        {
            AnsiConsole.WriteLine($"The pvblock with ID: {settings.PvBlockId}, does not exist");
            return;
        }

        // The type string must match exactly. Each case supplies the names its sensors should
        // carry, and repeated entries set the expected count, for example four "irradiance"
        // entries for an RR-1730.
        switch (pvblock.Type)
        {
            case "RR-1720":
                await FixBlock(pvblock, new List<string> { "ivpoint", "ivcurve" });
                break;

            case "RR-1730":
                await FixBlock(pvblock, new List<string> { "irradiance", "irradiance", "irradiance", "irradiance" });
                break;

            case "RR-1740":
                await FixBlock(pvblock, new List<string> { "temperature", "temperature", "temperature", "temperature" });
                break;

            case "RR-1750":
                await FixBlock(pvblock, new List<string> { "humidity", "pv_temperature", "temperature", "ghi", "dni", "dhi", "wind_speed", "wind_direction", "rain", "pressure" });
                break;

            case "RR-1751":
                await FixBlock(pvblock, new List<string> { "xtilt", "ytilt", "temperature", "humidity", "irradiance", "xtilt", "ytilt", "temperature", "humidity", "irradiance", "xtilt", "ytilt", "temperature", "humidity", "irradiance", "xtilt", "ytilt", "temperature", "humidity", "irradiance" });
                break;

            case "VB-OWA":
                await FixBlock(pvblock, new List<string> { "sunrise", "temp", "temperature", "feels_like", "pressure", "humidity", "dew_point", "uvi", "clouds", "visibility", "wind_speed", "wind_deg", "weather", "dt", "sunset" });
                break;

            default:
                AnsiConsole.MarkupLine($"The blocktype: [red]\"" + pvblock.Type + "\"[/] cannot be fixed.");
                break;
        }
    }

    private async Task FixBlock(pvblocks_api.Model.PvBlock pvblock, List<string> nameList)
    {
        // The label is escaped for markup here, but the type is inserted as is.
        AnsiConsole.MarkupLine($"Fixing {pvblock.Type} block labeled: [green]{pvblock.Label.Replace("[", "[[").Replace("]", "]]")}[/].");

        AnsiConsole.Markup("Getting sensors....");

        // Flattens the sensors of every measurement device into one sequence. The query is
        // deferred, so each Count() and the foreach below enumerate it again.
        var sensors = pvblock.MeasurementDevices
            .Where(p => p.Sensors.Count > 0)
            .SelectMany(p => p.Sensors);

        AnsiConsole.MarkupLine($" [green]{sensors.Count()}[/]");

        // A count mismatch only prints a warning; analysis continues with whatever sensors were
        // found.
        if (sensors.Count() != nameList.Count)
        {
            AnsiConsole.MarkupLine($"[red]The amount of sensors expected ([green]{nameList.Count}[/]) differs from amount of the sensors found([green]{sensors.Count()}[/]).[/]");
        }

        AnsiConsole.WriteLine();

        AnsiConsole.MarkupLine($"Analyzing all sensors");

        var toDelete = new List<int>();
        var toDisable = new List<int>();
        int count = 0;
        foreach (var sensor in sensors)
        {
            count++;
            AnsiConsole.Markup($"[grey]{count}[/]:");

            AnsiConsole.Markup($" Sensor ID [green]{sensor.Id}[/] {sensor.Name.Replace("[", "[[").Replace("]", "]]")} ");
            // Membership is by name only, not by position or count. In an RR-1730 expecting four
            // "irradiance" sensors, a fifth "irradiance" sensor still passes, while an enabled
            // "temperature" sensor goes to the disable list.
            if (nameList.Contains(sensor.Name))
            {
                AnsiConsole.MarkupLine($"[green]OK![/]");
            }
            else
            {
                // Wrong sensors are split by state: enabled ones are only disabled in this run,
                // and only sensors already disabled are offered for deletion. Deleting a wrong
                // sensor that is still enabled therefore takes a second run.
                if (sensor.Enabled == true)
                {
                    AnsiConsole.MarkupLine($"[red]Wrong sensor![/]");
                    toDisable.Add(sensor.Id);
                }
                else
                {
                    AnsiConsole.MarkupLine($"[green]Wrong sensor, but already disabled![/]");
                    toDelete.Add(sensor.Id);
                }
            }
        }

        if (toDisable.Count > 0)
        {
            AnsiConsole.WriteLine();
            // Each list has its own prompt, so declining one still lets the other run.
            if (AnsiConsole.Confirm("Disable the wrong sensors?"))
            {
                foreach (var id in toDisable)
                {
                    AnsiConsole.MarkupLine($"Disabling sensor {id}");
                    await _pvblocksManager.EnableSensor(id, false);
                }
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine($"Done");
            }
        }

        if (toDelete.Count > 0)
        {
            AnsiConsole.WriteLine();
            if (AnsiConsole.Confirm("Delete the sensors that were already disabled?"))
            {
                foreach (var id in toDelete)
                {
                    AnsiConsole.MarkupLine($"Deleting sensor {id}");
                    await _pvblocksManager.DeleteSensor(id);
                }
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine($"Done");
            }
        }

        await Task.CompletedTask;
    }
}

/// <summary>
/// Deletes one PV block by id after showing its label in a confirmation prompt.
/// </summary>
[Description("Delete data from the system.")]
[UsedImplicitly]
public sealed class SystemRmPvblockCommand : AsyncCommand<SystemRmPvblockCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;

    public SystemRmPvblockCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    // ReSharper disable once ClassNeverInstantiated.Global
    public sealed class Settings : SystemSettings
    {
        [CommandOption("--id <PVBLOCKID>")]
        [Description("Delete this pvblock.")]
        public int PvBlockId { get; set; } = 0;
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        if (!string.IsNullOrEmpty(settings.Hostname))
        {
            _httpService.Client = settings.Hostname;
        }

        if (settings.PvBlockId > 0)
        {
            await DeletePvBlock(settings);
        }

        await Task.CompletedTask;

        SettingsDumper.Dump(settings, settings.DebugArguments);

        return 0;
    }

    private async Task DeletePvBlock(Settings settings)
    {
        // The id is resolved against the full block list first, so an unknown id prints a message
        // and no delete request is sent.
        var pvblock = (await _pvblocksManager.GetPvBlocks()).FirstOrDefault(p => p.Id == settings.PvBlockId);
        if (pvblock == null)
        {
            AnsiConsole.WriteLine($"The pvblock with ID: {settings.PvBlockId}, does not exist");
            return;
        }

        AnsiConsole.WriteLine();
        // The label is escaped because the prompt text is parsed as markup.
        if (AnsiConsole.Confirm("Delete this PVBlock: " + pvblock.Label.Replace("[", "[[").Replace("]", "]]")))
        {
            AnsiConsole.Markup($"Deleting.....");

            await _pvblocksManager.DeletePvBlock(pvblock.Id);

            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine($"Done");
        }
    }
}
