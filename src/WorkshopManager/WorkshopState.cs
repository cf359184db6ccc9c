/*
 * Holds the values Inspect found and formats them for the window's status line and the diagnostics
 * text.
 */
namespace WorkshopManager;

internal sealed record WorkshopState(string Installed, string Running, string Build, bool GameOpen)
{
    internal static string ManagerVersion => typeof(Program).Assembly.GetName().Version!.ToString(3);
    /// <summary>
    /// A restart is needed only when both versions parse and differ, for example running 1.2.0
    /// while 1.3.0 is installed; "Unknown" never triggers one.
    /// </summary>
    internal bool Restart => GameOpen && Version.TryParse(Running, out var running) && Version.TryParse(Installed, out var installed) && running != installed;
    internal string Summary => $"Manager {ManagerVersion}   |   Installed {Installed}   |   Running {Running}" + (Restart ? "   |   Restart required" : "");
    internal string Diagnostics(string issue) => $"Survivors Workshop {ManagerVersion}\r\nInstalled plugin: {Installed}\r\nRunning plugin: {Running}\r\nSteam build: {Build}\r\nLast manager error: {issue}";
}
