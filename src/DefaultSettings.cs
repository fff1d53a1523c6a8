/*
 * Declares the options that every command in this document inherits: log verbosity, output format,
 * output directory and a debug switch. Verbosity and output format are turned from text into enums
 * by their own type converters, and they fall back to Normal and Table when the option is left
 * out. Every command here reads DebugArguments at the end of its run and passes it to
 * SettingsDumper.Dump.
 */
using System.ComponentModel;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

public abstract class DefaultSettings : CommandSettings
{
    [CommandOption("-v|--verbosity <VERBOSITY>")]
    [Description("Set the verbosity level. Allowed values are q[grey]uiet[/], m[grey]inimal[/], n[grey]ormal[/], d[grey]etailed[/], and diag[grey]nostic[/].")]
    [DefaultValue(Verbosity.Normal)]
    [TypeConverter(typeof(VerbosityConverter))]
    public Verbosity Verbosity { get; set; }

    [CommandOption("-f|--format <FORMAT>")]
    [Description("Set the output format.Allowed values are j[grey]son[/], t[grey]able[/], c[grey]sv[/].")]
    [DefaultValue(OutputFormat.Table)]
    [TypeConverter(typeof(OutputFormatConverter))]
    public OutputFormat OutputFormat { get; set; }

    /// <summary>
    /// Null when the option is left out. DownloadCommand then writes beside the executing assembly
    /// instead.
    /// </summary>
    [CommandOption("-d|--directory <DIRECTORY>")]
    [Description("Set the output directory.")]
    public string? OutputDirectory { get; set; }

    [CommandOption("--debug-arguments")]
    [Description("Show arguments to debug application")]
    [DefaultValue(false)]
    public bool DebugArguments { get; set; } = false;
}
