using System.ComponentModel;
using System.Globalization;

namespace DordaLor.PvBlocks.Cli;

public enum Verbosity
{
    Quiet,
    Minimal,
    Normal,
    Detailed,
    Diagnostic,
}

/// <summary>
/// Reads the short and long names that the --verbosity description lists.
/// </summary>
public sealed class VerbosityConverter : NameConverter<Verbosity>
{
    public VerbosityConverter() : base("verbosity", new()
    {
        { "q", Verbosity.Quiet }, { "quiet", Verbosity.Quiet },
        { "m", Verbosity.Minimal }, { "minimal", Verbosity.Minimal },
        { "n", Verbosity.Normal }, { "normal", Verbosity.Normal },
        { "d", Verbosity.Detailed }, { "detailed", Verbosity.Detailed },
        { "diag", Verbosity.Diagnostic }, { "diagnostic", Verbosity.Diagnostic },
    })
    {
    }
}

/// <summary>
/// Converts an option's text to the value it names, ignoring case; any other text is refused.
/// </summary>
public abstract class NameConverter<T> : TypeConverter where T : struct
{
    private readonly string _what;
    private readonly Dictionary<string, T> _names;

    protected NameConverter(string what, Dictionary<string, T> names)
    {
        _what = what;
        _names = new Dictionary<string, T>(names, StringComparer.OrdinalIgnoreCase);
    }

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
    {
        if (value is string name && _names.TryGetValue(name, out var result))
        {
            return result;
        }
        throw new InvalidOperationException($"The value '{value}' is not a valid {_what}.");
    }
}
