/*
 * Reads the site record through the PV-Blocks manager and prints its name in green, after pointing
 * the shared HTTP service at --host when one is given. The settings are then dumped and 0 is
 * returned.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using pvblocks_api;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

[Description("Gets data from the system.")]
[UsedImplicitly]
public sealed class GetSiteCommand : AsyncCommand<GetSiteCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;

    public GetSiteCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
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

        var site = await _pvblocksManager.GetSite();
        // Brackets in the name are doubled because the text goes through MarkupLine. A null name
        // prints as "Sitename is " with nothing after it.
        AnsiConsole.MarkupLine($"[green]Sitename is {site.Name?.Replace("[", "[[").Replace("]", "]]")}[/]");

        await Task.CompletedTask;

        SettingsDumper.Dump(settings, settings.DebugArguments);

        return 0;
    }
}
