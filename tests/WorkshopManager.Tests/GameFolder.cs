using System.Security.Cryptography;

// The updater tests move the program file that every Program.Main call checks, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WorkshopManager.Tests;

/// <summary>
/// A temporary game folder at steamapps/common/Game with the two files that mark a game folder.
/// </summary>
internal sealed class GameFolder : IDisposable
{
    internal readonly string Steam = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    internal string Game => Path.Combine(Steam, "steamapps", "common", "Game");
    internal string Area => At("SurvivorsWorkshop.runtime");

    internal GameFolder()
    {
        Directory.CreateDirectory(Game);
        File.WriteAllText(At("WarhammerSurvivors.exe"), "");
        File.WriteAllText(At("GameAssembly.dll"), "");
    }

    internal string At(string relative) => Path.Combine(Game, relative);

    internal static byte[] Plugin()
    {
        using Stream stream = typeof(Install).Assembly.GetManifestResourceStream("Workshop.Plugin")!;
        using MemoryStream copy = new();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    /// <summary>
    /// The area as Apply leaves it in the given mode, less the loader files whose bytes can't be had here.
    /// </summary>
    internal void Managed(string mode)
    {
        string plugin = mode == "shared" ? At("BepInEx/plugins/SurvivorsWorkshop.dll") : Path.Combine(Area, "BepInEx/plugins/SurvivorsWorkshop.dll");
        byte[] bytes = Plugin();
        Directory.CreateDirectory(Path.GetDirectoryName(plugin)!);
        File.WriteAllBytes(plugin, bytes);
        Directory.CreateDirectory(Area);
        File.WriteAllText(Path.Combine(Area, "ownership.txt"), mode);
        using SHA256 sha = SHA256.Create();
        File.WriteAllText(Path.Combine(Area, "plugin.sha256"), BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", ""));
    }

    public void Dispose() => Directory.Delete(Steam, true);
}
