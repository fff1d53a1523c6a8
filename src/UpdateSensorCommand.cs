/*
 * Looks a sensor up by id through the pvblocks manager. If it is found, the command applies the
 * enable change and then the description change, each only when its option was given, and prints
 * progress. With neither option, the command only checks that the sensor exists. When the hostname
 * option is set, it redirects the shared HTTP service before the first request.
 */
using System.ComponentModel;
using pvblocks_api;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

/// <summary>
/// Sets the enabled flag and/or the description of one sensor; an unknown id exits with 1.
/// </summary>
[Description("Update a sensor.")]
[UsedImplicitly]
public sealed class UpdateSensorCommand : AsyncCommand<UpdateSensorCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;

    public UpdateSensorCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    // ReSharper disable once ClassNeverInstantiated.Global
    public sealed class Settings : SystemSettings
    {
        /// <summary>
        /// When --id is omitted it stays 0, so the lookup then asks for sensor 0.
        /// </summary>
        [CommandOption("--id <SENSORID>")]
        [Description("The id of the sensor.")]
        public int SensorId { get; set; } = 0;

        /// <summary>
        /// Null when the option is absent, which skips the enable step. Any given value is sent as
        /// it is.
        /// </summary>
        [CommandOption("--enable")]
        [Description("Enable the sensor (--enable false disables it).")]
        public bool? Enable { get; set; }

        /// <summary>
        /// Only null skips the description step, so an empty string is still sent.
        /// </summary>
        [CommandOption("--description <DESCRIPTION>")]
        [Description("Set the description of the sensor.")]
        public string? Description { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // The target changes before GetSensor, so every later call goes to the same host. Without
        // the option, whatever Client already holds is used.
        if (!string.IsNullOrEmpty(settings.Hostname))
        {
            _httpService.Client = settings.Hostname;
        }

        var sensor = await _pvblocksManager.GetSensor(settings.SensorId);
        if (sensor == null)
        {
            AnsiConsole.WriteLine($"The sensor with ID: {settings.SensorId}, does not exist");
            return 1;
        }

        if (settings.Enable.HasValue)
        {
            AnsiConsole.Markup(settings.Enable.Value ? "Enabling sensor...." : "Disabling sensor....");
            await _pvblocksManager.EnableSensor(sensor.Id, settings.Enable.Value);
            AnsiConsole.MarkupLine($"[green]done![/]");
        }

        if (settings.Description != null)
        {
            AnsiConsole.Markup($"Setting description....");
            await _pvblocksManager.SetSensorDescription(sensor.Id, settings.Description);
            AnsiConsole.MarkupLine($"[green]done![/]");
        }

        // Reached only on success, since a missing sensor returns before this line.
        SettingsDumper.Dump(settings, settings.DebugArguments);

        return 0;
    }
}
