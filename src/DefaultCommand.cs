/*
 * Does no work of its own: it hands the parsed shared options to SettingsDumper.Dump and exits
 * with code 0. Its constructor receives the client and HTTP services through dependency injection.
 */
using pvblocks_api;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

public sealed class DefaultCommand : AsyncCommand<DefaultCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IHttpService _httpService;

    public DefaultCommand(IClientService clientService, IHttpService httpService)
    {
        _clientService = clientService;
        _httpService = httpService;
    }

    public sealed class Settings : DefaultSettings
    {
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        await Task.CompletedTask;

        SettingsDumper.Dump(settings, settings.DebugArguments);
        return 0;
    }
}
