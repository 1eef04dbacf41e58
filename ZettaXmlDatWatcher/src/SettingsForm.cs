/*
 * A fixed-size modal dialog that edits the automatic watch settings and the online ISRC lookup
 * option. The constructor fills its controls from the given AppConfig. The folder, browse and
 * delay controls stay enabled only while the watch box is checked. Saving validates the folder
 * only when watching is on, then stores a new AppConfig in Result and closes with DialogResult.OK.
 * Cancelling closes without setting Result, so callers should read Result only after ShowDialog
 * returns OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace ZettaXmlDatWatcher
{
    // Fenetre de parametrage : surveillance automatique
    // d'un dossier, delai de stabilisation, recherche d'ISRC sur Internet.
    internal class SettingsForm : Form
    {
        /// <summary>
        /// Master switch: its Checked state enables or disables the folder, browse and delay
        /// controls.
        /// </summary>
        private readonly CheckBox _watchEnabled;
        private readonly TextBox _folder;
        private readonly Button _browse;
        private readonly NumericUpDown _delay;
        private readonly CheckBox _lookupIsrc;

        /// <summary>
        /// Stays null unless OnOk finishes; it is a new object, not the config passed in.
        /// </summary>
        public AppConfig Result { get; private set; }

        public SettingsForm(AppConfig current)
        {
            Text = "Parametres";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Font;
            Font = SystemFonts.MessageBoxFont;
            ClientSize = new Size(560, 230);
            Padding = new Padding(12);

            // Rows 0 to 3 hold the controls, row 4 is a percent filler that pushes the buttons
            // down into row 5.
            var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 6 };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            for (int i = 0; i < 4; i++) grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _watchEnabled = new CheckBox
            {
                Text = "Surveiller automatiquement un dossier (nouveaux fichiers .wav)",
                AutoSize = true,
                Checked = current.WatchEnabled,
                Margin = new Padding(3, 3, 3, 8)
            };
            grid.Controls.Add(_watchEnabled, 0, 0);
            grid.SetColumnSpan(_watchEnabled, 3);

            grid.Controls.Add(MakeLabel("Dossier surveille :"), 0, 1);
            // A null folder from the config is shown as an empty box.
            _folder = new TextBox { Text = current.WatchFolder ?? "", Dock = DockStyle.Fill, Margin = new Padding(3, 4, 3, 4) };
            grid.Controls.Add(_folder, 1, 1);
            _browse = new Button { Text = "Parcourir...", AutoSize = true };
            _browse.Click += OnBrowse;
            grid.Controls.Add(_browse, 2, 1);

            grid.Controls.Add(MakeLabel("Delai de stabilisation (ms) :"), 0, 2);
            _delay = new NumericUpDown
            {
                Minimum = 0, Maximum = 120000, Increment = 500, Width = 100,
                Value = Math.Max(0, Math.Min(120000, current.StabilizationDelayMs)),
                Margin = new Padding(3, 4, 3, 4)
            };
            grid.Controls.Add(_delay, 1, 2);

            _lookupIsrc = new CheckBox
            {
                Text = "Rechercher l'ISRC sur Internet quand il n'est pas dans le fichier (Deezer, MusicBrainz)",
                AutoSize = true,
                Checked = current.LookupISRC,
                Margin = new Padding(3, 10, 3, 3)
            };
            grid.Controls.Add(_lookupIsrc, 0, 3);
            grid.SetColumnSpan(_lookupIsrc, 3);

            // Right-to-left flow puts the first added button, Cancel, at the far right, with Save
            // to its left.
            var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, AutoSize = true };
            // Cancel's DialogResult closes the dialog directly, leaving Result null.
            var cancel = new Button { Text = "Annuler", DialogResult = DialogResult.Cancel, AutoSize = true };
            // Save has no DialogResult, so OnOk can keep the dialog open when validation fails.
            var ok = new Button { Text = "Enregistrer", AutoSize = true };
            ok.Click += OnOk;
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            grid.Controls.Add(buttons, 0, 5);
            grid.SetColumnSpan(buttons, 3);

            Controls.Add(grid);
            AcceptButton = ok;
            CancelButton = cancel;

            _watchEnabled.CheckedChanged += (s, e) => UpdateEnabledState();
            // Called once here so the initial enabled state matches the loaded checkbox value.
            UpdateEnabledState();
        }

        private static Label MakeLabel(string text)
        {
            return new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, Margin = new Padding(3, 0, 8, 0) };
        }

        private void UpdateEnabledState()
        {
            _folder.Enabled = _watchEnabled.Checked;
            _browse.Enabled = _watchEnabled.Checked;
            _delay.Enabled = _watchEnabled.Checked;
        }

        private void OnBrowse(object sender, EventArgs e)
        {
            using (var dialog = new FolderBrowserDialog { Description = "Dossier a surveiller", ShowNewFolderButton = true })
            {
                // Any error while preselecting the current path is ignored, and the dialog opens
                // at its default location.
                try { if (Directory.Exists(_folder.Text)) dialog.SelectedPath = _folder.Text; } catch { }
                if (dialog.ShowDialog(this) == DialogResult.OK) _folder.Text = dialog.SelectedPath;
            }
        }

        private void OnOk(object sender, EventArgs e)
        {
            // Strips spaces and then surrounding quotes, so a pasted value like "C:\Music" with
            // spaces around it becomes C:\Music.
            string folder = _folder.Text.Trim().Trim('"');
            // With watching off, the folder is saved unchecked, even when empty.
            if (_watchEnabled.Checked)
            {
                if (folder.Length == 0)
                {
                    MessageBox.Show(this, "Indiquez le dossier a surveiller, ou decochez la surveillance automatique.",
                        Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                bool exists;
                try { exists = Directory.Exists(folder); } catch { exists = false; }
                // A missing folder can still be saved if the user answers Yes; any other answer
                // returns and keeps the dialog open.
                if (!exists && MessageBox.Show(this, "Ce dossier est introuvable pour le moment :\n" + folder +
                        "\n\nL'enregistrer quand meme ? (la surveillance demarrera des qu'il sera accessible)",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;
            }

            Result = new AppConfig
            {
                WatchEnabled = _watchEnabled.Checked,
                WatchFolder = folder,
                StabilizationDelayMs = (int)_delay.Value,
                LookupISRC = _lookupIsrc.Checked
            };
            // Setting DialogResult on a modal form ends ShowDialog with OK; Close then closes the
            // form.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
