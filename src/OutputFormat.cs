namespace DordaLor.PvBlocks.Cli;

public enum OutputFormat
{
    Json,
    Table,
    Csv,
}

/// <summary>
/// Reads the short and long names that the --format description lists.
/// </summary>
public sealed class OutputFormatConverter : NameConverter<OutputFormat>
{
    public OutputFormatConverter() : base("output format", new()
    {
        { "j", OutputFormat.Json }, { "json", OutputFormat.Json },
        { "t", OutputFormat.Table }, { "table", OutputFormat.Table },
        { "c", OutputFormat.Csv }, { "csv", OutputFormat.Csv },
    })
    {
    }
}
