/*
 * Changes and shows the stored API key and hostname. For each option given, it updates the
 * ClientService configuration, pushes the same value into the live HTTP service, and saves the
 * file. With no options, the command only prints the current values in a table.
 */
using System;
using Spectre.Console;
using Spectre.Console.Cli;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Net.Http;

namespace DordaLor.PvBlocks.Cli;

[Description("Configure this client.")]
public sealed class ConfigCommand : AsyncCommand<ConfigCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly pvblocks_api.IHttpService _httpService;

    public ConfigCommand(IClientService clientService, pvblocks_api.IHttpService httpService)
    {
        _clientService = clientService;
        _httpService = httpService;
    }

    public sealed class Settings : DefaultSettings
    {
        [CommandOption("-a|--apikey")]
        [Description("Set Apikey to use")]
        public string? ApiKey { get; set; }

        [CommandOption("--host")]
        [Description("The hostname or ipaddress of the pvblocks system")]
        public string? Hostname { get; set; }
    }

    public override async Task<int> ExecuteAsync([NotNull] CommandContext context, [NotNull] Settings settings)
    {
        if (!String.IsNullOrEmpty(settings.ApiKey))
        {
            if (settings.Verbosity == Verbosity.Diagnostic) AnsiConsole.WriteLine("Writing new ApiKey");
            // Both the saved configuration and the HTTP service are updated, so later calls in
            // this run use the new key as well.
            _clientService.ClientConfiguration!.ApiKey = settings.ApiKey;
            _httpService.Apikey = settings.ApiKey;
            _clientService.SaveConfiguration();
        }
        if (!String.IsNullOrEmpty(settings.Hostname))
        {
            if (settings.Verbosity == Verbosity.Diagnostic) AnsiConsole.WriteLine("Writing new Hostname");
            _clientService.ClientConfiguration!.Hostname = settings.Hostname;
            _httpService.Client = settings.Hostname;
            // Saves after each option, so giving both writes the file twice, with the second write
            // holding both values.
            _clientService.SaveConfiguration();
        }

        var table = new Table().RoundedBorder();
        table.AddColumn("[grey]Name[/]");
        table.AddColumn("[grey]Value[/]");
        // A null value is shown as grey markup text rather than left blank.
        table.AddRow("Apikey", _clientService.ClientConfiguration!.ApiKey ?? "[grey]null[/]");
        table.AddRow("Hostname", _clientService.ClientConfiguration!.Hostname ?? "[grey]null[/]");
        AnsiConsole.Write(table);

        SettingsDumper.Dump(settings, settings.DebugArguments);

        // Awaits a completed task only so the async method contains an await; it does no work.
        await Task.CompletedTask;

        return 0;

    }
}
