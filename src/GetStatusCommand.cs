/*
 * Asks the PV-Blocks manager whether the V1 API answers, and prints a green online line or a red
 * offline line accordingly. The --host override is applied first. The command returns 0 in both
 * cases, so the exit code does not reflect the result.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using pvblocks_api;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

[Description("Gets data from the system.")]
[UsedImplicitly]
public sealed class GetStatusCommand : AsyncCommand<GetStatusCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;

    public GetStatusCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    // ReSharper disable once ClassNeverInstantiated.Global
    public sealed class Settings : SystemSettings
    {
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        if (!string.IsNullOrEmpty(settings.Hostname))
        {
            _httpService.Client = settings.Hostname;
        }

        // This check is the only request the command makes; its true or false result picks the
        // message.
        if (await _pvblocksManager.IsV1ApiAvailable())
        {
            AnsiConsole.MarkupLine($"[green]System is online[/]");
        }
        else
        {
            AnsiConsole.MarkupLine($"[red]System is not online[/]");
        }

        await Task.CompletedTask;

        SettingsDumper.Dump(settings, settings.DebugArguments);

        return 0;
    }
}
