/*
 * Lets a user pick a Warhammer Survivors install, then apply, update, remove or check the Workshop
 * mod through Install, launch the game, or open its log. The game folder is read from a per-user
 * registry value, replaced by Program.FindGame when that value does not point at a game, and saved
 * again when chosen with Browse. RefreshState sets every button's label and enabled state from
 * Install.Mode and HasCurrentPlugin, after calling RefreshVersions; a three-second timer also
 * calls RefreshVersions while idle. Run holds the shared busy flag during background work, so
 * actions, footer controls and closing stay blocked until it ends.
 */
using System.Diagnostics;
using Priralor;

namespace WorkshopManager;

internal sealed class ManagerForm : Form
{
    /// <summary>
    /// Subkey under HKEY_CURRENT_USER whose "Folder" value stores the chosen game folder between
    /// sessions.
    /// </summary>
    private const string SettingsKey = @"Software\Priralor\SurvivorsWorkshop";
    private readonly Panel body;
    private readonly Label versions = new() { AutoSize = true };
    private readonly Button diagnostics = new()
    {
        Text = "Copy diagnostics"
    };
    private readonly Label folder = new()
    {
        AutoEllipsis = true
    };
    private readonly Label status = new();
    private readonly Button browse = new()
    {
        Text = "Browse..."
    };
    private readonly Button apply = new();
    private readonly Button remove = new()
    {
        Text = "Remove mod"
    };
    private readonly Button verify = new()
    {
        Text = "Check files"
    };
    private readonly Button launch = new()
    {
        Text = "Play on Steam"
    };
    private readonly Button log = new()
    {
        Text = "Open game log"
    };
    /// <summary>
    /// Null when neither the registry nor Program.FindGame gave a folder; the verify and log
    /// handlers use it with "!", relying on RefreshState disabling those buttons when no Install
    /// can be built.
    /// </summary>
    private string? game;
    /// <summary>
    /// Holds only the most recent error category, which RecordError overwrites; it feeds the
    /// diagnostics report.
    /// </summary>
    private string lastError = "None this session";
    /// <summary>
    /// True while Run's background task runs; it cancels form closing, pauses the timer refresh and
    /// disables the actions.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Latest result of Install.Inspect, or an all-"Unknown" state when there is no folder or
    /// inspection threw.
    /// </summary>
    private WorkshopState snapshot = new("Unknown", "Unknown", "Unknown", false);

