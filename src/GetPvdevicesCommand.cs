/*
 * Fetches the list of PV devices from the PV-Blocks manager and prints it in the format chosen on
 * the command line: indented JSON, CSV, or a Spectre table. ExecuteAsync first points the shared
 * HTTP service at --host when one is given. It then calls ShowPvDevices and afterwards hands the
 * settings to SettingsDumper. The command returns 0 once output is written, and an output format
 * that the switch does not match prints nothing.
 */
using System.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using pvblocks_api;
using ServiceStack.Text;
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

[Description("Gets data from the system.")]
[UsedImplicitly]
public sealed class GetPvdevicesCommand : AsyncCommand<GetPvdevicesCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;

    public GetPvdevicesCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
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
        // Only a non-empty --host replaces the service's client; otherwise the request below goes
        // through whatever client the service already holds.
        if (!string.IsNullOrEmpty(settings.Hostname))
        {
            _httpService.Client = settings.Hostname;
        }

        await ShowPvDevices(settings);

        await Task.CompletedTask;

        SettingsDumper.Dump(settings, settings.DebugArguments);

        return 0;
    }

    /// <summary>
    /// Fetches all devices in one call and renders them in the selected format; the switch has no
    /// default branch.
    /// </summary>
    private async Task ShowPvDevices(Settings settings)
    {
        var pvdevices = await _pvblocksManager.GetPvDevices();

        switch (settings.OutputFormat)
        {
            case OutputFormat.Json:
                {
                    var options = new System.Text.Json.JsonSerializerOptions() { WriteIndented = true };
                    AnsiConsole.WriteLine(System.Text.Json.JsonSerializer.Serialize(pvdevices, options));
                    break;
                }
            case OutputFormat.Csv:
                {
                    // ServiceStack's CsvSerializer writes a header row from the device type's
                    // properties, followed by one row per device.
                    AnsiConsole.WriteLine(CsvSerializer.SerializeToCsv(pvdevices));
                }
                break;
            case OutputFormat.Table:
                {
                    var table = new Table().RoundedBorder();

                    table.AddColumn("[grey]ID[/]");
                    table.AddColumn("[grey]Name[/]");
                    table.AddColumn("[grey]Serial[/]");
                    table.AddColumn("[grey]Code[/]");
                    table.AddColumn("[grey]Manufacturer[/]");
                    table.AddColumn("[grey]Material[/]");
                    // The doubled brackets make the header print literally as "Area[m2]" instead
                    // of being read as a markup tag.
                    table.AddColumn("[grey]Area[[m2]][/]");
                    table.AddColumn("[grey]Strings[/]");
                    table.AddColumn("[grey]Cells[/]");
                    table.AddColumn("[grey]TC[/]");
                    table.AddColumn("[grey]Alpha[/]");
                    table.AddColumn("[grey]Beta[/]");

                    // Each device adds one row whose twelve cells follow the column order above.
                    // AddRow must keep that order, or values land under the wrong header.
                    foreach (var item in pvdevices)
                    {
                        // Spectre markup treats "[" and "]" as tag delimiters, so they are doubled
                        // to print literally; a field that is null becomes a grey "null" cell.
                        string? name = item.Name?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                        string? serial = item.Serial?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                        string? manufacturer = item.Manufacturer?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                        string? code = item.ManufacturerCode?.ToString()?.Replace("[", "[[").Replace("]", "]]");
                        string? material = item.Material?.ToString()?.Replace("[", "[[").Replace("]", "]]");

                        var strings = item.StringCount?.ToString()?.Replace("[", "[[");
                        var cells = item.CellCount?.ToString()?.Replace("[", "[[");
                        // Keeps one to four decimals: 2 prints "2.0" and 1.23456 prints "1.2346".
                        // If Area is null, the interpolation yields an empty string, so this cell
                        // is blank rather than showing the grey null marker.
                        var area = $"{item.Area:0.0###}";
                        // The optional pattern keeps up to seven decimals and drops trailing
                        // zeros, so 0.0045 prints "0.0045" and 1 prints "1". A missing value stays
                        // null and becomes the grey marker.
                        var alpha = item.Alpha.HasValue ? $"{item.Alpha:0.#######}" : null;
                        var beta = item.Beta.HasValue ? $"{item.Beta:0.#######}" : null;
                        var tc = item.TemperatureCoefficient.HasValue ? $"{item.TemperatureCoefficient:0.#######}" : null;

                        table.AddRow(item.Id.ToString(), name ?? "[grey]null[/]", serial ?? "[grey]null[/]", code ?? "[grey]null[/]", manufacturer ?? "[grey]null[/]", material ?? "[grey]null[/]", area ?? "[grey]null[/]", strings ?? "[grey]null[/]", cells ?? "[grey]null[/]", tc ?? "[grey]null[/]", alpha ?? "[grey]null[/]", beta ?? "[grey]null[/]");
                    }
                    AnsiConsole.Write(table);
                }
                break;
        }
    }
}
