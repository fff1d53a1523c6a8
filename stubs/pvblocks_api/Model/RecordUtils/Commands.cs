// Replacement of the pvblocks system's API client library (no registry serves it): the body of a
// block command sent to Hardware/{guid}/sendCommand.
namespace pvblocks_api.Model.RecordUtils;

public class CommandNameObject
{
    public string CommandName { get; set; } = "";
    public object? Parameters { get; set; }
}

/// <summary>The parameters sent with a command that carries no payload.</summary>
public record CommandTriggerStatus(bool Trigger);
