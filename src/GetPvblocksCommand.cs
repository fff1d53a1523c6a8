/*
 * Shows pvblocks from the system as indented JSON, CSV or Spectre tables, depending on the shared
 * output-format option. A positive --id shows one block with its sensors. Without it, every block
 * is listed. A hostname from the settings, if given, is set on the HTTP service first, so the
 * requests go to that host.
 */
using System.ComponentModel;
using System.Text.Json;
using pvblocks_api;
using pvblocks_api.Model;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

[Description("Gets data from the system.")]
public sealed class GetPvblocksCommand : AsyncCommand<GetPvblocksCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;

    public GetPvblocksCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    public sealed class Settings : SystemSettings
    {
        /// <summary>
        /// Zero or a negative value means "list all blocks".
        /// </summary>
        [CommandOption("--id <PVBLOCKID>")]
        [Description("The id of the pvblock.")]
        public int PvBlockId { get; set; }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings)
    {
        // Must run before any manager call, so that the requests use the chosen host.
        if (string.IsNullOrEmpty(settings.Hostname) == false)
        {
            _httpService.Client = settings.Hostname;
        }

        if (settings.PvBlockId > 0)
        {
            await ShowPvBlock(settings);
        }
        else
        {
            await ShowPvBlocks(settings);
        }


        await Task.CompletedTask;
        SettingsDumper.Dump(settings, settings.DebugArguments);
        return 0;
    }

    private async Task ShowPvBlock(Settings settings)
    {
        // The full list is fetched, and the block is picked by id locally.
        var pvblock = (await _pvblocksManager.GetPvBlocks()).FirstOrDefault(p => p.Id == settings.PvBlockId);
        if (pvblock == null)
        {
            AnsiConsole.WriteLine($"The pvblock with ID: {settings.PvBlockId}, does not exist");
            return;
        }

        switch (settings.OutputFormat)
        {
            case OutputFormat.Json:
                var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                AnsiConsole.WriteLine(JsonSerializer.Serialize(pvblock, jsonOptions));
                break;
            case OutputFormat.Csv:
                // For a single block, CSV prints this notice instead of data.
                AnsiConsole.WriteLine("CSV output format is not supported for this request.");
                break;
            case OutputFormat.Table:
                var table = new Table().RoundedBorder();
                table.AddColumn("[grey]ID[/]");
                table.AddColumn("[grey]Label[/]");
                table.AddColumn("[grey]Model[/]");
                table.AddColumn("[grey]Type[/]");
                table.AddColumn("[grey]Guid[/]");

                // The one block is wrapped in a list, so the row-building loop matches the one in
                // ShowPvBlocks.
                var pvblocks = new List<PvBlock> { pvblock };

                foreach (var pvblockitem in pvblocks)
                {
                    // Brackets are doubled so that Spectre markup prints them literally. A null
                    // value is shown as a grey "null" instead.
                    var label = pvblockitem.Label?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                    var model = pvblockitem.Model?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                    var type = pvblockitem.Type?.ToString();
                    var guid = pvblockitem.UniqueIdentifier.ToString();

                    table.AddRow(
                        pvblockitem.Id.ToString(),
                        label ?? "[grey]null[/]",
                        model ?? "[grey]null[/]",
                        type ?? "[grey]null[/]",
                        guid ?? "[grey]null[/]");
                }
                
                var tableMeasurementDevices = new Table().RoundedBorder();
                tableMeasurementDevices.AddColumn("[grey]ID[/]");
                tableMeasurementDevices.AddColumn("[grey]Name[/]");
                tableMeasurementDevices.AddColumn("[grey]Description[/]");
                tableMeasurementDevices.AddColumn("[grey]Enabled[/]");

                // Sensors of every measurement device are flattened into one table. Devices
                // without sensors add no rows.
                foreach (var pvblockitem in pvblock.MeasurementDevices.Where(p => p.Sensors.Count > 0).SelectMany(p => p.Sensors))
                {
                    var description = pvblockitem.Description?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                    var name = pvblockitem.Name?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                        
                    tableMeasurementDevices.AddRow(
                        pvblockitem.Id.ToString(), 
                        name ?? "[grey]null[/]", 
                        description ?? "[grey]null[/]",
                        pvblockitem.Enabled ? "[green]Yes[/]" : "[red]No[/]");
                }

                // The details table is printed first, then the sensors table.
                AnsiConsole.MarkupLine($"[grey]Details of PVBlock {pvblock.Id}:[/]");
                AnsiConsole.Write(table);
                
                AnsiConsole.MarkupLine($"[grey]Sensors connected to PVBlock {pvblock.Id}:[/]");
                AnsiConsole.Write(tableMeasurementDevices);
                break;

        }
    }

    private async Task ShowPvBlocks(Settings settings)
    {
        // One request is made, and its result feeds whichever format is chosen.
        var pvblocks = await _pvblocksManager.GetPvBlocks();

        switch (settings.OutputFormat)
        {
            case OutputFormat.Json:
                var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
                AnsiConsole.WriteLine(JsonSerializer.Serialize(pvblocks, jsonOptions));
                break;
            case OutputFormat.Csv:
                // ServiceStack.Text turns the block list into CSV text with a header row.
                AnsiConsole.WriteLine(ServiceStack.Text.CsvSerializer.SerializeToCsv(pvblocks));
                break;
            case OutputFormat.Table:
                var table = new Table().RoundedBorder();
                table.AddColumn("[grey]ID[/]");
                table.AddColumn("[grey]Label[/]");
                table.AddColumn("[grey]Model[/]");
                table.AddColumn("[grey]Type[/]");
                table.AddColumn("[grey]Guid[/]");
                // The list view has an extra Online column that the single-block details table
                // lacks.
                table.AddColumn("[grey]Online[/]");

                foreach (var pvblockitem in pvblocks)
                {
                    var label = pvblockitem.Label?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                    var model = pvblockitem.Model?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                    var type = pvblockitem.Type?.ToString();
                    var guid = pvblockitem.UniqueIdentifier.ToString();
                    table.AddRow(
                        pvblockitem.Id.ToString(),
                        label ?? "[grey]null[/]",
                        model ?? "[grey]null[/]",
                        type ?? "[grey]null[/]",
                        guid ?? "[grey]null[/]",
                        pvblockitem.Online ? "[green]Yes[/]" : "[red]No[/]");
                }

                AnsiConsole.Write(table);
                break;
        }
    }
}
