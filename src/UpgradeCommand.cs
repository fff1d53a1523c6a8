/*
 * Finds the pvblock whose unique identifier equals the parsed --guid among every block the manager
 * lists, then checks that the firmware file exists. It then reads the whole file and passes its
 * bytes, with the guid, to the manager's upgrade call. The hostname option redirects the shared
 * HTTP service first, and both checks return before any upload.
 */
using System.ComponentModel;
using pvblocks_api;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

/// <summary>
/// Sends a firmware file to the pvblock with the given unique identifier; an unknown guid or a
/// missing file exits with 1.
/// </summary>
[Description("Upgrade the firmware of a pvblock.")]
[UsedImplicitly]
public sealed class UpgradeCommand : AsyncCommand<UpgradeCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;

    public UpgradeCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    // ReSharper disable once ClassNeverInstantiated.Global
    public sealed class Settings : SystemSettings
    {
        [CommandOption("--guid <GUID>")]
        [Description("The unique identifier of the pvblock.")]
        public string? Guid { get; set; }

        [CommandOption("--file <FILE>")]
        [Description("The firmware file.")]
        public string? Filename { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        if (!string.IsNullOrEmpty(settings.Hostname))
        {
            _httpService.Client = settings.Hostname;
        }

        // The parse result is not checked. Missing or unparsable text leaves guid as Guid.Empty,
        // so the match depends on whether any block has an empty identifier.
        System.Guid.TryParse(settings.Guid, out var guid);
        var pvblock = (await _pvblocksManager.GetPvBlocks()).FirstOrDefault(p => p.UniqueIdentifier == guid);
        if (pvblock == null)
        {
            AnsiConsole.WriteLine($"The pvblock with GUID: {settings.Guid}, does not exist");
            return 1;
        }

        // File.Exists gives false for null, so an omitted --file also ends here.
        if (!File.Exists(settings.Filename))
        {
            // Square brackets are doubled so that the path prints literally instead of being
            // parsed as markup.
            AnsiConsole.MarkupLine("[red]The file <" + settings.Filename?.Replace("[", "[[").Replace("]", "]]") + "> does not exist[/]");
            return 1;
        }

        AnsiConsole.Markup($"Upgrading PVBlock {pvblock.Id}.....");
        // The whole file is read into memory and sent in one call.
        await _pvblocksManager.UpgradeFirmware(guid, await File.ReadAllBytesAsync(settings.Filename));
        AnsiConsole.MarkupLine($"Done");

        SettingsDumper.Dump(settings, settings.DebugArguments);

        return 0;
    }
}
