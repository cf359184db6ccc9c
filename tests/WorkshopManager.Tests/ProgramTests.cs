/*
 * Runs the entry point as the command line would, checking the diagnostics report, the exit codes
 * and when WorkshopState asks for a restart.
 */
namespace WorkshopManager.Tests;

public class ProgramTests
{
    /// <summary>
    /// Invokes the entry point by reflection, so Main's int result is the exit code without
    /// starting a new process.
    /// </summary>
    private static int Main(params string[] args) => (int)typeof(Program).Assembly.EntryPoint!.Invoke(null, [args]);

    [Fact]
    public void DiagnosticsWritesTheReport()
    {
        using GameFolder folder = new();
        File.WriteAllText(Path.Combine(folder.Steam, "steamapps", "appmanifest_3669620.acf"), "\"AppState\"\n{\n\t\"buildid\"\t\t\"20251104\"\n\t\"installdir\"\t\t\"Game\"\n}\n");
        string output = Path.Combine(folder.Steam, "report.txt");
        Assert.Equal(0, Main("--diagnostics", folder.Game, output));
        string report = File.ReadAllText(output);
        Assert.Contains("Installed plugin: Not installed", report);
        Assert.Contains("Running plugin: Game closed", report);
        Assert.Contains("Steam build: 20251104", report);
    }

    [Fact]
    public void ExitCodesTellUnknownCommandsAndErrors()
    {
        using GameFolder folder = new();
        // 2 marks an unknown command, and 1 marks a command that failed, here removing from a
        // folder with nothing installed.
        Assert.Equal(2, Main("--unknown", folder.Game));
        Assert.Equal(1, Main("--remove", folder.Game));
    }

    [Fact]
    public void RestartOnlyWhenTheOpenGameRunsAnotherVersion()
    {
        // Restart needs the game open and two known versions that differ, and Unknown on either
        // side gives false.
        Assert.True(new WorkshopState("1.3.0", "1.2.0", "1", true).Restart);
        Assert.False(new WorkshopState("1.3.0", "1.2.0", "1", false).Restart);
        Assert.False(new WorkshopState("1.3.0", "1.3.0", "1", true).Restart);
        Assert.False(new WorkshopState("1.3.0", "Unknown", "1", true).Restart);
        Assert.False(new WorkshopState("Unknown", "1.2.0", "1", true).Restart);
    }
}
