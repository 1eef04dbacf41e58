/*
 * Runs the main window that gets companion XML files made for audio files. Paths arrive from a
 * folder watcher, periodic scans, drag-and-drop or a file dialog, and all pass through Enqueue
 * into one BlockingCollection drained by a single background worker that calls
 * FileProcessor.Process. A case-insensitive set of pending paths, locked and shared by UI,
 * thread-pool and worker threads, keeps a path from being queued twice until its processing ends.
 * A UI timer tracks whether the watched folder exists, rebuilding or dropping the watcher on each
 * change, and log and status updates from any thread reach the UI through RunOnUi.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace ZettaXmlDatWatcher
{
    /// <summary>
    /// Fenetre principale : journal de traitement, zone glisser-deposer, icone zetta
    /// dans la barre des taches. Les fichiers (watcher ou manuels) sont traites par
    /// un thread de travail unique via une file de taches.
    ///
    /// Sante du lecteur / dossier : toutes les 5 s on teste si le dossier surveille existe.
    ///  - Connecte -> deconnecte : avertissement au journal, statut DECONNECTE, watcher supprime.
    ///  - Deconnecte -> reconnecte : journal VERT, watcher recree, re-scan complet.
    ///  - Connecte : scan periodique toutes les 30 s.
    /// Fermer la fenetre la masque dans la barre des taches.
    /// </summary>
    class MainForm : Form
    {
        private AppConfig _config;
        private FileProcessor _processor;
        private NotifyIcon _trayIcon;
        private RichTextBox _logBox;
        private DropZone _dropZone;
        private ToolStripStatusLabel _statusLabel;
        private ToolStripStatusLabel _queueLabel;
        private System.IO.FileSystemWatcher _watcher;
        /// <summary>
        /// Filled from the UI, thread-pool and watcher threads and drained only by the worker
        /// thread; CompleteAdding in ExitApplication makes later Add calls throw, which Enqueue
        /// treats as shutdown.
        /// </summary>
        private readonly BlockingCollection<Job> _queue = new BlockingCollection<Job>();
        /// <summary>
        /// Holds every path that is queued or being processed; it is guarded by lock(_pending), and
        /// a path leaves it only in the worker's finally block, so a second Created event or a
        /// rescan skips it meanwhile.
        /// </summary>
        private readonly HashSet<string> _pending = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private Thread _worker;
        private System.Windows.Forms.Timer _healthTimer;
        /// <summary>
        /// MinValue marks "no scan yet"; QueueScan stamps it and OnHealthCheck compares against it
        /// to space out the silent periodic scans.
        /// </summary>
        private DateTime _lastPollScan = DateTime.MinValue;
        /// <summary>
        /// Last known folder state; only the UI-thread timer and StartMonitoring change it, so a
        /// connect or disconnect is logged once per transition rather than on every tick.
        /// </summary>
        private bool _driveAvailable = false;
        /// <summary>
        /// 0 or 1 flag swapped atomically by ScanForUnprocessedFiles so that at most one directory
        /// scan runs at a time.
        /// </summary>
        private int _scanRunning = 0;

        private const int HEALTH_CHECK_INTERVAL_MS = 5000;
        private const int POLL_SCAN_INTERVAL_MS = 30000;

        public MainForm(string[] args)
        {
            // Saved settings are loaded first so the command-line arguments applied next override
            // them.
            _config = AppConfig.Load();
            _config.ApplyCliArgs(args);
            // Log is passed as the processor's logging callback, so its messages reach the same
            // colored journal through RunOnUi.
            _processor = new FileProcessor(_config, Log);
            InitializeUI();
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            LogInfo("=== " + Program.AppTitle + " ===");
            LogInfo("\u00a9 2026 Jean Dupont, assist\u00e9 de Claude");
            LogConfig();
            LogInfo("Glissez-deposez des fichiers audio dans la fenetre pour un traitement manuel.");
            LogInfo(new string('=', 50));

            _worker = new Thread(WorkerLoop) { IsBackground = true, Name = "Traitement" };
            _worker.Start();

            // The timer has to exist before StartMonitoring, which calls _healthTimer.Stop()
            // straight away; it is only started there once monitoring is enabled.
            _healthTimer = new System.Windows.Forms.Timer { Interval = HEALTH_CHECK_INTERVAL_MS };
            _healthTimer.Tick += OnHealthCheck;

            StartMonitoring();
        }

        // ========== Interface ==========

        private void InitializeUI()
        {
            Text = Program.AppTitle;
            Size = new Size(820, 540);
            MinimumSize = new Size(520, 320);
            StartPosition = FormStartPosition.CenterScreen;
            Icon = CreateZettaIcon();
            AllowDrop = true;

            _logBox = new RichTextBox
            {
                Dock = DockStyle.Fill, ReadOnly = true,
                BackColor = Color.FromArgb(30, 30, 30), ForeColor = Color.FromArgb(220, 220, 220),
                Font = new Font("Consolas", 9.5f), BorderStyle = BorderStyle.None,
                WordWrap = false, AllowDrop = true
            };

            _dropZone = new DropZone
            {
                Dock = DockStyle.Top, Height = 78, AllowDrop = true
            };
            _dropZone.Click += (s, e) => BrowseForFiles();

            ToolStrip toolBar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, Dock = DockStyle.Top };
            toolBar.Items.Add(new ToolStripButton("Ouvrir des fichiers...", null, (s, e) => BrowseForFiles()) { DisplayStyle = ToolStripItemDisplayStyle.Text });
            toolBar.Items.Add(new ToolStripSeparator());
            toolBar.Items.Add(new ToolStripButton("Scanner le dossier surveille", null, (s, e) => ManualScan()) { DisplayStyle = ToolStripItemDisplayStyle.Text });
            toolBar.Items.Add(new ToolStripSeparator());
            toolBar.Items.Add(new ToolStripButton("Parametres...", null, (s, e) => ShowSettings()) { DisplayStyle = ToolStripItemDisplayStyle.Text });

            StatusStrip statusBar = new StatusStrip();
            _statusLabel = new ToolStripStatusLabel("Demarrage...") { ForeColor = Color.Gray, Spring = true, TextAlign = ContentAlignment.MiddleLeft };
            _queueLabel = new ToolStripStatusLabel("") { ForeColor = Color.Gray };
            statusBar.Items.Add(_statusLabel);
            statusBar.Items.Add(_queueLabel);

            // Docking is laid out from the end of the collection backwards, so the status bar,
            // tool bar and drop zone claim their edges first and the Fill log box, kept at the
            // front, takes what remains.
            Controls.Add(_logBox);
            Controls.Add(_dropZone);
            Controls.Add(toolBar);
            Controls.Add(statusBar);
            _logBox.BringToFront();

            // The same handlers go on the form, the log box and the drop zone so a drop anywhere
            // in the window is accepted; DragOver reuses OnDragEnter, which keeps the effect and
            // highlight set while moving.
            foreach (var c in new Control[] { this, _logBox, _dropZone })
            {
                c.DragEnter += OnDragEnter;
                c.DragOver += OnDragEnter;
                c.DragLeave += (s, e) => _dropZone.Highlighted = false;
                c.DragDrop += OnDragDrop;
            }

            ContextMenuStrip tray = new ContextMenuStrip();
            tray.Items.Add("Afficher", null, (s, e) => ShowFromTray());
            tray.Items.Add("Parametres...", null, (s, e) => { ShowFromTray(); ShowSettings(); });
            tray.Items.Add(new ToolStripSeparator());
            tray.Items.Add("Quitter", null, (s, e) => ExitApplication());
            _trayIcon = new NotifyIcon { Icon = Icon, Text = "ZettaXmlDatWatcher", ContextMenuStrip = tray, Visible = true };
            _trayIcon.DoubleClick += (s, e) => ShowFromTray();
        }

        private void LogConfig()
        {
            LogInfo("Surveillance automatique : " + (_config.WatchEnabled ? "Oui" : "Non (mode manuel uniquement)"));
            if (_config.WatchEnabled)
            {
                LogInfo("Dossier surveille : " + _config.WatchFolder);
                LogInfo("Delai stabilisation : " + _config.StabilizationDelayMs + "ms");
            }
            LogInfo("Recherche ISRC en ligne : " + (_config.LookupISRC ? "Oui" : "Non"));
        }

        private Icon CreateZettaIcon()
        {
            // Draws a 32x32 blue square with corners rounded by 8x8 arcs and a white bold "Z",
            // then turns the bitmap into an icon handle that serves as both the window and tray
            // icon.
            Bitmap bmp = new Bitmap(32, 32);
            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                using (SolidBrush background = new SolidBrush(Color.FromArgb(0, 100, 180)))
                {
                    System.Drawing.Drawing2D.GraphicsPath path = new System.Drawing.Drawing2D.GraphicsPath();
                    path.AddArc(0, 0, 8, 8, 180, 90);
                    path.AddArc(24, 0, 8, 8, 270, 90);
                    path.AddArc(24, 24, 8, 8, 0, 90);
                    path.AddArc(0, 24, 8, 8, 90, 90);
                    path.CloseFigure();
                    g.FillPath(background, path);
                }
                using (Font font = new Font("Arial", 20, FontStyle.Bold))
                using (SolidBrush white = new SolidBrush(Color.White))
                {
                    StringFormat sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
                    g.DrawString("Z", font, white, new RectangleF(0, -1, 32, 32), sf);
                }
            }
            return Icon.FromHandle(bmp.GetHicon());
        }

        // ========== Cycle de vie ==========

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Only a close by the user is turned into hiding the window; closes from
            // Application.Exit (ExitApplication) or Windows shutdown go through so the process can
            // end.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                _trayIcon.ShowBalloonTip(2000, "ZettaXmlDatWatcher",
                    "L'application continue en tache de fond.", ToolTipIcon.Info);
            }
            else
            {
                base.OnFormClosing(e);
            }
        }

        private void ShowFromTray()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void ExitApplication()
        {
            // Stops the health timer and the watcher first so no new scans or events arrive, then
            // completes the queue, which ends the worker's foreach after the queued jobs; the
            // worker is a background thread and does not keep the process alive.
            _healthTimer?.Stop();
            _healthTimer?.Dispose();
            DestroyWatcher();
            _queue.CompleteAdding();
            // Hiding the tray icon before disposing removes it from the notification area
            // immediately instead of leaving a stale icon.
            _trayIcon.Visible = false;
            _trayIcon.Dispose();
            Application.Exit();
        }

        // ========== Parametres ==========

        private void ShowSettings()
        {
            using (SettingsForm dialog = new SettingsForm(_config))
            {
                // Cancelling or a null Result leaves the current configuration and monitoring
                // untouched.
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Result == null)
                {
                    return;
                }
                _config = dialog.Result;
                // The processor gets the new configuration even if saving fails below, so settings
                // apply for this session either way.
                _processor.Config = _config;
                try { _config.Save(); LogSuccess("Parametres enregistres dans " + AppConfig.ConfigPath); }
                catch (Exception ex) { LogError("Parametres appliques mais non enregistres (" + ex.Message + ")"); }
                LogConfig();
                // Restarts monitoring so a changed folder or watch flag takes effect: the old
                // watcher is torn down and a fresh scan is queued.
                StartMonitoring();
            }
        }

        // ========== Glisser-deposer ==========

        private void OnDragEnter(object sender, DragEventArgs e)
        {
            bool ok = e.Data.GetDataPresent(DataFormats.FileDrop);
            e.Effect = ok ? DragDropEffects.Copy : DragDropEffects.None;
            _dropZone.Highlighted = ok;
        }

        private void OnDragDrop(object sender, DragEventArgs e)
        {
            _dropZone.Highlighted = false;
            string[] paths = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (paths == null || paths.Length == 0)
            {
                return;
            }
            // Dropped folders are enumerated recursively, so the work is moved off the UI thread
            // to keep the window and the drag source responsive.
            ThreadPool.QueueUserWorkItem(_ => EnqueueManual(paths));
        }

        private void BrowseForFiles()
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Fichiers audio a traiter";
                dialog.Multiselect = true;
                // Builds the filter from the known extensions; with ".wav" and ".mp3" it would
                // read "Fichiers audio|*.wav;*.mp3|Tous les fichiers|*.*".
                dialog.Filter = "Fichiers audio|" +
                                string.Join(";", FileProcessor.AudioExtensions.Select(x => "*" + x)) +
                                "|Tous les fichiers|*.*";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    EnqueueManual(dialog.FileNames);
                }
            }
        }

        private void EnqueueManual(IEnumerable<string> paths)
        {
            // Counts only paths that Enqueue actually added, so files already pending are not
            // counted.
            int count = 0;
            foreach (string path in paths)
            {
                try
                {
                    // Folders are searched with SearchOption.AllDirectories and non-audio files
                    // inside them are skipped silently; only a directly chosen non-audio file gets
                    // a warning.
                    if (Directory.Exists(path))
                    {
                        foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                        {
                            if (FileProcessor.IsAudioFile(file) && Enqueue(file, true)) count++;
                        }
                    }
                    else if (FileProcessor.IsAudioFile(path))
                    {
                        if (Enqueue(path, true)) count++;
                    }
                    else
                    {
                        LogWarning("Ignore (pas un fichier audio) : " + Path.GetFileName(path));
                    }
                }
                catch (Exception ex)
                {
                    LogError("Impossible de lire '" + path + "': " + ex.Message);
                }
            }
            // A single file gets no summary line, as the processor's own log already covers it.
            if (count > 1)
            {
                LogInfo(count + " fichiers ajoutes a la file de traitement.");
            }
        }

        // ========== File de traitement ==========

        private bool Enqueue(string path, bool manual)
        {
            // The path is reserved before the queue Add, so two threads racing on the same path
            // cannot both queue it.
            lock (_pending)
            {
                if (!_pending.Add(path))
                {
                    return false; // deja en file ou en cours
                }
            }
            try
            {
                _queue.Add(new Job { Path = path, Manual = manual });
            }
            catch (InvalidOperationException)
            {
                return false; // file fermee (arret)
            }
            UpdateQueueLabel();
            return true;
        }

        private void WorkerLoop()
        {
            // Blocks while the queue is empty and ends only after CompleteAdding once it is
            // drained; one thread means files are processed one at a time in queue order.
            foreach (Job job in _queue.GetConsumingEnumerable())
            {
                try
                {
                    _processor.Process(job.Path, job.Manual);
                }
                catch (Exception ex)
                {
                    LogError("Erreur traitement '" + Path.GetFileName(job.Path) + "': " + ex.Message);
                }
                finally
                {
                    // The path is released only after processing, successful or not, so the same
                    // file can be queued again by a later scan or drop.
                    lock (_pending) { _pending.Remove(job.Path); }
                    UpdateQueueLabel();
                }
            }
        }

        private void UpdateQueueLabel()
        {
            int count;
            lock (_pending) { count = _pending.Count; }
            // The count includes the job currently being processed, since it leaves _pending only
            // after Process returns.
            string text = count == 0 ? "" : "En cours / en attente : " + count;
            RunOnUi(() => _queueLabel.Text = text);
        }

        // ========== Surveillance (FileSystemWatcher + poll de sante) ==========

        private void StartMonitoring()
        {
            // May be called again from ShowSettings, so the timer and any old watcher are stopped
            // first to avoid duplicate watchers or overlapping ticks.
            _healthTimer.Stop();
            DestroyWatcher();
            _lastPollScan = DateTime.MinValue;

            // With watching disabled or a blank folder the timer stays stopped, leaving only
            // manual drops and the file dialog.
            if (!_config.WatchEnabled || string.IsNullOrWhiteSpace(_config.WatchFolder))
            {
                _driveAvailable = false;
                SetStatus("Mode manuel - surveillance desactivee", Color.Gray, "Mode manuel");
                return;
            }

            _driveAvailable = FolderExists();
            if (_driveAvailable)
            {
                CreateWatcher();
                QueueScan(true);
            }
            else
            {
                LogWarning("Dossier non accessible, en attente de reconnexion...");
                UpdateStatus(false);
            }
            // The timer also runs while the folder is missing so that a reconnection is noticed on
            // a later tick.
            _healthTimer.Start();
        }

        private bool FolderExists()
        {
            try
            {
                // Any exception, for example from a malformed path, is treated the same as a
                // missing folder.
                return Directory.Exists(_config.WatchFolder);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Runs on the UI thread every 5 s; the first two branches handle a change of folder state,
        /// the third runs a silent scan while connected once 30 s have passed since the last one,
        /// e.g. a tick 31 s after the last scan queues one.
        /// </summary>
        private void OnHealthCheck(object sender, EventArgs e)
        {
            bool exists = FolderExists();

            if (_driveAvailable && !exists)
            {
                _driveAvailable = false;
                LogWarning("Lecteur deconnecte ! Dossier '" + _config.WatchFolder + "' inaccessible.");
                LogWarning("En attente de reconnexion...");
                UpdateStatus(false);
                DestroyWatcher();
            }
            else if (!_driveAvailable && exists)
            {
                _driveAvailable = true;
                LogSuccess("Lecteur reconnecte ! Dossier '" + _config.WatchFolder + "' accessible.");
                CreateWatcher();
                LogInfo("Re-scan des fichiers en cours...");
                QueueScan(true);
            }
            else if (_driveAvailable && exists && (DateTime.Now - _lastPollScan).TotalMilliseconds >= POLL_SCAN_INTERVAL_MS)
            {
                // Filet de securite : reprend les fichiers dont l'evenement aurait ete manque
                QueueScan(false);
            }
        }

        private void CreateWatcher()
        {
            try
            {
                DestroyWatcher();
                // Only "*.wav" is watched here, while manual drops accept every extension that
                // FileProcessor.IsAudioFile allows.
                _watcher = new System.IO.FileSystemWatcher(_config.WatchFolder, "*.wav");
                _watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.CreationTime;
                _watcher.EnableRaisingEvents = true;
                _watcher.Created += OnNewWavFile;
                // Renamed is handled too so a file renamed to a .wav name, such as one written
                // under a temporary name, is picked up.
                _watcher.Renamed += OnNewWavFile;
                _watcher.Error += OnWatcherError;
                UpdateStatus(true);
                LogInfo("FileSystemWatcher actif sur " + _config.WatchFolder);
            }
            catch (Exception ex)
            {
                LogError("Impossible de creer le watcher: " + ex.Message);
            }
        }

        private void DestroyWatcher()
        {
            if (_watcher != null)
            {
                // Teardown can throw once the drive has gone away; errors are ignored and the
                // field is cleared regardless so a new watcher can be created.
                try
                {
                    _watcher.EnableRaisingEvents = false;
                    _watcher.Created -= OnNewWavFile;
                    _watcher.Renamed -= OnNewWavFile;
                    _watcher.Error -= OnWatcherError;
                    _watcher.Dispose();
                }
                catch { }
                _watcher = null;
            }
        }

        /// <summary>
        /// Raised on a watcher thread; a Created and a Renamed event for the same file queue it
        /// once because Enqueue checks _pending.
        /// </summary>
        private void OnNewWavFile(object sender, System.IO.FileSystemEventArgs e)
        {
            Enqueue(e.FullPath, false);
        }

        private void OnWatcherError(object sender, ErrorEventArgs e)
        {
            // The watcher is kept as it is; files whose events were lost are found by the next
            // periodic scan.
            LogWarning("Erreur FileSystemWatcher: " + e.GetException()?.Message);
            LogWarning("Le scan periodique prendra le relais.");
        }

        private void ManualScan()
        {
            if (!_config.WatchEnabled)
            {
                LogWarning("Surveillance desactivee : aucun dossier a scanner (voir Parametres).");
                return;
            }
            if (!FolderExists())
            {
                LogWarning("Dossier '" + _config.WatchFolder + "' inaccessible.");
                return;
            }
            QueueScan(true);
        }

        private void QueueScan(bool verbose)
        {
            // The timestamp is set when the scan is queued, on the caller's thread, so the next
            // timer ticks do not queue another scan before this one has run.
            _lastPollScan = DateTime.Now;
            // The folder is captured now so a settings change made while the scan is waiting does
            // not alter which folder it reads.
            string folder = _config.WatchFolder;
            ThreadPool.QueueUserWorkItem(_ => ScanForUnprocessedFiles(folder, verbose));
        }

        private void ScanForUnprocessedFiles(string folder, bool verbose)
        {
            // A scan requested while another is running is dropped, not delayed; the running scan
            // or the next periodic one covers those files.
            if (Interlocked.Exchange(ref _scanRunning, 1) == 1)
            {
                return; // un scan est deja en cours
            }
            try
            {
                if (!Directory.Exists(folder))
                {
                    return;
                }
                int count = 0;
                // Only the top folder is scanned; a WAV is queued when its same-named .xml
                // (song.wav to song.xml) is missing or not recognized by IsAlreadyXmlDat.
                foreach (string wav in Directory.GetFiles(folder, "*.wav"))
                {
                    string xml = Path.ChangeExtension(wav, ".xml");
                    if (!File.Exists(xml) || !FileProcessor.IsAlreadyXmlDat(xml))
                    {
                        if (Enqueue(wav, false)) count++;
                    }
                }
                // Periodic scans pass verbose false, so they stay silent when nothing new is
                // found.
                if (count > 0)
                {
                    LogInfo("Scan: " + count + " fichier(s) a traiter.");
                }
                else if (verbose)
                {
                    LogInfo("Scan: aucun nouveau fichier a traiter.");
                }
            }
            catch (Exception ex)
            {
                LogWarning("Scan interrompu: " + ex.Message);
            }
            finally
            {
                Interlocked.Exchange(ref _scanRunning, 0);
            }
        }

        private void UpdateStatus(bool connected)
        {
            SetStatus(connected ? "Connecte - " + _config.WatchFolder : "DECONNECTE - En attente de " + _config.WatchFolder,
                      connected ? Color.Green : Color.OrangeRed,
                      connected ? "Surveillance active" : "DECONNECTE");
        }

        private void SetStatus(string text, Color color, string trayText)
        {
            RunOnUi(() =>
            {
                _statusLabel.Text = text;
                _statusLabel.ForeColor = color;
                // The tray tooltip mirrors the status so the state is visible while the window is
                // hidden.
                _trayIcon.Text = "ZettaXmlDatWatcher - " + trayText;
            });
        }

        private void RunOnUi(Action action)
        {
            // Callers include the worker, watcher and thread-pool threads; after disposal, or
            // before the window handle exists, the update is dropped instead of throwing.
            if (IsDisposed) return;
            try
            {
                // BeginInvoke does not wait, so background threads never block on the UI thread
                // while it is busy.
                if (InvokeRequired) BeginInvoke(action);
                else action();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        // ========== Journal ==========

        private void Log(string message, LogLevel level)
        {
            Color color;
            switch (level)
            {
                case LogLevel.Success: color = Color.FromArgb(80, 220, 100); break;
                case LogLevel.Warning: color = Color.FromArgb(255, 200, 60); break;
                case LogLevel.Error: color = Color.FromArgb(255, 80, 80); message = "ERREUR: " + message; break;
                default: color = Color.FromArgb(220, 220, 220); break;
            }
            // The timestamp is taken at call time, not when the UI thread later appends the line.
            string line = DateTime.Now.ToString("HH:mm:ss") + "  " + message + Environment.NewLine;
            RunOnUi(() =>
            {
                // Moving the selection to the end before setting SelectionColor gives the appended
                // text that color without recoloring earlier lines.
                _logBox.SelectionStart = _logBox.TextLength;
                _logBox.SelectionColor = color;
                _logBox.AppendText(line);
                _logBox.ScrollToCaret();
            });
        }

        private void LogInfo(string msg) { Log(msg, LogLevel.Info); }
        private void LogSuccess(string msg) { Log(msg, LogLevel.Success); }
        private void LogWarning(string msg) { Log(msg, LogLevel.Warning); }
        private void LogError(string msg) { Log(msg, LogLevel.Error); }

        /// <summary>
        /// One queued file: its full path and whether it came from a manual drop or dialog (true)
        /// or from the watcher or a scan (false), passed on to FileProcessor.Process.
        /// </summary>
        private class Job
        {
            public string Path;
            public bool Manual;
        }
    }
}
