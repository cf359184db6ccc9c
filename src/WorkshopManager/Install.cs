/*
 * Installs, updates, checks and removes a plugin in one game folder, together with a BepInEx
 * loader that either lives in a private runtime folder inside the game folder or is an existing
 * compatible loader the plugin shares. Apply, UpdatePlugin and Remove each take an exclusive
 * per-folder lock and refuse to run while this folder's game executable is running. An ownership
 * record in the private folder stores the mode ("private" or "shared"), and later calls read it to
 * find the runtime root and plugin path. A receipt file stores the plugin hash last written. Files
 * are compared against fixed or recorded SHA-256 hashes before they are replaced or deleted, and
 * an IOException names any changed file, which is kept. Inspect only reads, reporting the
 * installed and running plugin versions and the Steam build.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WorkshopManager;

internal sealed class Install(string game)
{
    /// <summary>
    /// Program.FindGame uses this too, so the Steam lookup and the folder check agree on which file
    /// marks a game folder.
    /// </summary>
    internal const string GameExe = "WarhammerSurvivors.exe";
    /// <summary>
    /// Area is the private folder under the game folder; in private mode Config and Proxy are also
    /// written to the game folder root.
    /// </summary>
    private const string Area = "SurvivorsWorkshop.runtime", Plugin = "SurvivorsWorkshop.dll", Config = "doorstop_config.ini", Proxy = "winhttp.dll";
    /// <summary>
    /// Expected digests are uppercase hex to match Convert.ToHexString output, because Matches
    /// compares them with plain string equality.
    /// </summary>
    private const string ArchiveHash = "5B63D7D0E92A2448CCD13B738FF95FF1CC1026C6D718555D4DF8E6C824953AC4";
    private const string ProxyHash = "0F39399EBA05DEA9419781187AE2A6B0555AFCDF1859F1319B6213BE7729013B";
    private const string CoreHash = "BD556379B6AD83F5FDC57B768776C1138BAD45EEF491D18F832806D5F1FFECAE";
    private const string Url = "https://builds.bepinex.dev/projects/bepinex_be/793/BepInEx-Unity.IL2CPP-win-x64-6.0.0-be.793%2Bdbc82f0.zip";
    /// <summary>
    /// Points the loader at assemblies inside the private folder through relative paths; in private
    /// mode it is written byte for byte, and its hash is the reference used by Verify and
    /// RemoveOwned.
    /// </summary>
    private const string OwnConfig = "[General]\nenabled=true\ntarget_assembly=SurvivorsWorkshop.runtime\\BepInEx\\core\\BepInEx.Unity.IL2CPP.dll\n[Il2Cpp]\ncoreclr_path=SurvivorsWorkshop.runtime\\dotnet\\coreclr.dll\ncorlib_dir=SurvivorsWorkshop.runtime\\dotnet\n";
    private const string Core = "BepInEx/core/BepInEx.Unity.IL2CPP.dll", PluginDir = "BepInEx/plugins";
    /// <summary>
    /// The same ASCII bytes are both written and hashed, so the on-disk check is exact.
    /// </summary>
    private static readonly byte[] ConfigBytes = Encoding.ASCII.GetBytes(OwnConfig);
    private static string Hash(Stream s) => Convert.ToHexString(SHA256.HashData(s));
    /// <summary>
    /// A missing file returns false instead of throwing, so callers treat absence as a mismatch.
    /// </summary>
    private static bool Matches(string path, string hash) { if (!File.Exists(path)) return false; using FileStream s = File.OpenRead(path); return Hash(s) == hash; }
    private string At(string relative) => Path.Combine(game, relative);
    private string Private(string relative) => Path.Combine(game, Area, relative);
    private string Marker => Private("ownership.txt");
    /// <summary>
    /// Null means the folder is not managed; any content other than the two known modes throws, so
    /// an unrecognized record is never read as either mode.
    /// </summary>
    internal string? Mode()
    {
        if (!File.Exists(Marker)) return null;
        string mode = File.ReadAllText(Marker);
        return mode is "private" or "shared" ? mode : throw new IOException("Unknown Workshop ownership record.");
    }
    /// <summary>
    /// In shared mode the loader sits directly in the game folder, so the game folder is the root;
    /// in private mode the root is the private folder.
    /// </summary>
    private string RuntimeRoot(string mode) => mode == "shared" ? game : At(Area);
    private string PluginPath(string mode) => Path.Combine(RuntimeRoot(mode), PluginDir, Plugin);
    internal string? LogPath() => Mode() is { } mode ? Path.Combine(RuntimeRoot(mode), "BepInEx", "LogOutput.log") : null;
    /// <summary>
    /// Compares the installed plugin with the hash of the plugin embedded in this assembly.
    /// </summary>
    internal bool HasCurrentPlugin(string mode) { using Stream m = PluginStream(); return Matches(PluginPath(mode), Hash(m)); }
    /// <summary>
    /// Shared mode accepts any loader that passes HasCompatibleLoader, while private mode requires
    /// the config to be byte-identical to OwnConfig. In both modes the proxy and core must match
    /// their hashes and coreclr.dll must exist under the root.
    /// </summary>
    internal void Verify()
    {
        string mode = Mode() ?? throw new IOException("Apply Workshop first.");
        string core = Path.Combine(RuntimeRoot(mode), Core), coreclr = Path.Combine(RuntimeRoot(mode), "dotnet", "coreclr.dll");
        if ((mode == "shared" ? !HasCompatibleLoader() : !Matches(At(Config), Convert.ToHexString(SHA256.HashData(ConfigBytes))))
            || !Matches(At(Proxy), ProxyHash) || !Matches(core, CoreHash) || !File.Exists(coreclr))
            throw new IOException("Loader files are missing or changed. Review your game folder before reinstalling.");
    }
    /// <summary>
    /// Mode() cannot be null here, because Verify has already thrown if it was.
    /// </summary>
    internal void VerifyAll() { Verify(); if (!HasCurrentPlugin(Mode()!)) throw new IOException("Click Update plugin to install the version included with this manager."); }
    internal void UpdatePlugin()
    {
        // The lock comes first so that no other Workshop operation can change the folder between
        // the checks below and the writes.
        using var gate = TakeLock(game); Check(); string mode = Mode() ?? throw new IOException("Apply Workshop first.");
        // Rejects symbolic links and junctions on the target paths before anything is read or
        // written through them.
        GuardPath(PluginPath(mode)); GuardPath(Private("plugin.sha256")); Verify();
        string path = PluginPath(mode), receipt = Private("plugin.sha256");
        using Stream plugin = PluginStream(); string hash = Hash(plugin); plugin.Position = 0;
        // The plugin is already current, so only the receipt is refreshed.
        if (Matches(path, hash)) { WriteReceipt(receipt, hash); return; }
        // The receipt holds the hash Workshop last wrote. An installed plugin that differs from it
        // was changed by something else, so it is kept.
        if (File.Exists(path) && !Matches(path, File.ReadAllText(receipt))) throw new IOException("The installed plugin changed outside Workshop. Kept " + path);
        // Both temporary names sit in the private folder, and the GUID keeps them from colliding
        // with earlier runs.
        string pending = Private(Guid.NewGuid().ToString("N") + ".pending"), previous = pending + ".previous"; bool replaced = false;
        try
        {
            WriteNew(pending, plugin);
            // File.Replace keeps the old plugin as previous so it can be restored. On a first
            // install the directory is created and the file is moved in.
            if (File.Exists(path)) File.Replace(pending, path, previous); else { Directory.CreateDirectory(Path.GetDirectoryName(path)!); File.Move(pending, path); }
            // replaced is set before VerifyAll, so a failed verification still rolls back the
            // swap.
            replaced = true; VerifyAll(); WriteReceipt(receipt, hash);
        }
        catch { if (replaced && File.Exists(previous)) File.Move(previous, path, true); else if (replaced) File.Delete(path); throw; }
        finally { File.Delete(pending); }
        // Reached only on success; after a failure previous has already been moved back.
        File.Delete(previous);
    }
    /// <summary>
    /// Writes to a unique temporary file and moves it over the receipt, so the receipt never holds
    /// a partial hash. The finally block only removes the temporary file when the move did not
    /// happen.
    /// </summary>
    private static void WriteReceipt(string path, string hash) { string work = path + "." + Guid.NewGuid().ToString("N"); try { File.WriteAllText(work, hash); File.Move(work, path, true); } finally { File.Delete(work); } }
    /// <summary>
    /// Only a process running this folder's exe blocks. Copies of the game elsewhere, and processes
    /// that cannot be inspected or have exited, are ignored.
    /// </summary>
    private void Check() { if (!File.Exists(At(GameExe)) || !File.Exists(At("GameAssembly.dll"))) throw new IOException("Choose the folder containing WarhammerSurvivors.exe."); foreach (Process p in Process.GetProcessesByName("WarhammerSurvivors")) using (p) { string? file; try { file = p.MainModule?.FileName; } catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { continue; } if (string.Equals(file, At(GameExe), StringComparison.OrdinalIgnoreCase)) throw new IOException("Close this copy of Warhammer Survivors and try again."); } }
    /// <summary>
    /// The lock name is the SHA-256 of the uppercased full path, so "C:\Games\X" and "c:\games\x"
    /// share one lock. FileShare.None makes a second open fail, and DeleteOnClose removes the file
    /// when the handle is disposed.
    /// </summary>
    private static IDisposable TakeLock(string game)
    {
        string name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(game).ToUpperInvariant())));
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Priralor", "SurvivorsWorkshop");
        Directory.CreateDirectory(dir);
        try { return new FileStream(Path.Combine(dir, name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose); }
        catch (IOException error) { throw new IOException("Another Workshop operation is in progress.", error); }
    }
    /// <summary>
    /// Lines are compared with spaces removed and '/' turned into '\', so "target_assembly =
    /// BepInEx/core/BepInEx.Unity.IL2CPP.dll" counts as a match. The proxy and core at the game
    /// root must also match their hashes.
    /// </summary>
    private bool HasCompatibleLoader() =>
        Matches(At(Proxy), ProxyHash) && Matches(At(Core), CoreHash) && File.Exists(At(Config)) &&
        File.ReadAllLines(At(Config)).Select(s => s.Replace(" ", "").Replace('/', '\\').Trim()).ToArray() is { } lines &&
        lines.Contains("enabled=true", StringComparer.OrdinalIgnoreCase) &&
        lines.Contains("target_assembly=BepInEx\\core\\BepInEx.Unity.IL2CPP.dll", StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Each call opens a new stream over the embedded resource, and callers dispose each one.
    /// </summary>
    private static Stream PluginStream() =>
        Assembly.GetExecutingAssembly().GetManifestResourceStream("Workshop.Plugin")!;
    /// <summary>
    /// CreateNew on a unique temporary name and a non-overwriting File.Move mean an existing target
    /// makes the move throw. The temporary file is then deleted in the finally block.
    /// </summary>
    private static void WriteNew(string path, Stream content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string work = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { using (FileStream output = new(work, FileMode.CreateNew)) content.CopyTo(output); File.Move(work, path); }
        finally { File.Delete(work); }
    }
    /// <summary>
    /// Builds everything in a staging folder and renames it to the private folder in one step. Only
    /// then are files written to the game root, and they are undone on failure.
    /// </summary>
    internal async Task Apply(IProgress<string> progress, string? localArchive = null)
    {
        using var gate = TakeLock(game);
        // A recorded mode or a leftover private folder without a record both stop the call before
        // anything is created.
        Check(); if (Mode() is not null) throw new IOException("Already managed. Use Remove before applying again.");
        if (Directory.Exists(At(Area)) || File.Exists(At(Area))) throw new IOException("The Workshop folder already exists without a recognized ownership record.");
        // A compatible existing loader switches to shared mode. Otherwise any sign of another
        // loader blocks the install.
        bool shared = HasCompatibleLoader();
        if (!shared && new[] { Proxy, Config, "version.dll", "BepInEx", "MelonLoader" }.Any(p => Path.Exists(At(p))))
            throw new IOException("An existing loader was found. Workshop can share BepInEx IL2CPP build 793 with its standard configuration.");
        if (shared && File.Exists(At("BepInEx/plugins/SurvivorsWorkshop.dll"))) throw new IOException("A Workshop plugin already exists outside this manager.");
        // The staging folder is inside the game folder, so the later Directory.Move is a rename on
        // the same volume.
        string stage = Path.Combine(game, Area + "." + Guid.NewGuid().ToString("N") + ".tmp");
        Directory.CreateDirectory(stage);
        try
        {
            if (!shared)
            {
            progress.Report("Preparing BepInEx build 793...");
            string archive = Path.Combine(stage, "loader.zip");
            // A local archive is copied in place of the download; both paths pass the same
            // checksum below.
            if (localArchive is not null) File.Copy(localArchive, archive);
            else
            {
                using HttpClient client = new() { Timeout = TimeSpan.FromMinutes(5) };
                using HttpResponseMessage response = await client.GetAsync(Url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                using FileStream file = File.Create(archive);
                await response.Content.CopyToAsync(file).ConfigureAwait(false);
            }
            if (!Matches(archive, ArchiveHash)) throw new IOException("BepInEx download failed its checksum.");
            // The archive is deleted after extraction so that it does not become part of the
            // runtime folder.
            ZipFile.ExtractToDirectory(archive, stage);
            File.Delete(archive);
            using Stream payload = PluginStream();
            WriteNew(Path.Combine(stage, PluginDir, Plugin), payload);
            }
            using Stream plugin = PluginStream();
            // The receipt and ownership record are written inside the staging folder, so the
            // private folder appears with its record already in place.
            File.WriteAllText(Path.Combine(stage, "plugin.sha256"), Hash(plugin));
            File.WriteAllText(Path.Combine(stage, "ownership.txt"), shared ? "shared" : "private");
            Directory.Move(stage, At(Area));
            // Tracks whether the config was written, so rollback removes only a config this call
            // created.
            bool copied = false;
            try
            {
                if (shared)
                {
                    using Stream payload = PluginStream();
                    // Shared mode puts the plugin straight into the existing loader's plugins
                    // folder.
                    WriteNew(At("BepInEx/plugins/SurvivorsWorkshop.dll"), payload);
                }
                else { using MemoryStream config = new(ConfigBytes); WriteNew(At(Config), config); copied = true; using FileStream proxy = File.OpenRead(Private(Proxy)); WriteNew(At(Proxy), proxy); }
            }
            catch
            { if (copied) RemoveMatching(At(Config), Convert.ToHexString(SHA256.HashData(ConfigBytes))); Directory.Move(At(Area), stage); throw; }
        }
        finally { if (Directory.Exists(stage)) Directory.Delete(stage, true); }
    }
    /// <summary>
    /// Performs the same lock and running-game check as Apply before anything is deleted.
    /// </summary>
    internal void Remove()
    {
        using var gate = TakeLock(game);
        Check();
        string mode = Mode() ?? throw new IOException("Workshop is not installed.");
        RemoveOwned(mode == "shared");
    }
    /// <summary>
    /// A missing file counts as already removed; a changed file is kept and throws.
    /// </summary>
    private static void RemoveMatching(string path, string expected)
    {
        if (!File.Exists(path)) return;
        if (!Matches(path, expected)) throw new IOException("File has changed. Kept " + path);
        File.Delete(path);
    }
    /// <summary>
    /// Checks every owned file before deleting any of them, so one changed file stops the removal
    /// before anything is lost. Loader files are deleted only if they still match the embedded
    /// manifest. Anything left makes the private folder get renamed aside instead of deleted.
    /// </summary>
    private void RemoveOwned(bool shared)
    {
        string mode = shared ? "shared" : "private";
        string plugin = PluginPath(mode);
        // The plugin is checked against the recorded receipt, not the embedded plugin, because the
        // installed version may be older.
        string pluginHash = File.ReadAllText(Private("plugin.sha256"));
        Dictionary<string, string> files = new() { [plugin] = pluginHash };
        // Only private mode owns the proxy and config in the game root.
        if (!shared) { files.Add(At(Proxy), ProxyHash); files.Add(At(Config), Convert.ToHexString(SHA256.HashData(ConfigBytes))); }
        foreach ((string path, string hash) in files)
        {
            GuardPath(path);
            if (File.Exists(path) && !Matches(path, hash)) throw new IOException("File changed outside Workshop. Kept " + path);
        }
        string root = At(Area); GuardPath(root);
        using Stream owned = Assembly.GetExecutingAssembly().GetManifestResourceStream("Workshop.LoaderFiles")!;
        // The embedded manifest maps loader file paths relative to the private folder to their
        // expected hashes.
        Dictionary<string, string> expected = JsonSerializer.Deserialize<Dictionary<string, string>>(owned)!;
        if (!shared)
            foreach ((string relative, string expectedHash) in expected)
            {
                string path = Private(relative); GuardPath(path);
                // Files whose hash no longer matches are left in place, and later they force the
                // folder to be preserved.
                if (Matches(path, expectedHash)) files[path] = expectedHash;
            }
        foreach ((string path, string hash) in files) RemoveMatching(path, hash);
        File.Delete(Private("owns-plugin-config"));
        // Adds every parent folder of the manifest files, stopping below the private root, to the
        // folders that may be emptied.
        HashSet<string> empty = [Private(PluginDir), Private("BepInEx/patchers")];
        foreach (string relative in expected.Keys)
            for (string? parent = Path.GetDirectoryName(Private(relative)); parent != null && parent != root; parent = Path.GetDirectoryName(parent))
                empty.Add(parent);
        // Longest paths first removes child folders before their parents, and only folders that
        // are already empty are deleted.
        foreach (string path in empty.OrderByDescending(p => p.Length))
            if (Directory.Exists(path)) { GuardPath(path); if (!Directory.EnumerateFileSystemEntries(path).Any()) Directory.Delete(path); }
        // Anything other than the marker and receipt means files remain. Renaming the folder also
        // moves the marker, so Mode() then returns null and the install counts as removed.
        if (Directory.EnumerateFileSystemEntries(root).Where(p => p != Marker && p != Private("plugin.sha256")).Any())
        {
            // The suffix uses the first 8 hex characters of a GUID.
            string moved = At("SurvivorsWorkshop.preserved-" + Guid.NewGuid().ToString("N")[..8]);
            Directory.Move(root, moved);
            PreservedFolder = moved;
            return;
        }
        // Non-recursive Directory.Delete succeeds here because only these two files were left.
        File.Delete(Private("plugin.sha256"));
        File.Delete(Marker);
        Directory.Delete(root);
    }
    /// <summary>
    /// Set only by a Remove that preserved leftover files.
    /// </summary>
    internal string? PreservedFolder { get; private set; }
    /// <summary>
    /// Walks from the path up toward the game folder, comparing case-insensitively, and stops
    /// before checking the game folder itself. Any existing path component that is a reparse point
    /// aborts the operation.
    /// </summary>
    private void GuardPath(string path)
    {
        for (string? current = path; current != null && !string.Equals(current, game, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current))
            if (Path.Exists(current) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Linked file or directory found. Kept " + current);
    }
    internal WorkshopState Inspect()
    {
        string? modeName = Mode();
        string installed = "Not installed";
        if (modeName is not null)
        { string plugin = PluginPath(modeName); try { installed = AssemblyName.GetAssemblyName(plugin).Version?.ToString(3) ?? "Unknown"; } catch (Exception e) when (e is IOException or UnauthorizedAccessException or BadImageFormatException) { installed = "Unknown"; } }
        string build = "Unknown";
        // The game folder is expected at steamapps/common/<name>, so two levels up is the
        // steamapps folder that holds the manifest.
        string manifest = Path.GetFullPath(Path.Combine(game, "..", "..", "appmanifest_3669620.acf"));
        if (File.Exists(manifest))
        {
            string text = File.ReadAllText(manifest);
            // The build is trusted only if the manifest's installdir names this folder.
            if (Regex.IsMatch(text, "\"installdir\"\\s+\"" + Regex.Escape(Path.GetFileName(game)!) + "\"", RegexOptions.IgnoreCase))
            { var match = Regex.Match(text, "\"buildid\"\\s+\"([0-9]+)\""); if (match.Success) build = match.Groups[1].Value; }
        }
        string running = "Game closed";
        bool gameOpen = false;
        foreach (Process candidate in Process.GetProcessesByName("WarhammerSurvivors"))
        {
            using (candidate)
            {
                try
                {
                    // Other copies of the game are skipped, so only a process started from this
                    // folder counts.
                    if (!string.Equals(candidate.MainModule?.FileName, At(GameExe), StringComparison.OrdinalIgnoreCase)) continue;
                    gameOpen = true; running = "Unknown";
                    string? log = LogPath();
                    if (log is null || !File.Exists(log)) break;
                    using FileStream stream = new(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using StreamReader reader = new(stream);
                    string? line;
                    // The process id and start ticks tie the line to this exact run, so an older
                    // session that reused the same id does not match.
                    string prefix = $"Workshop session {candidate.Id}/{candidate.StartTime.ToUniversalTime().Ticks} version ";
                    while ((line = reader.ReadLine()) != null)
                    {
                        int index = line.IndexOf(prefix,StringComparison.Ordinal);
                        // The rest of the line must parse as a whole Version; a tagged line ends
                        // the scan.
                        if (index >= 0 && Version.TryParse(line[(index + prefix.Length)..], out var session))
                        { running = session.ToString(); break; }
                        // The fallback loading line is accepted only if the log was created after
                        // this process started. A later match overwrites an earlier one.
                        if (File.GetCreationTimeUtc(log) >= candidate.StartTime.ToUniversalTime() &&
                            Regex.Match(line, @"Loading \[Survivors Workshop (\d+\.\d+\.\d+)\]") is { Success: true } match)
                            running = match.Groups[1].Value;
                        // Stops at the first-frame message, since version lines are expected
                        // before it.
                        if (line.Contains("Workshop received its first game frame.")) break;
                    }
                    // Only the first process from this folder is examined.
                    break;
                }
                catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
                { if (!gameOpen) running = "Unknown"; }
            }
        }
        // Defaults such as "Not installed" and "Game closed" stay in place when nothing replaces
        // them.
        return new(installed, running, build, gameOpen);
    }
}
