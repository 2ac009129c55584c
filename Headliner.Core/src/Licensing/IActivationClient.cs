namespace Headliner.Core.Licensing;

public enum NoticeKind { Offline, SeatInUse, ComputerLimit, Cancelled, Expired, BadKey, Other }

/// <summary>
/// Talks to the optional license website. action: "activate" | "validate" | "deactivate".
/// Returns the server's "response" JSON object.
/// </summary>
public interface IActivationClient
{
    Task<string> CallAsync(string action, string key, string? machineHash, string? machineName, string appVersion);
}
