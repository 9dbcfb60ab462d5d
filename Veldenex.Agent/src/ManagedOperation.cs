/*
 * Keeps the fixed list of command types the agent manages and decides whether an operation's
 * result is acceptable for its type.
 */
namespace Veldenex.Agent;

public static class ManagedOperation
{
    public static readonly string[] Types =
    [
        "windows_update_scan", "windows_update_install", "agent_update",
        "player_fullscreen", "player_window", "player_kiosk",
        "player_autostart_on", "player_autostart_off"
    ];

    /// <summary>
    /// An exact, case-sensitive match against Types.
    /// </summary>
    public static bool Supports(string type) => Types.Contains(type);

    /// <summary>
    /// A result passes only if it succeeded and its detail is one listed for its type, so a
    /// succeeded agent_update reporting windows_updates_none fails, and any unlisted type fails.
    /// </summary>
    public static bool ValidResult(string type, OperationResult result) => type switch
    {
        "player_fullscreen" or "player_window" or "player_kiosk"
            or "player_autostart_on" or "player_autostart_off" =>
            result.Succeeded && result.Detail == "player_control_applied",
        "agent_update" => result.Succeeded && result.Detail == "agent_updated",
        "windows_update_scan" => result.Succeeded
            && result.Detail is "windows_updates_available" or "windows_updates_none",
        "windows_update_install" => result.Succeeded
            && result.Detail is "windows_updates_installed" or "windows_updates_none" or "windows_restart_required",
        _ => false
    };
}