    internal ManagerForm()
    {
        Text = "Priralor / Survivors Workshop";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(660, 425);
        MinimumSize = new Size(520, 345);
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        // Brand.Frame returns the content panel; any FooterBand controls on the form get tab index
        // 1, so keyboard focus moves through the content panel first.
        body = Brand.Frame(this, "SURVIVORS WORKSHOP", "06", "workshop",
            "survivors-workshop", WorkshopState.ManagerVersion);
        body.AutoScroll = true;
        body.TabIndex = 0;
        foreach (Control child in Controls)
            if (child is FooterBand) child.TabIndex = 1;
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1,
            Padding = new Padding(16)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        body.Controls.Add(layout);
        var title = Brand.Section("Warhammer Survivors");
        title.AutoSize = true;
        layout.Controls.Add(title);
        folder.AutoSize = true;
        folder.UseMnemonic = false;
        folder.ForeColor = Brand.Muted;
        layout.Controls.Add(folder);
        layout.Controls.Add(Row(browse));
        versions.Margin = new Padding(3, 10, 3, 6);
        layout.Controls.Add(versions);
        status.AutoSize = true;
        layout.Controls.Add(status);
        layout.Controls.Add(Row(apply, remove, verify));
        layout.Controls.Add(Row(launch, log, diagnostics));
        // Caps label widths so AutoSize labels wrap instead of widening the layout; for example, a
        // client width of 600 with 16 padding per side gives 600 - 32 - 10 = 558, and widths never
        // go below 180.
        layout.SizeChanged += (_, _) =>
        {
            int width = Math.Max(180, layout.ClientSize.Width -
                layout.Padding.Horizontal - 10);
            folder.MaximumSize = status.MaximumSize =
                versions.MaximumSize = new Size(width, 0);
        };
        foreach (var button in new[] { browse, remove, verify, launch, log, diagnostics })
            Brand.Button(button, false);
        Brand.Button(apply, true);
        var theme = Brand.Theme("workshop");
        apply.BackColor = theme.Tile;
        apply.FlatAppearance.MouseOverBackColor = theme.Dots;
        diagnostics.Click += (_, _) => ShowDiagnostics();
        // A missing key leaves game null; a value that is not a string also yields null.
        using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(SettingsKey))
            game = key?.GetValue("Folder") as string;
        // A stored folder that no longer holds both game files is replaced by auto-detection,
        // which may itself return null.
        if (!IsGame(game))
            game = Program.FindGame();
        browse.Click += (_, _) =>
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Choose the Warhammer Survivors game folder",
                SelectedPath = game ?? ""
            };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // An invalid choice keeps the previous folder and only shows guidance.
            if (!IsGame(dialog.SelectedPath))
            {
                RefreshState("Choose the folder containing WarhammerSurvivors.exe.");
                return;
            }
            game = dialog.SelectedPath;
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(SettingsKey);
            key.SetValue("Folder", game);
            RefreshState();
        };
        // Apply and Update share this button; Run decides between them from the current install
        // mode.
        apply.Click += async (_, _) => await Run(true);
        remove.Click += async (_, _) => await Run(false);
        verify.Click += (_, _) =>
        {
            try
            {
                // VerifyAll reports failure by throwing, so reaching the next line means every
                // check passed.
                new Install(game!).VerifyAll();
                RefreshState("The plugin and loader checks passed. Press F1 in the game to open Workshop.");
            }
            catch (Exception ex)
            {
                RecordError(ex);
                RefreshState(ex.Message);
            }
        };
        launch.Click += (_, _) => Open("steam://rungameid/3669620");
        log.Click += (_, _) => Open(new Install(game!).LogPath());
        FormClosing += (_, e) => e.Cancel = busy;
        // Polls versions every 3 seconds, so changes made outside this window appear; it starts
        // once the form is shown and is disposed when the form closes.
        var timer = new System.Windows.Forms.Timer { Interval = 3000 };
        timer.Tick += (_, _) =>
        {
            if (!busy && Visible) RefreshVersions();
        };
        Shown += (_, _) => timer.Start();
        FormClosed += (_, _) => timer.Dispose();
        RefreshState();
    }

    /// <summary>
    /// Buttons are auto-sized and the panel wraps, so long labels or high scaling move buttons to a
    /// new line instead of clipping them.
    /// </summary>
    private static FlowLayoutPanel Row(params Button[] buttons)
    {
        var panel = new FlowLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            WrapContents = true
        };
        foreach (var button in buttons)
        {
            button.AutoSize = true;
            button.Padding = new Padding(8, 3, 8, 3);
            panel.Controls.Add(button);
        }
        return panel;
    }

    /// <summary>
    /// Any exception resets the snapshot to "Unknown" after recording it, so the versions label is
    /// always rewritten with a consistent state.
    /// </summary>
    private void RefreshVersions()
    {
        try
        {
            var target = game is null ? null : new Install(game);
            snapshot = target?.Inspect() ?? new WorkshopState("Unknown", "Unknown", "Unknown", false);
            log.Enabled = !busy && File.Exists(target?.LogPath());
        }
        catch (Exception ex)
        {
            RecordError(ex);
            snapshot = new WorkshopState("Unknown", "Unknown", "Unknown", false);
        }
        versions.Text = snapshot.Summary;
    }

    /// <summary>
    /// Maps an exception to a short category plus its HRESULT; switch arms are tried in order, so
    /// the message-based IOException cases must precede the plain IOException arm. For example, an
    /// IOException whose message starts with "Close this copy" becomes "Game still running", and an
    /// HResult of 5 is shown as 0x00000005.
    /// </summary>
    private void RecordError(Exception error)
    {
        string category = error switch
        {
            HttpRequestException => "Download failed",
            UnauthorizedAccessException => "Access denied",
            IOException when
                error.Message.StartsWith("Close this copy")
                => "Game still running",
            IOException when
                error.Message.Contains(
                    "changed", StringComparison.OrdinalIgnoreCase)
                => "File changed",
            IOException when
                error.Message.Contains(
                    "checksum", StringComparison.OrdinalIgnoreCase)
                => "Checksum mismatch",
            IOException => "File operation failed",
            _ => "Operation failed"
        };
        lastError = category + $" (0x{error.HResult:X8})";
    }

    /// <summary>
    /// Self-check at a given scale: 150 gives a factor of 1.5 and a 15-point font. After forcing
    /// layout it throws if any action button has no tab stop or text, or lies outside its parent's
    /// client area, and only then renders a preview to output.
    /// </summary>
    internal void CheckLayout(int percent, string output)
    {
        float factor = percent / 100F;
        Scale(new SizeF(factor, factor));
        Font = new Font(Font.FontFamily, 10F * factor);
        CreateControl();
        PerformLayout();
        foreach (Control child in Controls)
            child.PerformLayout();
        foreach (var button in new[]
        {
            browse, apply, remove, verify, launch, log, diagnostics
        })
        {
            if (!button.TabStop || string.IsNullOrWhiteSpace(button.Text))
                throw new InvalidOperationException(
                    "Action lacks keyboard access.");
            Control parent = button.Parent!;
            // The parent is laid out again so the bounds compared below reflect the scaled sizes.
            parent.PerformLayout();
            if (!parent.ClientRectangle.Contains(button.Bounds))
                throw new InvalidOperationException(button.Text + " clipped.");
        }
        Brand.Preview(this, output);
    }

    /// <summary>
    /// Refreshes the snapshot first, so the report reflects the files as they are now. Copy closes
    /// the dialog by setting DialogResult to OK, while Cancel or Escape close it with Cancel, and
    /// only OK changes the status text.
    /// </summary>
    private void ShowDiagnostics()
    {
        RefreshVersions();
        using var dialog = new Form
        {
            Text = "Review diagnostics",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(490, 220),
            MinimizeBox = false,
            ShowInTaskbar = false,
            Font = Font
        };
        var preview = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            Dock = DockStyle.Fill,
            Text = snapshot.Diagnostics(lastError),
            AccessibleName = "Diagnostic report",
            ScrollBars = ScrollBars.Vertical
        };
        var copy = new Button { Text = "Copy to clipboard", AutoSize = true };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel,
            AutoSize = true };
        var actions = Row(copy, cancel);
        actions.Dock = DockStyle.Bottom;
        dialog.Controls.Add(preview);
        dialog.Controls.Add(actions);
        dialog.CancelButton = cancel;
        copy.Click += (_, _) =>
        {
            // Clipboard is a shared resource and may transiently deny access.
            try
            {
                Clipboard.SetText(preview.Text);
                dialog.DialogResult = DialogResult.OK;
            }
            catch (System.Runtime.InteropServices.ExternalException)
            {
                MessageBox.Show(dialog, "Clipboard is busy. Try again.");
            }
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            RefreshState("Diagnostics copied. Paste them into your report when ready.");
    }

    /// <summary>
    /// A folder counts as the game only if both the executable and GameAssembly.dll exist in it.
    /// </summary>
    private static bool IsGame(string? path) => path is not null &&
        File.Exists(Path.Combine(path, Install.GameExe)) &&
        File.Exists(Path.Combine(path, "GameAssembly.dll"));

    /// <summary>
    /// Shell execution lets the steam: URI and the log file open with their registered handlers;
    /// failures are recorded and shown as status rather than thrown.
    /// </summary>
    private void Open(string target)
    {
        try
        {
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            RecordError(ex);
            RefreshState(ex.Message);
        }
    }

    /// <summary>
    /// A null mode means the mod is absent; update is true when it is installed but the plugin is
    /// outdated. Apply is enabled only to install or update, so an installed, current plugin leaves
    /// it disabled with the label "Apply mod". A caller's message replaces the default status text.
    /// </summary>
    private void RefreshState(string? message = null)
    {
        RefreshVersions();
        folder.Text = game ?? "Choose the Steam game folder.";
        try
        {
            var target = game is null ? null : new Install(game);
            string? mode = target?.Mode();
            bool update = mode is not null && !target!.HasCurrentPlugin(mode);
            apply.Text = update ? "Update plugin" : "Apply mod";
            apply.Enabled = !busy && IsGame(game) && (mode is null || update);
            verify.Enabled = remove.Enabled = !busy && mode is not null;
            launch.Enabled = !busy && IsGame(game);
            log.Enabled = !busy && File.Exists(target?.LogPath());
            status.Text = message ?? (update
                ? "A newer plugin is included. Close the game and click Update plugin."
                : mode is not null
                    ? "Workshop is installed. Start the game and press F1 to open the controls."
                    : "Apply Workshop to add the F1 panel to your solo runs. Close the game before applying.");
        }
        catch (Exception ex)
        {
            RecordError(ex);
            // When install inspection throws, every Install-dependent action is disabled; launch
            // keeps whatever state it had before.
            apply.Enabled = remove.Enabled = verify.Enabled = log.Enabled = false;
            status.Text = ex.Message;
        }
        // Kept outside the try block, so browse and footer controls follow busy even when
        // inspection fails.
        browse.Enabled = !busy;
        foreach (Control child in Controls)
            if (child is FooterBand) child.Enabled = !busy;
    }

    /// <summary>
    /// Returns early when there is no folder or work is already running. busy is set before the
    /// first RefreshState so buttons disable at once. An existing install is updated, otherwise
    /// Apply runs with progress; a Progress created on the UI thread posts its status text back to
    /// that thread.
    /// </summary>
    private async Task Run(bool adding)
    {
        if (game is null || busy) return;
        busy = true;
        RefreshState(adding ? "Preparing Workshop..." : "Removing Workshop...");
        var install = new Install(game);
        var progress = new Progress<string>(s => status.Text = s);
        string message;
        try
        {
            if (!adding)
                await Task.Run(install.Remove);
            else if (install.Mode() is not null)
                await Task.Run(install.UpdatePlugin);
            else
                await Task.Run(() => install.Apply(progress));
            // PreservedFolder is non-null when Remove kept files it did not delete, and the user
            // is told where they are.
            message = adding
                ? "Ready. Start the game from Steam and press F1. First launch can take a few minutes."
                : install.PreservedFolder is null
                    ? "Workshop removed."
                    : "Workshop removed. Kept remaining files in " + install.PreservedFolder;
        }
        catch (Exception ex)
        {
            RecordError(ex);
            message = ex.Message;
        }
        finally
        {
            // busy is cleared before the final RefreshState so that call re-enables the controls.
            busy = false;
        }
        RefreshState(message);
    }
}
