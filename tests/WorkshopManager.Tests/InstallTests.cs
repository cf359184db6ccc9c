/*
 * Runs Install against a throwaway GameFolder in each test, covering Apply's refusals, Remove for
 * private and shared installs, the checks before a plugin update, and Inspect. GameFolder.Managed
 * seeds the plugin, the ownership record and the hash but no loader files, and the assertions go
 * by message prefixes and by what stays on disk.
 */
namespace WorkshopManager.Tests;

public class InstallTests
{
    [Fact]
    public async Task ApplyRefusesWhatItMustNotTouch()
    {
        using GameFolder folder = new();
        string archive = Path.Combine(folder.Steam, "loader.zip");
        // A plain-text archive fails the checksum, and the two entries left afterwards show that
        // Apply added nothing beside the exe and GameAssembly.dll.
        File.WriteAllText(archive, "not the BepInEx build");
        var failure = await Assert.ThrowsAsync<IOException>(() => new Install(folder.Game).Apply(new Progress<string>(), archive));
        Assert.Contains("checksum", failure.Message);
        Assert.Equal(2, Directory.GetFileSystemEntries(folder.Game).Length);

        // A winhttp.dll with no ownership record must stop Apply, and it is deleted again so the
        // next case reaches the area check.
        File.WriteAllText(folder.At("winhttp.dll"), "another loader");
        failure = await Assert.ThrowsAsync<IOException>(() => new Install(folder.Game).Apply(new Progress<string>(), archive));
        Assert.StartsWith("An existing loader", failure.Message);
        File.Delete(folder.At("winhttp.dll"));

        Directory.CreateDirectory(folder.Area);
        failure = await Assert.ThrowsAsync<IOException>(() => new Install(folder.Game).Apply(new Progress<string>(), archive));
        Assert.Contains("without a recognized ownership record", failure.Message);

        // A recorded private install is refused outright.
        folder.Managed("private");
        failure = await Assert.ThrowsAsync<IOException>(() => new Install(folder.Game).Apply(new Progress<string>(), archive));
        Assert.StartsWith("Already managed", failure.Message);
    }

    [Fact]
    public void RemoveDeletesAPrivateInstall()
    {
        using GameFolder folder = new();
        folder.Managed("private");
        Install install = new(folder.Game);
        install.Remove();
        Assert.False(Directory.Exists(folder.Area));
        // Absent loader files don't count as changed, so nothing is preserved and Mode finds no
        // record.
        Assert.Null(install.PreservedFolder);
        Assert.Null(install.Mode());
    }

    [Fact]
    public void RemoveKeepsChangedLoaderFiles()
    {
        using GameFolder folder = new();
        folder.Managed("private");
        // A changed loader file in the area is moved to a preserved- folder beside the game
        // instead of being deleted.
        File.WriteAllText(Path.Combine(folder.Area, "winhttp.dll"), "changed");
        Install install = new(folder.Game);
        install.Remove();
        Assert.False(Directory.Exists(folder.Area));
        Assert.StartsWith(folder.At("SurvivorsWorkshop.preserved-"), install.PreservedFolder);
        Assert.True(File.Exists(Path.Combine(install.PreservedFolder!, "winhttp.dll")));
        Assert.Null(install.Mode());

        // The same change in the game folder makes Remove throw and keep the area, and Mode on the
        // earlier instance reads the record afresh.
        folder.Managed("private");
        File.WriteAllText(folder.At("winhttp.dll"), "changed");
        Assert.Throws<IOException>(new Install(folder.Game).Remove);
        Assert.True(File.Exists(Path.Combine(folder.Area, "BepInEx/plugins/SurvivorsWorkshop.dll")));
        Assert.Equal("private", install.Mode());
    }

    [Fact]
    public void RemoveDeletesASharedInstall()
    {
        using GameFolder folder = new();
        // Shared mode puts the plugin in the game's own BepInEx folder, and Remove clears it there
        // too.
        folder.Managed("shared");
        new Install(folder.Game).Remove();
        Assert.False(File.Exists(folder.At("BepInEx/plugins/SurvivorsWorkshop.dll")));
        Assert.False(Directory.Exists(folder.Area));
    }

    [Fact]
    public void MissingLoaderFilesFailTheChecksAndTheUpdate()
    {
        using GameFolder folder = new();
        folder.Managed("private");
        string plugin = Path.Combine(folder.Area, "BepInEx/plugins/SurvivorsWorkshop.dll");
        // With the plugin rewritten, VerifyAll fails and UpdatePlugin throws before writing over
        // it.
        File.WriteAllText(plugin, "older plugin");
        Install install = new(folder.Game);
        Assert.StartsWith("Loader files are missing or changed", Assert.Throws<IOException>(install.VerifyAll).Message);
        Assert.Throws<IOException>(install.UpdatePlugin);
        Assert.Equal("older plugin", File.ReadAllText(plugin));
    }

    [Fact]
    public void InspectReadsThePluginAndThisFoldersBuild()
    {
        using GameFolder folder = new();
        string manifest = Path.Combine(folder.Steam, "steamapps", "appmanifest_3669620.acf");
        // An installdir naming another folder leaves the build Unknown, so the manifest must match
        // this folder.
        File.WriteAllText(manifest, "\"installdir\"\t\t\"Other\"\n\"buildid\"\t\t\"42\"\n");
        WorkshopState state = new Install(folder.Game).Inspect();
        Assert.Equal(("Not installed", "Unknown"), (state.Installed, state.Build));
        File.WriteAllText(manifest, "\"installdir\"\t\t\"Game\"\n\"buildid\"\t\t\"42\"\n");
        folder.Managed("private");
        state = new Install(folder.Game).Inspect();
        Assert.Equal(("1.0.0", "42"), (state.Installed, state.Build));

        // An unrecognised ownership record makes Inspect throw.
        File.WriteAllText(Path.Combine(folder.Area, "ownership.txt"), "damaged");
        Assert.Throws<IOException>(new Install(folder.Game).Inspect);
    }
}
