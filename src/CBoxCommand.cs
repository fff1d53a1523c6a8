/*
 * Talks Modbus RTU over a serial port to a CBox. ExecuteAsync opens the port with the chosen baud
 * rate and parity, reads three holding registers through GetInfoAsync, and prints them when
 * --status is set. When --update names an existing file and the device answered, it writes a pair
 * of registers picked by product and firmware. It then closes the Modbus connection, reopens the
 * port at 115200 baud through ComPortHandler, and hands over to StmUpdate, which flashes the file
 * after the user confirms. _client and _nodeId are set at the start of ExecuteAsync and read by
 * GetInfoAsync, so that method must run only after Connect.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using DordaLor.PvBlocks.Cli;
using Spectre.Console;
using Spectre.Console.Cli;
using FluentModbus;
using pvblocks_api;
using System.ComponentModel;
using System.Threading;
using System.IO;

namespace DordaLor.PvBlocks.Cli;

[Description("Communicate with CBox.")]
public sealed class CBoxCommand : AsyncCommand<CBoxCommand.Settings>
{
    private readonly IClientService _clientService;
    private readonly IPvBlocksManager _pvblocksManager;
    private readonly IHttpService _httpService;
    /// <summary>
    /// Created per run in ExecuteAsync; GetInfoAsync dereferences it with !, relying on that order.
    /// </summary>
    private ModbusRtuClient? _client;
    /// <summary>
    /// Modbus unit address used for every read and write; replaced by --nodeid before any traffic
    /// is sent.
    /// </summary>
    private byte _nodeId = 1;

    public CBoxCommand(IClientService clientService, IPvBlocksManager pvBlocksManager, IHttpService httpService)
    {
        _clientService = clientService;
        _pvblocksManager = pvBlocksManager;
        _httpService = httpService;
    }

    public sealed class Settings : DefaultSettings
    {
        [CommandOption("--status")]
        [Description("Use this to get the status of the connected cbox.")]
        public bool Status { get; set; }

        [CommandOption("--port")]
        [Description("Use this to get the comport to the connected cbox.")]
        public string? Port { get; set; }

        [CommandOption("--baudrate")]
        [Description("Use this to get the baudrate.")]
        public int Baudrate { get; set; } = 9600;

        [CommandOption("--parity")]
        [Description("Use this to get the parity (0=None, 1=Odd, 2=Even).")]
        public int Parity { get; set; }

        [CommandOption("--nodeid")]
        [Description("Use this to set the nodeid of the CBox.")]
        public byte NodeId { get; set; } = 1;

        [CommandOption("--update")]
        [Description("Use this to update the firmware of the cbox.")]
        public string? Filename { get; set; }

        public override ValidationResult Validate()
        {
            // Port is the only option checked here; baud rate, parity and node id fall back to
            // their defaults.
            if (String.IsNullOrEmpty(Port))
            {
                return ValidationResult.Error("please specify serial port by the --port argument");
            }

            return ValidationResult.Success();
        }
    }

    public override async Task<int> ExecuteAsync([NotNull] CommandContext context, [NotNull] Settings settings)
    {
        // Assigned only inside the status callback, and read only on the branch that assigns it
        // first, which keeps it definitely assigned.
        bool updateReady;
        _nodeId = settings.NodeId;

        // Setup the serial port
        Parity p = Parity.None;
        // Values other than 1 and 2, including negatives, leave parity at None.
        if (settings.Parity == 1) p = Parity.Odd;
        if (settings.Parity == 2) p = Parity.Even;

        _client = new ModbusRtuClient() { BaudRate = settings.Baudrate, Parity = p, StopBits = StopBits.One };
        _client.Connect(settings.Port!, ModbusEndianness.BigEndian);

        (double firmware, int serial, int product, bool isError) result = await GetInfoAsync();
        double firmware = result.firmware;
        int serial = result.serial;
        int product = result.product;
        bool isError = result.isError;

        if (settings.Status && !isError)
        {
            AnsiConsole.MarkupLine("[green]CBox connected[/]");
            AnsiConsole.MarkupLine($"Firmware: {firmware}");
            AnsiConsole.MarkupLine($"Serial: {serial}");
            AnsiConsole.MarkupLine($"Product: {product}");
        }

        // Set once the update path has closed the Modbus client itself, so the final Close is not
        // called a second time.
        bool clientIsClosed = false;
        if (isError)
        {
            AnsiConsole.MarkupLine("[red]CBox NOT connected[/]");
        }
        else if (!String.IsNullOrEmpty(settings.Filename))
        {
            if (!File.Exists(settings.Filename))
            {
                // Brackets in the path are doubled so Spectre markup prints them literally instead
                // of reading them as style tags.
                AnsiConsole.MarkupLine("[red]The file <" + settings.Filename.Replace("[", "[[").Replace("]", "]]") + "> does not exist[/]");
            }
            else
            {
                updateReady = false;
                // Start runs the callback synchronously, so updateReady and clientIsClosed hold
                // their new values when it returns.
                AnsiConsole.Status()
                    .Start("Preparing...", ctx =>
                    {
                        AnsiConsole.MarkupLine("Preparing firmware update");
                        ctx.Spinner(Spectre.Console.Spinner.Known.Star);
                        ctx.SpinnerStyle(Spectre.Console.Style.Parse("green"));

                        if (product == 9002 /* external rr9002 */)
                        {
                            _client.WriteMultipleRegisters(_nodeId, 10, new Int16[] { 2 });
                            _client.WriteMultipleRegisters(_nodeId, 16, new Int16[] { 1 });
                        }
                        else
                        {
                            // firmware is the raw register divided by 100: raw 232 gives 2.32 and
                            // takes this branch, while raw 231 gives exactly 2.31 and falls to the
                            // 50/51 pair.
                            if (firmware > 2.31)
                            {
                                _client.WriteMultipleRegisters(_nodeId, 63, new Int16[] { 2 });
                                _client.WriteMultipleRegisters(_nodeId, 64, new Int16[] { 1 });
                            }
                            else
                            {
                                _client.WriteMultipleRegisters(_nodeId, 50, new Int16[] { 2 });
                                _client.WriteMultipleRegisters(_nodeId, 51, new Int16[] { 1 });
                            }
                        }

                        Thread.Sleep(2000);

                        // The Modbus client must release the port before ComPortHandler reopens
                        // the same port at 115200 baud for StmUpdate.
                        _client.Close();
                        clientIsClosed = true;
                        ComPortHandler.Setup(settings.Port!, 115200);

                        updateReady = StmUpdate.UpdateReady();

                    });

                // If the device is not ready, the user is not asked and no file is sent.
                if (updateReady)
                {
                    if (AnsiConsole.Confirm("Continue to update firmware?", false))
                    {
                        StmUpdate.Update(settings.Filename);
                        AnsiConsole.MarkupLine("Done");
                    }
                    else
                    {
                        StmUpdate.Reset(); // or the cbox wil be timed out
                    }
                }
                else
                {
                    AnsiConsole.MarkupLine("[red]The cbox cannot be updated, it is not ready[/]");
                }
            }
        }


        // Runs on every path that did not reach the update callback, including the not-connected
        // and missing-file cases.
        if (!clientIsClosed)
        {
            _client.Close();
        }

        SettingsDumper.Dump(settings, settings.DebugArguments);

        // Returns 0 even when the CBox did not answer or the update was skipped; those outcomes
        // show only as console text.
        return 0;
    }

    /// <summary>
    /// Reads registers 0 to 2 in one request as unsigned values, so each result lies in 0..65535.
    /// Any exception is caught, reported and turned into a zero tuple with isError true. It
    /// contains no await, so it completes before returning its Task.
    /// </summary>
    private async Task<(double firmware, int serial, int product, bool isError)> GetInfoAsync()
    {
        bool isError;
        int[] values = new int[3];
        try
        {
            var result = _client!.ReadHoldingRegisters<ushort>(_nodeId, address: 0, count: 3).ToArray();
            values[0] = result[0]; // Firmware major minor = 103 -> 1.03
            values[1] = result[1]; // Serialnr
            values[2] = result[2]; // Product no: 9002 = external
            isError = false;
        }
        catch (System.Exception)
        {
            AnsiConsole.MarkupLine("[red]Error from rr9001 GetInfo[/]");
            return (0, 0, 0, isError = true);
        }

        // Only the firmware value is scaled; serial and product are returned as read.
        return (values[0] / 100.0, values[1], values[2], isError);
    }
}
