/*
 * Drives the update of an installed tool through four pages: pick a source and target folder,
 * review the package, install with progress, then finish. HandleNext is the only way forward: on
 * page 0 it resolves the source (downloading a URL to a temp file first), gets a manifest from
 * UpdateEngine and fills the review text. On page 1 it stops running processes and applies that
 * same resolved file and manifest. Those values are stored in fields, so page 1 depends on page 0
 * having succeeded first. Main runs the same engine calls without a window when given headless
 * arguments and returns 0 or 1.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Page 0 is the source and target page, 1 is review, 2 is install progress and 3 is the finished
/// page. The long-lived text boxes, progress bar and launch button are fields, so their contents
/// survive each time ShowPage rebuilds the body panel.
/// </summary>
internal class UpdateWizardForm : Form
{
    static readonly Color BgDark = Color.FromArgb(22, 22, 25);
    static readonly Color BarDark = Color.FromArgb(17, 17, 19);
    static readonly Color CardDark = Color.FromArgb(30, 30, 34);
    static readonly Color BorderDark = Color.FromArgb(46, 46, 52);
    static readonly Color TextPrim = Color.FromArgb(244, 244, 245);
    static readonly Color TextSec = Color.FromArgb(161, 161, 170);
    static readonly Color Accent = Color.FromArgb(46, 204, 113);

    /// <summary>
    /// Current page number, 0 to 3. ShowPage is the only method that sets it, and HandleNext and
    /// UpdateVerBadge branch on it.
    /// </summary>
    private int pageIdx;
    private Panel bodyPanel;
    private Label titleLbl;
    private Label subLbl;
    private Label stepLbl;
    private Label curVerValLbl;
    private TextBox urlBox;
    private TextBox fileBox;
    private TextBox targetBox;
    private TextBox reviewBox;
    private TextBox logBox;
    private ProgressBar progBar;
    private Button backBtn;
    private Button nextBtn;
    private Button cancelBtn;
    private Button rollbackBtn;
    private Button langBtn;
    private Button launchBtn;

    /// <summary>
    /// Local package path that the install step uses, set on page 0 either to the temp download or
    /// to the chosen file.
    /// </summary>
    private string resolvedLocalUpdate = "";
    /// <summary>
    /// Temp path of the last URL download, made unique by a GUID in "N" format (32 hex digits, no
    /// hyphens) so repeated attempts never reuse a name.
    /// </summary>
    private string tempDownloaded = "";
    /// <summary>
    /// Manifest returned by InspectAndVerify. It is passed unchanged to ApplyUpdate, so it must
    /// describe resolvedLocalUpdate.
    /// </summary>
    private UpdateManifest currentManifest;

    public UpdateWizardForm(string initialPathOrUrl)
    {
        Text = WizardLang.Get("winTitle");
        ClientSize = new Size(640, 480);
        MinimumSize = new Size(580, 440);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        BackColor = BgDark;
        ForeColor = TextPrim;
        Font = new Font("Segoe UI", 9.5f);
        AllowDrop = true;

        // BuildChrome must run before LoadDefaults and ShowPage, because both write to text boxes
        // and buttons that BuildChrome creates.
        BuildChrome();
        LoadDefaults(initialPathOrUrl);
        ShowPage(0);

        // Closing while page 2 runs the install would dispose the controls its callbacks still use.
        FormClosing += (s, e) => { if (pageIdx == 2) e.Cancel = true; };
        // The last downloaded package is no longer needed once the wizard closes.
        FormClosed += (s, e) => { if (tempDownloaded != "") File.Delete(tempDownloaded); };

        DragEnter += (s, e) => { if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy; };
        // Only the first dropped item is used, and only if it is an existing file. The URL is
        // cleared because HandleNext gives a non-empty URL priority over the local file.
        DragDrop += (s, e) =>
        {
            string[] f = (string[])e.Data.GetData(DataFormats.FileDrop);
            if (f != null && f.Length > 0 && File.Exists(f[0]))
            {
                fileBox.Text = f[0];
                urlBox.Text = "";
                // Rebuilds page 0 so the dropped file is shown. A drop also sends the wizard back
                // to the first page.
                ShowPage(0);
            }
        };
    }

    /// <summary>
    /// Primary buttons get a light fill with dark text and secondary ones the card colour. Callers
    /// override the default 140 px width and set the location themselves.
    /// </summary>
    private Button MakeBtn(string text, bool primary)
    {
        Button b = new Button { Text = text, Height = 32, Width = 140, FlatStyle = FlatStyle.Flat, BackColor = primary ? TextPrim : CardDark, ForeColor = primary ? Color.FromArgb(14, 14, 16) : TextPrim, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = primary ? TextPrim : BorderDark;
        return b;
    }

    private void BuildChrome()
    {
        // Header and separator sizes are fixed, and controls use absolute positions, which the
        // fixed dialog border keeps valid.
        Panel header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = BarDark, Padding = new Padding(20, 12, 20, 8) };
        titleLbl = new Label { Text = "Android Helper · Update Wizard", Font = new Font("Segoe UI Semibold", 13.5f), ForeColor = TextPrim, AutoSize = true, Location = new Point(20, 12) };
        subLbl = new Label { Text = WizardLang.Get("subHeader"), ForeColor = TextSec, AutoSize = true, Location = new Point(21, 39) };
        langBtn = MakeBtn("RU / EN", false);
        langBtn.Width = 72;
        langBtn.Height = 26;
        langBtn.Location = new Point(548, 16);
        langBtn.Click += (s, e) =>
        {
            // Flips the language and re-applies every stored text. ApplyTexts then rebuilds the
            // current page so that page-specific labels follow.
            WizardLang.En = !WizardLang.En;
            ApplyTexts();
        };
        header.Controls.AddRange(new Control[] { titleLbl, subLbl, langBtn });

        Panel hline = new Panel { Dock = DockStyle.Top, Height = 1, BackColor = BorderDark };

        Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = BarDark, Padding = new Padding(20, 12, 20, 12) };
        rollbackBtn = MakeBtn(WizardLang.Get("rollback"), false);
        rollbackBtn.Width = 200;
        rollbackBtn.Location = new Point(20, 12);
        // Rollback stops the tool and restores the latest backup for whatever folder is in the
        // target box when clicked.
        rollbackBtn.Click += (s, e) => { RunRollback(); };

        backBtn = MakeBtn(WizardLang.Get("back"), false);
        backBtn.Width = 96;
        backBtn.Location = new Point(316, 12);
        // The guard keeps the index from going below 0. Back is hidden on pages 0, 2 and 3 anyway.
        backBtn.Click += (s, e) => { if (pageIdx > 0) ShowPage(pageIdx - 1); };

        nextBtn = MakeBtn(WizardLang.Get("next"), true);
        nextBtn.Width = 114;
        nextBtn.Location = new Point(420, 12);
        nextBtn.Click += (s, e) => { HandleNext(); };

        cancelBtn = MakeBtn(WizardLang.Get("cancel"), false);
        cancelBtn.Width = 80;
        cancelBtn.Location = new Point(542, 12);
        cancelBtn.Click += (s, e) => { Close(); };

        footer.Controls.AddRange(new Control[] { rollbackBtn, backBtn, nextBtn, cancelBtn });

        Panel fline = new Panel { Dock = DockStyle.Bottom, Height = 1, BackColor = BorderDark };

        bodyPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 16, 22, 12), BackColor = BgDark };
        stepLbl = new Label { Font = new Font("Segoe UI Semibold", 10.5f), ForeColor = Accent, AutoSize = true, Location = new Point(22, 12) };

        urlBox = new TextBox { BackColor = CardDark, ForeColor = TextPrim, BorderStyle = BorderStyle.FixedSingle, Location = new Point(22, 68), Width = 594, Font = new Font("Consolas", 9.5f) };
        fileBox = new TextBox { BackColor = CardDark, ForeColor = TextPrim, BorderStyle = BorderStyle.FixedSingle, Location = new Point(22, 128), Width = 496, Font = new Font("Segoe UI", 9.2f) };
        targetBox = new TextBox { BackColor = CardDark, ForeColor = TextPrim, BorderStyle = BorderStyle.FixedSingle, Location = new Point(22, 204), Width = 496, Font = new Font("Segoe UI", 9.2f) };
        reviewBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = BarDark,
            ForeColor = TextPrim,
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(22, 46),
            Size = new Size(594, 286),
            Font = new Font("Consolas", 9f)
        };
        logBox = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            BackColor = BarDark,
            ForeColor = TextPrim,
            BorderStyle = BorderStyle.FixedSingle,
            Location = new Point(22, 82),
            Size = new Size(594, 240),
            Font = new Font("Consolas", 9f)
        };
        progBar = new ProgressBar { Location = new Point(22, 48), Size = new Size(594, 20), Minimum = 0, Maximum = 100 };

        launchBtn = MakeBtn(WizardLang.Get("launchBtn"), true);
        launchBtn.Width = 220;
        launchBtn.Location = new Point(22, 270);
        launchBtn.Click += (s, e) =>
        {
            string exe = Path.Combine(targetBox.Text.Trim(), "AndroidHelper.exe");
            if (File.Exists(exe)) Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = targetBox.Text.Trim() });
            Close();
        };

        // WinForms docks controls from the end of this collection first. The header therefore
        // takes the top, its separator sits below it, the footer and its separator take the
        // bottom, and bodyPanel fills what is left.
        Controls.AddRange(new Control[] { bodyPanel, fline, footer, hline, header });
    }

    /// <summary>
    /// Fills the target from the detected install folder, then routes the start argument. An http
    /// or https value (case-insensitive) goes to the URL box, and an existing file path goes to the
    /// file box. Anything else, such as a stray switch, is ignored.
    /// </summary>
    private void LoadDefaults(string initial)
    {
        targetBox.Text = UpdateEngine.DetectDefaultTarget();

        if (!string.IsNullOrEmpty(initial))
        {
            if (initial.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || initial.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                urlBox.Text = initial;
            else if (File.Exists(initial))
                fileBox.Text = initial;
        }
    }

    /// <summary>
    /// nextBtn text is not set here because ShowPage chooses it per page.
    /// </summary>
    private void ApplyTexts()
    {
        Text = WizardLang.Get("winTitle");
        subLbl.Text = WizardLang.Get("subHeader");
        rollbackBtn.Text = WizardLang.Get("rollback");
        backBtn.Text = WizardLang.Get("back");
        cancelBtn.Text = WizardLang.Get("cancel");
        launchBtn.Text = WizardLang.Get("launchBtn");
        ShowPage(pageIdx);
    }

    /// <summary>
    /// Every call clears the body and re-adds stepLbl, then adds the controls for one page and sets
    /// footer buttons for it. Labels and browse buttons on page 0 are new instances each time,
    /// while the field text boxes keep the user's input.
    /// </summary>
    private void ShowPage(int idx)
    {
        pageIdx = idx;
        cancelBtn.Enabled = idx != 2;
        bodyPanel.Controls.Clear();
        bodyPanel.Controls.Add(stepLbl);

        if (idx == 0)
        {
            stepLbl.Text = WizardLang.Get("step1Title");

            Label urlLbl = new Label { Text = WizardLang.Get("urlLbl"), ForeColor = TextPrim, AutoSize = true, Location = new Point(22, 44) };
            Label orLbl = new Label { Text = WizardLang.Get("orLocal"), ForeColor = TextSec, AutoSize = true, Location = new Point(22, 104) };
            Button browseFile = MakeBtn(WizardLang.Get("browse"), false);
            browseFile.Width = 90;
            browseFile.Height = 26;
            browseFile.Location = new Point(526, 126);
            browseFile.Click += (s, e) =>
            {
                // Only *.update and *.zip files are offered by default, with an all-files
                // fallback. Choosing a file clears the URL for the same priority reason as drag
                // and drop.
                using (OpenFileDialog ofd = new OpenFileDialog { Filter = "Update packages (*.update;*.zip)|*.update;*.zip|All files (*.*)|*.*" })
                {
                    if (ofd.ShowDialog(this) == DialogResult.OK)
                    {
                        fileBox.Text = ofd.FileName;
                        urlBox.Text = "";
                    }
                }
            };

            Label targetLbl = new Label { Text = WizardLang.Get("targetLbl"), ForeColor = TextPrim, AutoSize = true, Location = new Point(22, 180) };
            Button browse = MakeBtn(WizardLang.Get("browse"), false);
            browse.Width = 90;
            browse.Height = 26;
            browse.Location = new Point(526, 202);
            browse.Click += (s, e) =>
            {
                using (FolderBrowserDialog fbd = new FolderBrowserDialog { SelectedPath = targetBox.Text })
                {
                    if (fbd.ShowDialog(this) == DialogResult.OK)
                    {
                        targetBox.Text = fbd.SelectedPath;
                        // Changing the folder refreshes the installed version and whether a backup
                        // exists to roll back to.
                        UpdateVerBadge();
                    }
                }
            };

            // Recreated on each visit to page 0. UpdateVerBadge writes to whichever instance was
            // created last.
            curVerValLbl = new Label { ForeColor = TextSec, AutoSize = true, Location = new Point(22, 238) };
            UpdateVerBadge();

            bodyPanel.Controls.AddRange(new Control[] { urlLbl, urlBox, orLbl, fileBox, browseFile, targetLbl, targetBox, browse, curVerValLbl });

            backBtn.Visible = false;
            nextBtn.Visible = true;
            nextBtn.Text = WizardLang.Get("next");
            nextBtn.Width = 114;
            nextBtn.Location = new Point(420, 12);
            // Rollback is offered on page 0 only when FindLatestBackup returns a non-empty path
            // for the current target.
            rollbackBtn.Visible = !string.IsNullOrEmpty(UpdateEngine.FindLatestBackup(targetBox.Text.Trim()));
            cancelBtn.Text = WizardLang.Get("cancel");
        }
        else if (idx == 1)
        {
            stepLbl.Text = WizardLang.Get("step2Title");
            bodyPanel.Controls.Add(reviewBox);
            backBtn.Visible = true;
            nextBtn.Visible = true;
            nextBtn.Text = WizardLang.Get("installBtn");
            nextBtn.Width = 180;
            // The install button is wider than Next, so Back and Install are shifted left to keep
            // them clear of Cancel.
            nextBtn.Location = new Point(354, 12);
            backBtn.Location = new Point(250, 12);
            rollbackBtn.Visible = false;
        }
        else if (idx == 2)
        {
            stepLbl.Text = WizardLang.Get("step3Title");
            // No Back or Next on the progress page, and Cancel is disabled, so the only way to leave
            // it is the install finishing.
            bodyPanel.Controls.AddRange(new Control[] { progBar, logBox });
            backBtn.Visible = false;
            nextBtn.Visible = false;
            rollbackBtn.Visible = false;
        }
        else if (idx == 3)
        {
            stepLbl.Text = WizardLang.Get("step4Title");
            Label done = new Label
            {
                Text = WizardLang.Get("doneMsg"),
                ForeColor = Accent,
                AutoSize = true,
                Location = new Point(22, 54),
                Font = new Font("Segoe UI Semibold", 10f)
            };
            // The log is shrunk and moved down so the done message fits above it and the launch
            // button below it.
            logBox.Location = new Point(22, 92);
            logBox.Size = new Size(594, 164);
            bodyPanel.Controls.AddRange(new Control[] { done, logBox, launchBtn });
            backBtn.Visible = false;
            nextBtn.Visible = false;
            cancelBtn.Text = WizardLang.Get("close");
            rollbackBtn.Visible = true;
        }
    }

    private void UpdateVerBadge()
    {
        // Returns early until page 0 has been built once and curVerValLbl exists.
        if (curVerValLbl == null) return;
        string v = UpdateEngine.ReadInstalledVersion(targetBox.Text.Trim());
        curVerValLbl.Text = WizardLang.Get("curVer") + " " + v;
        // The page check hides rollback off page 0. After a rollback from the finished page, where
        // pageIdx is 3, the button is therefore hidden.
        rollbackBtn.Visible = pageIdx == 0 && !string.IsNullOrEmpty(UpdateEngine.FindLatestBackup(targetBox.Text.Trim()));
    }

    private void HandleNext()
    {
        if (pageIdx == 0)
        {
            string target = targetBox.Text.Trim();
            // Target and source are checked before any download so a bad folder fails fast.
            if (!UpdateEngine.IsValidTarget(target))
            {
                MessageBox.Show(WizardLang.Get("badTarget"), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            string url = urlBox.Text.Trim();
            string file = fileBox.Text.Trim();
            if (string.IsNullOrEmpty(url) && string.IsNullOrEmpty(file))
            {
                MessageBox.Show(WizardLang.Get("needSource"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Disabled during the blocking work because DoEvents below processes input, and a
                // second click could otherwise start another download.
                nextBtn.Enabled = false;
                if (!string.IsNullOrEmpty(url))
                {
                    if (tempDownloaded != "") File.Delete(tempDownloaded);
                    tempDownloaded = Path.Combine(Path.GetTempPath(), "ah_download_" + Guid.NewGuid().ToString("N") + ".update");
                    stepLbl.Text = WizardLang.Get("downloading");
                    // Lets the form repaint the new step text before DownloadUrl blocks the UI
                    // thread.
                    Application.DoEvents();
                    UpdateEngine.DownloadUrl(url, tempDownloaded, pct =>
                    {
                        // Progress is shown in the subheader, for example "Downloading 42%". The
                        // text is reset once verification is done.
                        subLbl.Text = WizardLang.Get("downloading") + " " + pct + "%";
                    });
                    resolvedLocalUpdate = tempDownloaded;
                }
                else resolvedLocalUpdate = file;

                stepLbl.Text = WizardLang.Get("verifying");
                Application.DoEvents();
                currentManifest = UpdateEngine.InspectAndVerify(resolvedLocalUpdate);
                // Runs on the manifest against the chosen target. If it throws, the catch shows
                // the message and the wizard stays on page 0.
                UpdateEngine.ValidatePlatform(currentManifest, target);
                subLbl.Text = WizardLang.Get("subHeader");

                StringBuilder sb = new StringBuilder();
                sb.AppendLine(WizardLang.Get("verLbl") + " " + currentManifest.Version + "  (min: " + (string.IsNullOrEmpty(currentManifest.MinVersion) ? "-" : currentManifest.MinVersion) + ")");
                sb.AppendLine(WizardLang.Get("platLbl") + " " + currentManifest.Platform);
                sb.AppendLine(WizardLang.Get("shaOk") + " (" + currentManifest.Files.Count + ")");
                sb.AppendLine();
                // Chooses the changelog for the current language and falls back to the other one.
                // In English mode with only ChangelogRu set, the Russian text is shown. If both
                // are empty the changelog section is skipped.
                string cl = WizardLang.En
                    ? (!string.IsNullOrEmpty(currentManifest.ChangelogEn) ? currentManifest.ChangelogEn : currentManifest.ChangelogRu)
                    : (!string.IsNullOrEmpty(currentManifest.ChangelogRu) ? currentManifest.ChangelogRu : currentManifest.ChangelogEn);
                if (!string.IsNullOrEmpty(cl))
                {
                    sb.AppendLine("--- Changelog ---");
                    sb.AppendLine(cl);
                    sb.AppendLine();
                }
                sb.AppendLine("--- Files ---");
                // Lists each file to be written with its size in bytes and each path in Delete.
                // This text is only rebuilt here, not on a language switch.
                foreach (UpdateManifestFile f in currentManifest.Files)
                    sb.AppendLine("  + " + f.Path + "  (" + f.Size + " B)");
                foreach (string d in currentManifest.Delete)
                    sb.AppendLine("  - " + d + "  [delete]");
                reviewBox.Text = sb.ToString();
                ShowPage(1);
            }
            catch (Exception ex)
            {
                subLbl.Text = WizardLang.Get("subHeader");
                // Rebuilds page 0 to undo the temporary step text and return focus to the source
                // fields before the error is shown.
                ShowPage(0);
                MessageBox.Show("Error: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on success and on failure, so Next is never left disabled.
                nextBtn.Enabled = true;
            }
        }
        else if (pageIdx == 1)
        {
            string target = targetBox.Text.Trim();

            // Counts processes by name, system-wide. The user is asked only when at least one is
            // running, and answering No leaves the wizard on the review page.
            int running = Process.GetProcessesByName("AndroidHelper").Length + Process.GetProcessesByName("AndroidWorker").Length;
            if (running > 0)
            {
                DialogResult r = MessageBox.Show(WizardLang.Get("confirmCloseApp"), Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                if (r != DialogResult.Yes) return;
                UpdateEngine.StopRunningTargets(target);
            }

            ShowPage(2);
            logBox.Clear();
            // Starts at 5 so the bar shows activity before the first callback arrives.
            progBar.Value = 5;
            try
            {
                string backup = UpdateEngine.ApplyUpdate(
                    resolvedLocalUpdate,
                    target,
                    currentManifest,
                    (msg, pct) =>
                    {
                        logBox.AppendText(msg + Environment.NewLine);
                        // ProgressBar throws outside Minimum to Maximum, so the reported value is
                        // clamped to 0..100. For example, 120 becomes 100 and -3 becomes 0.
                        // DoEvents then repaints the log and bar between engine steps.
                        progBar.Value = Math.Min(100, Math.Max(0, pct));
                        Application.DoEvents();
                    });

                // ApplyUpdate returns the backup location, which is logged before switching to the
                // finished page.
                logBox.AppendText("Backup: " + backup + Environment.NewLine);
                ShowPage(3);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Install failed: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returns to review with the same manifest and package path, so Install can be
                // retried.
                ShowPage(1);
            }
        }
    }

    /// <summary>
    /// Stops running processes before restoring so files in the target are not held open. On
    /// success the version badge is re-read to show the restored version.
    /// </summary>
    private void RunRollback()
    {
        string target = targetBox.Text.Trim();
        try
        {
            UpdateEngine.StopRunningTargets(target);
            UpdateEngine.RollbackLatest(target);
            MessageBox.Show(WizardLang.Get("rollbackOk"), Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            UpdateVerBadge();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Headless switches are matched exactly and checked before any window is created. With too few
    /// arguments they fall through to the GUI, where LoadDefaults ignores the switch text unless it
    /// is a URL or an existing file.
    /// </summary>
    [STAThread]
    static int Main(string[] args)
    {
        // Expects --apply-headless followed by the source (URL or file) and the target folder.
        // This path runs the same steps as the wizard but stops running processes without asking.
        if (args.Length >= 3 && args[0] == "--apply-headless")
        {
            string tmp = null;
            try
            {
                string src = args[1];
                string target = args[2];
                if (src.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || src.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    tmp = Path.Combine(Path.GetTempPath(), "ah_dl_" + Guid.NewGuid().ToString("N") + ".update");
                    // A null progress callback is passed because there is no window to update.
                    UpdateEngine.DownloadUrl(src, tmp, null);
                    src = tmp;
                }

                UpdateManifest mf = UpdateEngine.InspectAndVerify(src);
                UpdateEngine.ValidatePlatform(mf, target);
                UpdateEngine.StopRunningTargets(target);
                string bk = UpdateEngine.ApplyUpdate(src, target, mf, null);
                // Writes one summary line, for example "APPLIED v2.1 files=14 backup=<path>", and
                // exits with 0. Any exception writes ERROR and exits with 1.
                Console.WriteLine("APPLIED v" + mf.Version + " files=" + mf.Files.Count + " backup=" + bk);
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
            finally
            {
                // The downloaded package is removed on success and on error.
                if (tmp != null) File.Delete(tmp);
            }
        }

        // Expects --rollback-headless followed by the target folder. It stops processes, restores
        // the latest backup and prints ROLLED_BACK, with the same 0/1 exit codes.
        if (args.Length >= 2 && args[0] == "--rollback-headless")
        {
            try
            {
                UpdateEngine.StopRunningTargets(args[1]);
                UpdateEngine.RollbackLatest(args[1]);
                Console.WriteLine("ROLLED_BACK");
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("ERROR: " + ex.Message);
                return 1;
            }
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The first argument, if any, pre-fills the URL or file box. The GUI path always returns
        // 0.
        string initial = args.Length > 0 ? args[0] : "";
        Application.Run(new UpdateWizardForm(initial));
        return 0;
    }
}
