/*
 * Resets the PV base and/or one PV block through the PV-Blocks manager, asking for confirmation
 * before each reset. The base is handled first when --base is set, then the block named by --id,
 * which is looked up in the block list before any reset. ExecuteAsync does not touch the HTTP
 * service's client.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using pvblocks_api;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

[Description("Reset the pv-base or another pvblock.")]
[UsedImplicitly]
public sealed class ResetCommand : AsyncCommand<ResetCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;

    public ResetCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    // ReSharper disable once ClassNeverInstantiated.Global
    public sealed class Settings : DefaultSettings
    {
        [CommandOption("--id")]
        [Description("The id of the PVBlock.")]
        public int PvBlockId { get; set; } = 0;

        [CommandOption("--base")]
        [Description("Reset the PVBase")]
        public bool Pvbase { get; set; } = false;
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        if (settings.Pvbase)
        {
            AnsiConsole.WriteLine();
            if (AnsiConsole.Confirm($"Reset the PVBase?"))
            {
                AnsiConsole.Markup($"Resetting.....");
                // Block id 0 is the value passed to reset the base itself.
                await _pvblocksManager.ResetPvblock(0);
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine($"Done");
            }
            else
            {
                // Declining the base reset ends the command with 0 before --id is looked at, so
                // SettingsDumper is not reached.
                return 0;
            }
        }

        if (settings.PvBlockId > 0)
        {
            // The id is checked against the full block list so that an unknown id is reported,
            // with exit code 1, instead of being sent to the reset call.
            var pvblock = (await _pvblocksManager.GetPvBlocks()).FirstOrDefault(p => p.Id == settings.PvBlockId);
            if (pvblock == null)
            {
                AnsiConsole.WriteLine($"The pvblock with ID: {settings.PvBlockId}, does not exist");
                return 1;
            }
            AnsiConsole.WriteLine();
            if (AnsiConsole.Confirm($"Reset the PVBlock with id: {settings.PvBlockId}?"))
            {
                AnsiConsole.Markup($"Resetting.....");
                await _pvblocksManager.ResetPvblock(settings.PvBlockId);
                AnsiConsole.WriteLine();
                AnsiConsole.MarkupLine($"Done");
            }
            else
            {
                return 0;
            }
        }
        else
        {
            // Without an id, only an empty line is printed here, whether or not the base was
            // reset.
            AnsiConsole.MarkupLine($"");
        }

        SettingsDumper.Dump(settings, settings.DebugArguments);

        await Task.CompletedTask;

        return 0;
    }
}
