/*
 * Renders the settings object's public properties as a two-column table, using reflection, but
 * only when the debug flag is true. The commands call it last, after their work has succeeded.
 */
using Spectre.Console;
using Spectre.Console.Cli;

namespace DordaLor.PvBlocks.Cli;

/// <summary>
/// Prints every parsed setting with its value when --debug-arguments is given.
/// </summary>
public static class SettingsDumper
{
    public static void Dump(CommandSettings settings, bool debug)
    {
        if (!debug)
        {
            return;
        }

        var table = new Table().RoundedBorder();
        table.AddColumn("[grey]Name[/]");
        table.AddColumn("[grey]Value[/]");
        foreach (var property in settings.GetType().GetProperties())
        {
            var value = property.GetValue(settings)?.ToString();
            // A null property shows as grey markup. Other values are escaped so that brackets in
            // them are not read as Spectre markup.
            table.AddRow(property.Name, value == null ? "[grey]null[/]" : Markup.Escape(value));
        }
        AnsiConsole.Write(table);
    }
}
