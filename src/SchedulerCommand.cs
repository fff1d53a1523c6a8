/*
 * Queries, starts or stops the scheduler's pipelines through the PV-Blocks manager, based on three
 * independent flags. Each flag is checked in turn (status, then start, then stop), so several can
 * act in one run. A shared done flag records whether any of them did, and a red notice is printed
 * if none did. The --host override is applied first, and the exit code is 0.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using pvblocks_api;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

[Description("Update a sensor.")]
[UsedImplicitly]
public sealed class SchedulerCommand : AsyncCommand<SchedulerCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;

    public SchedulerCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    // ReSharper disable once ClassNeverInstantiated.Global
    public sealed class Settings : SystemSettings
    {
        [CommandOption("--status")]
        [Description("Status of the scheduler.")]
        public bool? Status { get; set; }

        [CommandOption("--start")]
        [Description("Start the scheduler.")]
        public bool Start { get; set; }

        [CommandOption("--stop")]
        [Description("Stop the scheduler.")]
        public bool Stop { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        if (!string.IsNullOrEmpty(settings.Hostname))
        {
            _httpService.Client = settings.Hostname;
        }

        bool done = false;

        if (settings.Status.HasValue)
        {
            if (settings.Status.Value == true)
            {
                done = true;
                if (await _pvblocksManager.GetPipelinesRunning())
                {
                    AnsiConsole.MarkupLine($"[green]Scheduler is active and running[/]");
                }
                else
                {
                    AnsiConsole.MarkupLine($"[red]Scheduler is not active[/]");
                }
            }
        }

        if (settings.Start == true)
        {
            done = true;
            AnsiConsole.Markup($"[green]Starting scheduler....[/]");
            await _pvblocksManager.SetPipelinesRunning(true);
            AnsiConsole.MarkupLine($"[green]done![/]");
        }

        // Checked after --start, so passing both flags starts the pipelines and then immediately
        // stops them, leaving them stopped.
        if (settings.Stop == true)
        {
            done = true;
            AnsiConsole.Markup($"[green]Halting scheduler....[/]");
            await _pvblocksManager.SetPipelinesRunning(false);
            AnsiConsole.MarkupLine($"[green]done![/]");
        }

        // The notice prints only when none of the three branches ran, for example when no flag or
        // only a false --status was given.
        if (!done)
        {
            AnsiConsole.MarkupLine($"[red]Nothing has been done[/]");
        }

        await Task.CompletedTask;

        SettingsDumper.Dump(settings, settings.DebugArguments);

        return 0;
    }
}
