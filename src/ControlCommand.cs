/*
 * Runs direct actions on one pvblock chosen by --id: status readout, LED blink, reset, a listing
 * of its commands, and running a named command with an optional payload. ExecuteAsync first loads
 * all pvblocks through IPvBlocksManager to check that the id exists. It then performs every
 * requested action in a fixed order, so several flags can be combined in one call. Commands are
 * posted to the hardware endpoint of the pvblock's unique identifier through IHttpService, and the
 * reply is printed only when it is a JSON object.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using DordaLor.PvBlocks.Cli;
using Spectre.Console;
using Spectre.Console.Cli;
using pvblocks_api;
using System.Collections.Generic;
using pvblocks_api.Model;
using pvblocks_api.Model.RecordUtils;
using System.Text.Json;
using System.ComponentModel;

namespace DordaLor.PvBlocks.Cli;

[Description("Reset the pv-base or another pvblock.")]
public sealed class ControlCommand : AsyncCommand<ControlCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IHttpService _httpService;

    private readonly IPvBlocksManager _pvblocksManager;

    public ControlCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    public sealed class Settings : DefaultSettings
    {
        [CommandOption("--id")]
        [Description("The id of the PVBlock.")]
        public int PvBlockId { get; set; }

        [CommandOption("--blockstatus")]
        [Description("Get the status info of the PVBlock.")]
        public bool BlockStatus { get; set; }

        [CommandOption("--blink")]
        [Description("Blink the LEDs of the PVBlock.")]
        public bool Blink { get; set; }

        [CommandOption("--reset")]
        [Description("Reset the PVBlock.")]
        public bool Reset { get; set; }

        [CommandOption("--commands")]
        [Description("Get the available commands for the PVBlock.")]
        public bool GetCommands { get; set; }

        [CommandOption("--runcommand")]
        [Description("Run an available command on the PVBlock.")]
        public string? RunCommand { get; set; }

        [CommandOption("--payload")]
        [Description("JSON payload to send with the command.")]
        public string? Payload { get; set; }


        public override ValidationResult Validate()
        {
            // Zero, the default when --id is missing, is rejected along with negatives.
            if (PvBlockId <= 0)
            {
                return ValidationResult.Error("Specify pvblock is > 0");
            }
            return ValidationResult.Success();
        }
    }

    public override async Task<int> ExecuteAsync([NotNull] CommandContext context, [NotNull] Settings settings)
    {
        var pvblocks = await _pvblocksManager.GetPvBlocks();
        var pvblock = pvblocks.FirstOrDefault(p => p.Id == settings.PvBlockId);
        // Exits with 1 before any action runs; every other path returns 0.
        if (pvblock == null)
        {
            AnsiConsole.WriteLine($"The pvblock with ID: {settings.PvBlockId}, does not exist");
            return 1;
        }

        if (settings.BlockStatus)
        {
            AnsiConsole.MarkupLine("Requesting Status.....");
            var status = await _pvblocksManager.DirectPvBlockStatus(settings.PvBlockId);
            AnsiConsole.MarkupLine($"Blocktype: {status.BlockType}");
            AnsiConsole.MarkupLine($"Mode: {status.Mode}");
            AnsiConsole.MarkupLine($"Token: {status.Token}");
            int i = 1;
            foreach (var item in status.StatusBytes)
            {

                // Each byte is shown in binary padded to eight digits, in decimal and in hex,
                // numbered from 1: a value of 5 prints as Byte1: 0b00000101 5 0x5.
                AnsiConsole.MarkupLine($"Byte{i}: 0b{Convert.ToString(item, 2).PadLeft(8, '0')} {item} 0x{item.ToString("X")}");
                i++;
            }
            AnsiConsole.WriteLine();
            AnsiConsole.MarkupLine("Done");
        }
        if (settings.Blink)
        {
            AnsiConsole.Markup("Blinking LEDs.....");
            // Blink addresses the block by its unique identifier, while status and reset use the
            // numeric id.
            await _pvblocksManager.BlinkLed(pvblock.UniqueIdentifier);
            AnsiConsole.MarkupLine("Done");
        }

        if (settings.Reset)
        {
            AnsiConsole.Markup("Resetting.....");
            await _pvblocksManager.ResetPvblock(settings.PvBlockId);
            AnsiConsole.MarkupLine("Done");
        }

        if (settings.GetCommands)
        {
            AnsiConsole.MarkupLine("Available commands:");
            foreach (var item in pvblock.AvailableCommands)
            {
                AnsiConsole.MarkupLine(item.Name + "()");
            }
        }

        if (!String.IsNullOrEmpty(settings.RunCommand))
        {
            string command = settings.RunCommand;
            bool isCommand = false;
            // Names are compared with exact, case-sensitive string equality, and the loop does not
            // stop at the first match.
            foreach (var item in pvblock.AvailableCommands)
            {
                if (item.Name == command)
                {
                    isCommand = true;
                }
            }

            if (!isCommand)
            {
                AnsiConsole.MarkupLine($"[red]The command [green]" + command + $"()[/] does not exist on this pvblock.[/]");

                AnsiConsole.MarkupLine("Try one of the following commands:");
                foreach (var item in pvblock.AvailableCommands)
                {
                    AnsiConsole.MarkupLine(item.Name + "()");
                }
            }
            else
            {
                AnsiConsole.MarkupLine($"Running command [green]{command}({settings.Payload})[/]");

                // Without --payload, the command gets a CommandTriggerStatus with true as its
                // parameters.
                object payload = new CommandTriggerStatus(true);
                if (!String.IsNullOrEmpty(settings.Payload))
                {
                    payload = CreateJsonObjectFromString(settings.Payload);
                }

                // The unique identifier goes into the URL path; the body carries the command name
                // and the payload object.
                var status = await _httpService.Post<System.Text.Json.JsonDocument>("Hardware/" + pvblock.UniqueIdentifier.ToString() + "/sendCommand", new CommandNameObject(){CommandName = command, Parameters = payload});

                var result = status.RootElement;
                // Arrays, strings and other non-object replies count as invalid.
                if (result.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    AnsiConsole.MarkupLine("[red]Returned data is invalid[/]");
                }
                else
                {
                    AnsiConsole.WriteLine(result.ToString());
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Turns comma-separated key:value pairs into a JSON object. Keys get quotes but values are
    /// copied as they are, so they must already be valid JSON: speed:5,name:"x" becomes
    /// {"speed":5,"name":"x"}. Splitting on every comma cuts apart a value that holds a comma. A
    /// pair with no colon has no second element, so indexing it throws, and Parse throws if the
    /// built text is not valid JSON.
    /// </summary>
    private System.Text.Json.JsonDocument CreateJsonObjectFromString(string payload)
    {
        string[] pairs = payload.Split(',');
        string json = "{";
        foreach (var item in pairs)
        {
            // Splits only at the first colon, so a value may itself contain colons.
            var keyvalue = item.Split(':', 2);
            json += "\"" + keyvalue[0] + "\":" + keyvalue[1] + ",";
        }
        // Drops the comma left after the last pair before closing the object.
        json = json.Remove(json.Length - 1);
        json += "}";
        return System.Text.Json.JsonDocument.Parse(json);
    }
}
