/*
 * Parses the command line and either runs one of several headless modes or shows the manager
 * window. The --apply, --upgrade-plugin and --remove commands build an Install for the given
 * folder and call it directly. FindGame looks for the game through Steam's registry entry and
 * library manifests.
 */
using Microsoft.Win32;
using System.Text.RegularExpressions;

namespace WorkshopManager;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        Priralor.Updater.AwaitPrevious();
        // Renders the form to the output path for a preview and exits without showing a window.
        if (args is { Length: 2 } && args[0] == "--preview")
        {
            string output = args[1];
            ApplicationConfiguration.Initialize();
            Priralor.Brand.Preview(new ManagerForm(), output);
            return 0;
        }
        if (args is { Length: 3 } && args[0] == "--check-layout")
        {
            string percent = args[1], output = args[2];
            ApplicationConfiguration.Initialize();
            using (ManagerForm form = new())
                form.CheckLayout(int.Parse(percent), output);
            return 0;
        }
        if (args is { Length: 3 } && args[0] == "--diagnostics")
        {
            string game = args[1], output = args[2];
            // Writes the Inspect report with a fixed "None this session" error line.
            File.WriteAllText(output, new Install(Path.GetFullPath(game)).Inspect().Diagnostics("None this session"));
            return 0;
        }
        if (args is { Length: 1 } && args[0] == "--test-updater")
        {
            Priralor.Updater.SelfTest();
            return 0;
        }
        // Any other call with two or more arguments is treated as a folder command. It exits with
        // 0 on success, 1 with the message on stderr when the operation throws, and 2 for an
        // unknown command.
        if (args.Length >= 2)
        {
            try
            {
                Install install = new(Path.GetFullPath(args[1]));
                // The optional third argument is a local archive path. The Progress has no
                // handler, so status messages are dropped, and GetResult blocks until Apply
                // finishes.
                if (args[0] == "--apply") install.Apply(new Progress<string>(), args.ElementAtOrDefault(2)).GetAwaiter().GetResult();
                else if (args[0] == "--upgrade-plugin") install.UpdatePlugin();
                else if (args[0] == "--remove") install.Remove();
                else return 2;
                return 0;
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
        }
        // With no recognized arguments the manager window runs.
        ApplicationConfiguration.Initialize(); Application.Run(new ManagerForm()); return 0;
    }
    internal static string? FindGame()
    {
        // Returns null if Steam has no SteamPath value for the current user.
        if (Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) is not string steam) return null;
        List<string> roots = [steam];
        string library = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (File.Exists(library))
            foreach (Match match in Regex.Matches(File.ReadAllText(library), @"""path""\s+""([^""]+)"""))
                roots.Add(match.Groups[1].Value.Replace(@"\\", @"\"));
        foreach (string root in roots)
        {
            string apps = Path.Combine(root, "steamapps");
            string manifest = Path.Combine(apps, "appmanifest_3669620.acf");
            if (!File.Exists(manifest)) continue;
            string name = Regex.Match(File.ReadAllText(manifest), @"""installdir""\s+""([^""]+)""").Groups[1].Value;
            string candidate = Path.GetFullPath(Path.Combine(apps, "common", name));
            // The Steam path is searched first, then the library paths in file order, and the
            // first folder that contains the game executable wins.
            if (File.Exists(Path.Combine(candidate, Install.GameExe))) return candidate;
        }
        return null;
    }
}
