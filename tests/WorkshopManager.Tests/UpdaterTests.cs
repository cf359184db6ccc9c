/*
 * Swaps the Priralor assembly file in place through Updater and checks the files left behind.
 */
using Priralor;

namespace WorkshopManager.Tests;

public class UpdaterTests
{
    private static readonly string ProgramFile = typeof(Updater).Assembly.Location, PreviousFile = ProgramFile + ".previous";

    [Fact]
    public void SelfTestLeavesThePreviousFileForTheNextStart()
    {
        // Both files keep the old bytes, and AwaitPrevious, run at a start, then removes the
        // previous one.
        byte[] before = File.ReadAllBytes(ProgramFile);
        Updater.SelfTest();
        Assert.Equal(before, File.ReadAllBytes(PreviousFile));
        Assert.Equal(before, File.ReadAllBytes(ProgramFile));
        Updater.AwaitPrevious();
        Assert.False(File.Exists(PreviousFile));
    }

    [Fact]
    public void SelfTestRefusesWhenAPreviousFileIsThere()
    {
        // File.Move won't overwrite this file, so the self-test throws, and AwaitPrevious then
        // clears it.
        File.WriteAllText(PreviousFile, "older build");
        try { Assert.ThrowsAny<IOException>(Updater.SelfTest); }
        finally { Updater.AwaitPrevious(); }
        Assert.True(File.Exists(ProgramFile));
    }
}
