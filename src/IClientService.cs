namespace DordaLor.PvBlocks.Cli;

/// <summary>
/// Holds the connection settings saved in ~/.pvblocks/config.
/// </summary>
public interface IClientService
{
    ClientConfiguration? ClientConfiguration { get; set; }

    void SaveConfiguration();
}
