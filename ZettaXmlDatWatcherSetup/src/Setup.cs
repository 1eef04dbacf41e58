/*
 * Installs, updates and removes a per-user application whose executable, config file and default
 * settings are embedded as resources in this same executable. Main picks a path from the
 * command-line switches: "/uninstall" removes the application, "/uninstall-run" is the entry point
 * of a temporary copy, "/silent" alone installs with no UI, and no switch opens SetupForm. When
 * "/uninstall" runs from inside the install folder, it first relaunches itself from a temporary
 * copy so that the folder can be deleted. Install and Uninstall share the install folder, the two
 * shortcut paths and two HKEY_CURRENT_USER keys: the Run key for start-up and an uninstall entry
 * whose commands call this executable back. SetupForm reads the current state through the static
 * properties and calls Install or Uninstall through its Run wrapper.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZettaXmlDatWatcherSetup;

/// <summary>
/// Programme d'installation/desinstallation de ZettaXmlDatWatcher.
/// L'application et sa configuration sont embarquees dans cet executable : plus aucun dossier
/// externe n'est necessaire. Le programme s'installe dans le dossier utilisateur (LocalAppData\Programs),
/// sans droits administrateur, et s'inscrit dans "Parametres > Applications installees".
/// </summary>
internal static class Setup
{
    public const string AppName = "ZettaXmlDatWatcher";
    /// <summary>
    /// Written as DisplayVersion in the uninstall entry and shown in the form's title;
    /// InstalledVersion reads the stored value back.
    /// </summary>
    public const string AppVersion = "2.0.0";

    private const string ExeName = "ZettaXmlDatWatcher.exe";
    private const string UninstallerName = "Uninstall.exe";
    /// <summary>
    /// Per-user uninstall entry: Install creates or refreshes it, Uninstall deletes the whole
    /// subtree, and InstalledVersion reads from it.
    /// </summary>
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZettaXmlDatWatcher";
    /// <summary>
    /// Per-user Run key; a value named after the application holds the quoted exe path only while
    /// start-up is enabled.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Recomputed on each access; resolves under the user's LocalApplicationData\Programs, a
    /// location the user can write without elevation.
    /// </summary>
    public static string InstallDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    public static string InstalledExe => Path.Combine(InstallDir, ExeName);

    private static string DesktopShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), $"{AppName}.lnk");

    private static string StartMenuShortcut => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Programs), $"{AppName}.lnk");

    /// <summary>
    /// When this runs as the installed Uninstall.exe, the path lies inside InstallDir, which is
    /// what sends uninstalls through the temporary-copy path.
    /// </summary>
    internal static string SelfPath => Assembly.GetExecutingAssembly().Location;

    /// <summary>
    /// Judged only by the presence of the exe, not the registry entry, so a folder that still holds
    /// the exe counts as installed even without an uninstall entry.
    /// </summary>
    public static bool IsInstalled => File.Exists(InstalledExe);

    /// <summary>
    /// Null when the uninstall entry is missing or its DisplayVersion is not a string value.
    /// </summary>
    public static string? InstalledVersion
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
            return key?.GetValue("DisplayVersion") as string;
        }
    }

    /// <summary>
    /// True whenever the Run value exists, whatever it contains; it presets the silent install and
    /// the form's checkbox, so an update keeps the current start-up choice.
    /// </summary>
    public static bool StartsWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(AppName) != null;
        }
    }

    [STAThread]
    private static int Main(string[] args)
    {
        // Read before the try block so the catch knows whether a message box is allowed.
        var silent = HasArg(args, "/silent");

        try
        {
            if (HasArg(args, "/uninstall"))
            {
                if (IsInside(SelfPath, InstallDir))
                {
                    // L'installeur ne peut pas se supprimer lui-meme s'il est execute depuis le dossier a supprimer :
                    // il se copie dans le dossier temporaire et relance la desinstallation depuis la copie.
                    var tempCopy = Path.Combine(Path.GetTempPath(), $"{AppName}-Uninstall-{Guid.NewGuid().ToString("N").Substring(0, 8)}.exe");
                    File.Copy(SelfPath, tempCopy, overwrite: true);
                    // The copy is started with "/uninstall-run", and this process returns at once,
                    // releasing its lock on the installed file so the copy can delete the folder.
                    Process.Start(new ProcessStartInfo(tempCopy, "/uninstall-run" + (silent ? " /silent" : ""))
                    { UseShellExecute = false });
                    return 0;
                }

                return RunUninstall(silent, selfIsTempCopy: false);
            }

            if (HasArg(args, "/uninstall-run"))
            {
                // Only a temporary copy gets here, so RunUninstall schedules the copy's own
                // deletion once it is done.
                return RunUninstall(silent, selfIsTempCopy: true);
            }

            if (silent)
            {
                // A silent install always creates the desktop shortcut and keeps whatever start-up
                // setting the Run key already holds.
                Install(desktopShortcut: true, startWithWindows: StartsWithWindows);
                return 0;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupForm());
            return 0;
        }
        catch (Exception ex)
        {
            if (!silent)
            {
                MessageBox.Show($"L'operation a echoue :\n\n{ex.Message}", AppName,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // A temporary copy that fails still schedules its own deletion, so it does not stay
            // behind in the temp folder.
            if (HasArg(args, "/uninstall-run"))
            {
                DeleteSelfLater();
            }

            // Exit codes: 0 for success or a handed-off uninstall, 1 for failure, and 2 when the
            // user declines in RunUninstall.
            return 1;
        }
    }

    /// <summary>
    /// Confirms unless silent, runs Uninstall, then reports the result; exceptions from Uninstall
    /// propagate to Main's catch, which returns 1.
    /// </summary>
    private static int RunUninstall(bool silent, bool selfIsTempCopy)
    {
        if (!silent)
        {
            // This path never reaches the form setup in Main, so visual styles are enabled here
            // for the message boxes.
            Application.EnableVisualStyles();
            var answer = MessageBox.Show(
                "Desinstaller ZettaXmlDatWatcher de cet ordinateur ?\n\nLes reglages du logiciel seront aussi supprimes. Les fichiers audio et XML deja generes ne sont pas touches.",
                AppName, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (answer != DialogResult.Yes)
            {
                if (selfIsTempCopy)
                {
                    DeleteSelfLater();
                }
                return 2;
            }
        }

        Uninstall();

        if (!silent)
        {
            MessageBox.Show("ZettaXmlDatWatcher a ete desinstalle.", AppName, MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        if (selfIsTempCopy)
        {
            DeleteSelfLater();
        }

        return 0;
    }

    public static void Install(bool desktopShortcut, bool startWithWindows)
    {
        // Stops the running application first, because its exe cannot be overwritten while it
        // runs.
        StopRunningApp();

        Directory.CreateDirectory(InstallDir);

        // L'application, sa config et ses reglages par defaut sont extraits des ressources embarquees.
        ExtractResource("payload.ZettaXmlDatWatcher.exe", InstalledExe, overwrite: true);
        // The config file is replaced on every install, like the exe itself.
        ExtractResource("payload.ZettaXmlDatWatcher.exe.config", InstalledExe + ".config", overwrite: true);
        // Settings are extracted only when absent, so an update keeps the user's settings;
        // Uninstall removes them with the folder.
        ExtractResource("payload.appsettings.json", Path.Combine(InstallDir, "appsettings.json"), overwrite: false);

        var uninstallerPath = Path.Combine(InstallDir, UninstallerName);
        // An update started from the installed Uninstall.exe would copy the file onto itself, so
        // full paths are compared case-insensitively and the copy is skipped when they match.
        if (!string.Equals(Path.GetFullPath(SelfPath), Path.GetFullPath(uninstallerPath),
            StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(SelfPath, uninstallerPath, overwrite: true);
        }

        // The Start menu shortcut is recreated on every install, while the desktop shortcut is
        // created or removed to match the checkbox.
        CreateShortcut(StartMenuShortcut, InstalledExe);
        if (desktopShortcut)
        {
            CreateShortcut(DesktopShortcut, InstalledExe);
        }
        else
        {
            TryDelete(DesktopShortcut);
        }

        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            if (startWithWindows)
            {
                // Quoted so that an install path containing spaces still launches.
                run.SetValue(AppName, $"\"{InstalledExe}\"");
            }
            else
            {
                run.DeleteValue(AppName, throwOnMissingValue: false);
            }
        }

        // CreateSubKey opens the key if it already exists, so a repeat install overwrites the same
        // values.
        using var uninstall = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
        uninstall.SetValue("DisplayName", AppName);
        uninstall.SetValue("DisplayVersion", AppVersion);
        uninstall.SetValue("Publisher", "Julien Dupont");
        uninstall.SetValue("DisplayIcon", InstalledExe);
        uninstall.SetValue("InstallLocation", InstallDir);
        // The stored command passes "/uninstall", which reaches Main's temporary-copy path because
        // Uninstall.exe sits inside InstallDir.
        uninstall.SetValue("UninstallString", $"\"{uninstallerPath}\" /uninstall");
        uninstall.SetValue("QuietUninstallString", $"\"{uninstallerPath}\" /uninstall /silent");
        uninstall.SetValue("NoModify", 1, RegistryValueKind.DWord);
        uninstall.SetValue("NoRepair", 1, RegistryValueKind.DWord);

        // Sums only the files directly in InstallDir, not subfolders, converted to kilobytes with
        // a floor of 1: 300 bytes gives 0, then 1, and 2,500,000 bytes gives 2441.
        var size = new DirectoryInfo(InstallDir).GetFiles().Sum(f => f.Length);
        uninstall.SetValue("EstimatedSize", (int)Math.Max(1, size / 1024), RegistryValueKind.DWord);
    }

    public static void Uninstall()
    {
        // Stopping the app first releases its lock on the exe before the folder is deleted.
        StopRunningApp();

        TryDelete(DesktopShortcut);
        TryDelete(StartMenuShortcut);

        using (var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true))
        {
            run?.DeleteValue(AppName, throwOnMissingValue: false);
        }

        // throwOnMissingSubKey false lets a repeat uninstall pass without error.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);

        // Suppression du dossier d'installation (ou se trouve aussi l'installeur lui-meme s'il n'a pas
        // deja ete copie dans le dossier temporaire par une execution precedente).
        for (var i = 0; i < 10 && Directory.Exists(InstallDir); i++)
        {
            // Up to ten attempts 500 ms apart, about five seconds in total, give a just-stopped
            // process time to release its files; the loop ends as soon as the folder is gone.
            try
            {
                Directory.Delete(InstallDir, recursive: true);
            }
            catch (IOException)
            {
                System.Threading.Thread.Sleep(500);
            }
            catch (UnauthorizedAccessException)
            {
                System.Threading.Thread.Sleep(500);
            }
        }

        if (Directory.Exists(InstallDir))
        {
            // Reaching here means the folder survived every attempt; the exception is reported by
            // Main's catch or by the form's Run.
            throw new IOException($"Impossible de supprimer le dossier {InstallDir} (fichier en cours d'utilisation ?).");
        }
    }

    private static void StopRunningApp()
    {
        // Matches processes by name only, then kills just those whose module lies inside
        // InstallDir; a copy running from elsewhere is left alone.
        foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExeName)))
        {
            try
            {
                // Reading MainModule can throw for some processes; the empty catch skips that
                // process and moves on.
                if (!IsInside(process.MainModule!.FileName, InstallDir))
                {
                    continue;
                }

                process.Kill();
                // Waits up to five seconds for the exit, so file locks are released before files
                // are written or deleted.
                process.WaitForExit(5000);
            }
            catch
            {
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    /// <summary>
    /// The name is a manifest resource name; a missing resource throws instead of writing an empty
    /// file.
    /// </summary>
    private static void ExtractResource(string name, string destination, bool overwrite)
    {
        if (!overwrite && File.Exists(destination))
        {
            return;
        }

        using var source = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)
                           ?? throw new InvalidOperationException($"Ressource manquante dans l'installeur : {name}");
        // FileMode.Create truncates an existing file, so the extracted content replaces it
        // completely.
        using var target = new FileStream(destination, FileMode.Create, FileAccess.Write);
        source.CopyTo(target);
    }

    /// <summary>
    /// Cree un raccourci .lnk via WScript.Shell (objet COM standard Windows).
    /// </summary>
    private static void CreateShortcut(string shortcutPath, string targetPath)
    {
        // Creates the parent folder, such as the Start menu Programs folder, if it does not exist
        // yet.
        Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath)!);

        // Late-bound COM through reflection, so no interop reference is needed; throws if the
        // ProgID is not registered.
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
                        ?? throw new InvalidOperationException("Creation de raccourci indisponible (WScript.Shell).");

        var shell = Activator.CreateInstance(shellType)!;
        var shortcut = shellType.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell,
            new object[] { shortcutPath })!;
        var shortcutType = shortcut.GetType();

        SetComProperty(shortcutType, shortcut, "TargetPath", targetPath);
        SetComProperty(shortcutType, shortcut, "WorkingDirectory", Path.GetDirectoryName(targetPath)!);
        // ",0" selects the first icon embedded in the target executable.
        SetComProperty(shortcutType, shortcut, "IconLocation", $"{targetPath},0");
        SetComProperty(shortcutType, shortcut, "Description", "Generation automatique des XML compagnons pour Zetta");

        // Nothing is written to disk until Save is invoked.
        shortcutType.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
    }

    private static void SetComProperty(Type type, object target, string name, object value)
    {
        type.InvokeMember(name, BindingFlags.SetProperty, null, target, new[] { value });
    }

    /// <summary>
    /// A missing file or any deletion error is ignored, so install and uninstall go on regardless.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>Supprime l'installeur temporaire une fois qu'il a fini de tourner.</summary>
    private static void DeleteSelfLater()
    {
        try
        {
            // A running executable cannot delete itself, so a hidden cmd waits first: "ping -n 3"
            // to the loopback address pauses roughly two seconds, letting this process exit before
            // del removes the file. Any failure to start cmd is ignored.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping -n 3 127.0.0.1 >nul & del /f /q \"{SelfPath}\"")
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
            });
        }
        catch
        {
        }
    }

    internal static bool IsInside(string path, string directory)
    {
        var fullPath = Path.GetFullPath(path);
        // Exactly one trailing backslash is appended so a sibling folder does not match:
        // "C:\A\AppOld\x.exe" does not start with "C:\A\App\", so the result is false.
        var fullDirectory = Path.GetFullPath(directory).TrimEnd('\\') + '\\';
        // Case-insensitive, in line with Windows path comparison.
        return fullPath.StartsWith(fullDirectory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Needs an exact case-insensitive match: "/SILENT" counts, but "/silent:1" does not.
    /// </summary>
    private static bool HasArg(string[] args, string name)
        => args.Any(a => a.Equals(name, StringComparison.OrdinalIgnoreCase));
}

/// <summary>Fenetre d'assistant d'installation/desinstallation.</summary>
internal class SetupForm : Form
{
    /// <summary>
    /// The three checkboxes are read when Install runs; the two action buttons are disabled by Run
    /// while an operation is in progress.
    /// </summary>
    private readonly CheckBox _desktop;
    private readonly CheckBox _startup;
    private readonly CheckBox _launch;
    private readonly Button _install;
    private readonly Button _uninstall;

    public SetupForm()
    {
        // Read once; the form never refreshes this state and closes after each successful
        // operation instead.
        var installed = Setup.IsInstalled;

        Text = "Installation de ZettaXmlDatWatcher";
        Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Font;
        Font = SystemFonts.MessageBoxFont;

        ClientSize = new Size(500, 300);
        Padding = new Padding(16);

        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7,
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        // Rows 0 to 4 size to the title, the description and the three checkboxes; row 5 takes the
        // remaining height for the bottom-anchored credit label, and row 6 holds the buttons.
        for (var i = 0; i < 5; i++)
        {
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        panel.Controls.Add(new Label
        {
            Text = $"{Setup.AppName} {Setup.AppVersion}",
            Font = new Font(Font.FontFamily, 14f, FontStyle.Bold),
            AutoSize = true,
            Margin = new Padding(3, 0, 3, 8),
        }, 0, 0);

        var installedVersion = Setup.InstalledVersion;
        panel.Controls.Add(new Label
        {
            Text = (installed
                ? $"Le logiciel est deja installe{(installedVersion != null ? $" (version {installedVersion})" : "")}. Vous pouvez le mettre a jour (vos reglages sont conserves) ou le desinstaller."
                : "Le logiciel sera installe pour votre compte Windows uniquement, sans droits administrateur.")
                  + $"\n\nDossier : {Setup.InstallDir}",
            AutoSize = true,
            MaximumSize = new Size(460, 0),
            Margin = new Padding(3, 0, 3, 12),
        }, 0, 1);

        _desktop = new CheckBox { Text = "Creer une icone sur le Bureau", AutoSize = true, Checked = true };
        // Preset from the Run key, so an update shows and keeps the current start-up choice.
        _startup = new CheckBox
        {
            Text = "Lancer automatiquement au demarrage de Windows",
            AutoSize = true,
            Checked = Setup.StartsWithWindows,
        };
        _launch = new CheckBox { Text = "Lancer le logiciel a la fin de l'installation", AutoSize = true, Checked = true };

        panel.Controls.Add(_desktop, 0, 2);
        panel.Controls.Add(_startup, 0, 3);
        panel.Controls.Add(_launch, 0, 4);

        panel.Controls.Add(new Label
        {
            Text = "© 2026 Julien Dupont, assisté de Claude",
            AutoSize = true,
            ForeColor = SystemColors.GrayText,
            Anchor = AnchorStyles.Bottom | AnchorStyles.Left,
            Margin = new Padding(3, 0, 3, 6),
        }, 0, 5);

        // With RightToLeft, the first button added, Fermer, ends up rightmost.
        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            Dock = DockStyle.Fill,
            AutoSize = true,
        };

        var close = new Button { Text = "Fermer", AutoSize = true, DialogResult = DialogResult.Cancel };
        close.Click += (_, _) => Close();

        _install = new Button { Text = installed ? "Mettre a jour" : "Installer", AutoSize = true };
        _install.Click += OnInstall;

        // The uninstall button is shown only when the exe is already present.
        _uninstall = new Button { Text = "Desinstaller", AutoSize = true, Visible = installed };
        _uninstall.Click += OnUninstall;

        buttons.Controls.Add(close);
        buttons.Controls.Add(_install);
        buttons.Controls.Add(_uninstall);
        panel.Controls.Add(buttons, 0, 6);

        Controls.Add(panel);
        AcceptButton = _install;
        CancelButton = close;
    }

    private void OnInstall(object? sender, EventArgs e)
    {
        // On failure the form stays open so the user can retry; Run has already shown the error.
        if (!Run(() => Setup.Install(_desktop.Checked, _startup.Checked)))
        {
            return;
        }

        if (_launch.Checked)
        {
            try
            {
                // A failed launch is ignored; the install itself has already succeeded.
                Process.Start(new ProcessStartInfo(Setup.InstalledExe) { WorkingDirectory = Setup.InstallDir });
            }
            catch
            {
            }
        }
        else
        {
            MessageBox.Show(this, $"ZettaXmlDatWatcher est installe.{(_desktop.Checked ? "\nUne icone a ete ajoutee sur le Bureau." : "")}",
                Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        Close();
    }

    private void OnUninstall(object? sender, EventArgs e)
    {
        // Run from the install folder (the installed Uninstall.exe), this process would lock it:
        // the uninstall is handed to "/uninstall", which asks and runs from a temp copy.
        if (Setup.IsInside(Setup.SelfPath, Setup.InstallDir))
        {
            Process.Start(new ProcessStartInfo(Setup.SelfPath, "/uninstall") { UseShellExecute = false });
            Close();
            return;
        }

        // Reached when the setup runs from outside InstallDir, so it can delete the folder itself,
        // in this process.
        var answer = MessageBox.Show(this,
            "Desinstaller ZettaXmlDatWatcher de cet ordinateur ?\n\nLes reglages du logiciel seront aussi supprimes. Les fichiers audio et XML deja generes ne sont pas touches.",
            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);

        // A declined prompt or a failed uninstall leaves the form open.
        if (answer != DialogResult.Yes || !Run(Setup.Uninstall))
        {
            return;
        }

        MessageBox.Show(this, "ZettaXmlDatWatcher a ete desinstalle.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
        Close();
    }

    /// <summary>
    /// The action runs synchronously on the UI thread, with a wait cursor and both action buttons
    /// disabled; it returns true only when no exception escapes, and shows the error message
    /// otherwise.
    /// </summary>
    private bool Run(Action action)
    {
        Cursor = Cursors.WaitCursor;
        _install.Enabled = _uninstall.Enabled = false;
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"L'operation a echoue :\n\n{ex.Message}", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            return false;
        }
        finally
        {
            // Restored in finally so the buttons become usable again after both success and
            // failure.
            Cursor = Cursors.Default;
            _install.Enabled = _uninstall.Enabled = true;
        }
    }
}
