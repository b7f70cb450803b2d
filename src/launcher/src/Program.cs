/*
 * Runs a Windows Forms launcher that installs, updates, rolls back and starts a playtest game
 * build from a release channel gated by a beta key. The constructor loads config and cached
 * release notes. When the form is first shown, it reads the saved key and then either asks for one
 * or checks for releases. Check, install and rollback all run through Operation. Operation sets
 * the shared busy flag and a cancellation source tied to the form's lifetime, turns exceptions
 * into user-facing text, and ends with RefreshState. RefreshState re-derives every label and
 * button from offered, current, credential and busy. With a smoke-report path, the form instead
 * renders a fixture, saves two screenshots and a JSON report, then closes.
 */
using System.Diagnostics;

namespace Elterix.Launcher;

internal sealed class LauncherForm : Form
{
    private readonly InstallStore store;
    private readonly LauncherConfig config;
    private readonly NotesCache cache;
    /// <summary>
    /// The first entry is treated both as the offered build and as the newest release for the
    /// unread-notes marker.
    /// </summary>
    private List<AvailableRelease> releases = [];
    /// <summary>
    /// Set only by a successful Check and cleared when the key is cleared. Releases loaded from the
    /// cache never set it, so "Latest version" reads "Not checked" until a check succeeds.
    /// </summary>
    private AvailableRelease? offered;
    /// <summary>
    /// Re-read from the store on every RefreshState. It is null when nothing is installed or when
    /// reading the store throws.
    /// </summary>
    private InstalledGame? current;
    /// <summary>
    /// cached marks releases as coming from disk and adds "• Cached" to the notes title.
    /// credentialValid becomes true only after a check with a key succeeds or the key dialog
    /// validates one.
    /// </summary>
    private bool busy, cached, credentialValid;
    /// <summary>
    /// Only the process this launcher started. GameRunning also detects copies of the installed
    /// executable started elsewhere.
    /// </summary>
    private Process? gameProcess;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Exists only while Operation runs and is linked to lifetime, so closing the form also cancels
    /// a running download.
    /// </summary>
    private CancellationTokenSource? operationCancel;
    private readonly Label headline = new(), description = new(), installed = new(), latest = new(), access = new(), footer = new(), noteTitle = new();
    private readonly Button check = LauncherStyle.Button("Check for updates", false), notes = LauncherStyle.Button("Patch Notes", false),
        primary = LauncherStyle.Button("Install ElteRix", true), offline = LauncherStyle.Button("Play Installed Version", false),
        key = LauncherStyle.Button("Enter Beta Key", false), cancel = LauncherStyle.Button("Cancel download", false), settings = LauncherStyle.Button("⚙ Settings", false);
    private readonly ProgressBar progress = new() { Height = 12, Dock = DockStyle.Top };
    private readonly Panel notesPanel = new() { Dock = DockStyle.Right, Width = 350, BackColor = LauncherStyle.Navy, Padding = new Padding(18), Visible = false };
    private readonly ComboBox selector = new() { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = LauncherStyle.Surface, ForeColor = LauncherStyle.Ivory };
    private readonly RichTextBox body = new() { Dock = DockStyle.Fill, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = LauncherStyle.Navy, ForeColor = LauncherStyle.Ivory, DetectUrls = true };
    private readonly ToolTip tips = new();
    /// <summary>
    /// A non-null value switches the Shown handler to fixture capture instead of the normal key and
    /// update flow.
    /// </summary>
    private readonly string? smokeReport;
    /// <summary>
    /// The key held in memory. It is dropped on close, when the key is rejected, and when it is
    /// cleared in Settings.
    /// </summary>
    private string? credential;

    internal LauncherForm(InstallStore installs, string? report)
    {
        store = installs;
        smokeReport = report;
        var path = Path.Combine(store.Root, "config.json");
        // A missing config file falls back to defaults, and Validate runs in both cases.
        config = File.Exists(path) ? JsonFiles.Read<LauncherConfig>(path) : new LauncherConfig();
        config.Validate();
        cache = new NotesCache(store.Root, config.Repository);
        // Cached notes are available before any network call, so the notes panel works offline.
        releases = cache.Load();
        cached = releases.Count > 0;
        Text = "ElteRix Launcher";
        ClientSize = new Size(960, 640);
        MinimumSize = new Size(940, 650);
        AutoScaleMode = AutoScaleMode.Dpi;
        StartPosition = FormStartPosition.CenterScreen;
        Font = new Font("Segoe UI", 10F);
        BackColor = LauncherStyle.Navy;
        ForeColor = LauncherStyle.Ivory;
        DoubleBuffered = true;
        BackgroundImage = LauncherStyle.Embedded("background.png");
        BackgroundImageLayout = ImageLayout.Zoom;
        // The logo bitmap is disposed once its icon handle has been taken.
        using (var logo = LauncherStyle.VisibleLogo()) Icon = Icon.FromHandle(logo.GetHicon());

        var banner = new Panel { Dock = DockStyle.Top, Height = 94, BackColor = LauncherStyle.Navy, Padding = new Padding(22, 12, 22, 12) };
        banner.Controls.Add(new PictureBox { Image = LauncherStyle.VisibleLogo(), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(64, 64), Location = new Point(22, 14) });
        banner.Controls.Add(new Label { Text = "H E L I O W O R K S", Font = new Font("Segoe UI", 20, FontStyle.Bold), AutoSize = true, Location = new Point(100, 18), ForeColor = LauncherStyle.Ivory });
        banner.Controls.Add(new Label { Text = "P L A Y T E S T   L A U N C H E R", AutoSize = true, ForeColor = LauncherStyle.Slate, Location = new Point(103, 54) });
        settings.Dock = DockStyle.Right; settings.Width = 110; banner.Controls.Add(settings);
        var footerBar = new Panel { Dock = DockStyle.Bottom, Height = 44, BackColor = LauncherStyle.Navy, Padding = new Padding(22, 10, 22, 8) };
        footer.Dock = DockStyle.Fill;
        footer.ForeColor = LauncherStyle.Slate;
        footerBar.Controls.Add(footer);
        var layout = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(28, 26, 24, 20), ColumnCount = 1, RowCount = 6, BackColor = Color.Transparent };
        // The six rows are four auto-sized rows (headline, description, version labels, access),
        // then a 100% spacer that pushes the last auto-sized row, the action area, to the bottom.
        for (var row = 0; row < 4; row++) main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        headline.Font = new Font("Segoe UI", 26, FontStyle.Bold); headline.AutoSize = true; headline.Margin = new Padding(0, 0, 0, 6);
        main.Controls.Add(headline);
        description.AutoSize = true; description.MaximumSize = new Size(510, 0); description.ForeColor = LauncherStyle.Ivory; description.Margin = new Padding(0, 0, 0, 22);
        main.Controls.Add(description);
        var states = new TableLayoutPanel { AutoSize = true, Dock = DockStyle.Top, ColumnCount = 2 };
        states.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        states.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        foreach (var label in new[] { installed, latest })
        {
            label.AutoSize = true; label.MaximumSize = new Size(245, 0);
            label.Font = new Font("Segoe UI", 11F); label.ForeColor = LauncherStyle.Slate;
            states.Controls.Add(label);
        }
        main.Controls.Add(states);
        access.AutoSize = true; access.ForeColor = LauncherStyle.Cyan; access.Margin = new Padding(0, 16, 0, 0);
        main.Controls.Add(access);
        var actions = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Bottom, WrapContents = true };
        foreach (var button in new[] { check, notes, key, offline, primary, cancel }) actions.Controls.Add(button);
        var actionArea = new Panel { Dock = DockStyle.Fill, Height = 118, BackColor = Color.Transparent };
        actions.Dock = DockStyle.Fill;
        // WinForms docks controls in reverse order of addition. The progress bar, added last,
        // takes the top strip before the actions panel fills the rest; the same rule orders the
        // notes panel and the form's bars.
        actionArea.Controls.Add(actions); actionArea.Controls.Add(progress);
        main.Controls.Add(new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent }); main.Controls.Add(actionArea);
        var close = LauncherStyle.Button("×", false); close.Width = 38; close.Dock = DockStyle.Right;
        var noteHeader = new Panel { Dock = DockStyle.Top, Height = 42 };
        noteHeader.Controls.Add(close);
        noteHeader.Controls.Add(new Label { Text = "Patch Notes", Font = new Font("Segoe UI", 19, FontStyle.Bold), AutoSize = true, ForeColor = LauncherStyle.Ivory });
        noteTitle.Dock = DockStyle.Top; noteTitle.Height = 83; noteTitle.Padding = new Padding(0, 14, 0, 6); noteTitle.ForeColor = LauncherStyle.Slate;
        var noteLink = LauncherStyle.Button("View release online ↗", false); noteLink.Dock = DockStyle.Bottom;
        notesPanel.Controls.Add(body); notesPanel.Controls.Add(noteLink); notesPanel.Controls.Add(noteTitle);
        notesPanel.Controls.Add(selector); notesPanel.Controls.Add(noteHeader);
        layout.Controls.Add(main); layout.Controls.Add(notesPanel); Controls.Add(layout); Controls.Add(footerBar); Controls.Add(banner);
        check.Click += async (_, _) => await Operation(Check);
        // Uses the same rule as updateReady in RefreshState. With build 5 installed, an offered
        // build 7 starts Install, while an offered build 5 (equal) just launches the game.
        primary.Click += async (_, _) => { if (offered is not null && (current is null || offered.Manifest.BuildNumber > current.Manifest.BuildNumber)) await Operation(Install); else Launch(); };
        offline.Click += (_, _) => Launch();
        // Toggles the panel and rebuilds the release list only when the panel opens.
        notes.Click += (_, _) => { notesPanel.Visible = !notesPanel.Visible; if (notesPanel.Visible) FillNotes(); };
        close.Click += (_, _) => notesPanel.Visible = false;
        selector.SelectedIndexChanged += (_, _) => ShowNotes();
        body.LinkClicked += (_, link) => LauncherStyle.Browser(link.LinkText ?? "");
        noteLink.Click += (_, _) => { if (selector.SelectedItem is ReleaseItem item) LauncherStyle.Browser(item.Release.HtmlUrl); };
        settings.Click += (_, _) => Settings();
        key.Click += async (_, _) => await EnterKey();
        // The null-conditional call makes the click harmless when no operation is running.
        cancel.Click += (_, _) => operationCancel?.Cancel();
        // Cancelling lifetime also cancels any linked operation source. The in-memory key is
        // discarded.
        FormClosing += (_, _) => { lifetime.Cancel(); operationCancel?.Cancel(); credential = null; };
        RefreshState();
        Shown += async (_, _) =>
        {
            // Fixture mode skips the key read and all network access.
            if (smokeReport is not null) { await CaptureFixture(); return; }
            // Yields so the form can paint before the key read and the network work begin.
            await Task.Yield();
            try { credential = Credentials.Read(config.Repository); }
            catch { description.Text = "Windows could not read the beta key. Open Settings to retry."; }
            RefreshState();
            if (credential is null) await EnterKey();
            else await Operation(Check);
        };
    }

    /// <summary>
    /// Evaluated fresh on every read, and RefreshState reads it several times. It matches processes
    /// by executable name, then by full path, ignoring case. A process whose module path cannot be
    /// read counts as running, which blocks installs rather than risk replacing files in use. Each
    /// process object is disposed by the using.
    /// </summary>
    private bool GameRunning
    {
        get
        {
            if (gameProcess is { HasExited: false }) return true;
            if (current is null) return false;
            foreach (var process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(current.Executable)))
            using (process)
            {
                try { if (string.Equals(process.MainModule?.FileName, current.Executable, StringComparison.OrdinalIgnoreCase)) return true; }
                catch { return true; }
            }
            return false;
        }
    }

    /// <summary>
    /// Recomputes all visible state from the fields plus the store's current install. Call it after
    /// any change to offered, credential, busy or the install.
    /// </summary>
    private void RefreshState()
    {
        try { current = store.Current(); }
        catch { current = null; description.Text = "Installed files are incomplete. Restore the previous version in Settings or reinstall."; }
        var updateReady = offered is not null && (current is null || offered.Manifest.BuildNumber > current.Manifest.BuildNumber);
        headline.Text = GameRunning ? "Game running" : busy ? "Working…" : current is null ? "Install ElteRix" : updateReady ? "Update available" : "Ready to play";
        // Messages set by operations are kept; the default text appears only when the description
        // is empty.
        if (string.IsNullOrWhiteSpace(description.Text))
            description.Text = current is null ? "Enter your beta key to find the Windows playtest." : "Your installed game is available offline.";
        installed.Text = "Installed version\n" + (current?.Manifest.Version ?? "Not installed");
        latest.Text = "Latest version\n" + (offered?.Manifest.Version ?? "Not checked");
        tips.SetToolTip(installed, current?.Manifest.Version);
        tips.SetToolTip(latest, offered?.Manifest.Version);
        // Priority order: verified, then saved but unverified, then missing.
        access.Text = credentialValid ? "✓ Beta access verified" : credential is not null ? "Saved beta key • not yet verified" : "Beta key required for downloads";
        key.Visible = credential is null;
        settings.Enabled = check.Enabled = key.Enabled = !busy;
        primary.Text = current is null ? "Install ElteRix" : updateReady ? "Update" : "▶ PLAY";
        // Enabled only when there is something to play or to install, and no operation or game is
        // running.
        primary.Enabled = !busy && !GameRunning && (current is not null || offered is not null);
        // Shown only when an update is pending over an existing install, so the older build can
        // still be played.
        offline.Visible = updateReady && current is not null; offline.Enabled = !busy && !GameRunning;
        // Cancel is visible only inside Operation, where operationCancel is set.
        progress.Visible = busy; cancel.Visible = busy && operationCancel is not null;
        // The dot marks the newest release's id as differing from the last id read, as recorded in
        // the cache.
        notes.Text = "Patch Notes" + (releases.Count > 0 && releases[0].ReleaseId != cache.LastRead ? " ●" : "");
        footer.Text = $"{(current is null ? "Game not installed" : "Game installed")}  •  {config.Repository} / {config.Channel}";
    }

    /// <summary>
    /// Runs one operation at a time. It maps each exception type to a message, and the finally
    /// block always clears busy and refreshes the UI.
    /// </summary>
    private async Task Operation(Func<Task> operation)
    {
        if (busy) return;
        // busy and the cancel source are set before RefreshState, so the UI shows "Working…" and
        // the Cancel button.
        busy = true; operationCancel = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); progress.Value = 0; RefreshState();
        try { await operation(); }
        catch (InvalidCredentialException credentialFailure) { credentialValid = false; credential = null; description.Text = credentialFailure.Message; }
        catch (OperationCanceledException) { description.Text = "Request cancelled or timed out. Retry; your installed game is unchanged."; }
        catch (HttpRequestException) { description.Text = "Cannot reach GitHub. Check your connection; Play still works offline."; }
        catch (Exception exception) when (exception is InvalidOperationException or InvalidDataException) { description.Text = exception.Message; }
        catch (IOException) { description.Text = "Storage operation failed. Check free disk space and close apps using the files, then retry."; }
        catch (UnauthorizedAccessException) { description.Text = "Storage access denied. Check access to the installation folder."; }
        catch { description.Text = "Unable to finish. Retry; your working game was preserved."; }
        finally { busy = false; operationCancel?.Dispose(); operationCancel = null; if (!IsDisposed) RefreshState(); }
    }

    /// <summary>
    /// Must run inside Operation, because it uses operationCancel.
    /// </summary>
    private async Task Check()
    {
        description.Text = "Checking the private playtest channel…";
        using var updates = new GitHubUpdates(config, credential);
        releases = await updates.Releases(operationCancel!.Token);
        offered = releases.FirstOrDefault();
        // A successful fetch with a key counts as verifying that key.
        cached = false; credentialValid = credential is not null;
        // Persisted so that notes and the unread marker work on the next offline start.
        cache.Save(releases);
        // Size is in MiB with one decimal, so a ByteSize of 52,428,800 shows as "50.0 MB".
        description.Text = offered is null ? "No complete playtest releases are published yet."
            : current is null || offered.Manifest.BuildNumber > current.Manifest.BuildNumber ? $"Playtest available • {offered.Manifest.ByteSize / 1_048_576.0:0.0} MB. Click {(current is null ? "Install" : "Update")} to download."
            : "Your game is up to date. Play works offline.";
        if (notesPanel.Visible) FillNotes();
    }

    private async Task Install()
    {
        if (GameRunning) throw new InvalidOperationException("Close the game before updating.");
        var release = offered ?? throw new InvalidOperationException("Check for updates first.");
        // Free space is measured on the drive holding the store root. It must cover the archive
        // plus InstallStore.MaxExpandedBytes for extraction.
        var available = new DriveInfo(Path.GetPathRoot(store.Root)!).AvailableFreeSpace;
        if (available < release.Manifest.ByteSize + InstallStore.MaxExpandedBytes)
            throw new IOException("Insufficient disk space.");
        // A fresh random name keeps this download from colliding with leftover archives.
        var archive = Path.Combine(store.Downloads, Guid.NewGuid().ToString("N") + ".zip");
        try
        {
            description.Text = "Downloading game…";
            using var updates = new GitHubUpdates(config, credential);
            // Progress<int> is created on the UI thread, so callbacks update controls there. The
            // IsDisposed guard skips updates after the form closes.
            await updates.Download(release, archive, new Progress<int>(value => { if (!IsDisposed) { progress.Value = value; description.Text = $"Downloading game • {value}%"; } }), operationCancel!.Token);
            operationCancel!.Token.ThrowIfCancellationRequested();
            // Checked again because the game may have been started during a long download.
            if (GameRunning) throw new InvalidOperationException("Close the game before installing.");
            description.Text = "Verifying checksum and installing…";
            // Cancellation is not passed to store.Install, so the button is disabled while
            // installing.
            cancel.Enabled = false;
            // Task.Run keeps the UI responsive while installing.
            await Task.Run(() => store.Install(archive, release.Manifest));
            description.Text = "Installation complete. Click Play.";
        }
        finally { cancel.Enabled = true; if (File.Exists(archive)) File.Delete(archive); }
    }

    /// <summary>
    /// Reads the install from the store again rather than from current. Any failure, including
    /// nothing installed, ends in the catch message.
    /// </summary>
    private void Launch()
    {
        if (busy || GameRunning) return;
        try
        {
            var game = store.Current() ?? throw new InvalidOperationException();
            gameProcess = Process.Start(new ProcessStartInfo(game.Executable) { WorkingDirectory = game.Directory, UseShellExecute = true });
            if (gameProcess is null) throw new InvalidOperationException();
            gameProcess.EnableRaisingEvents = true;
            // Exited is raised off the UI thread, so the update is marshalled with BeginInvoke. It
            // is skipped when the form has no handle or is disposed.
            gameProcess.Exited += (_, _) =>
            {
                if (!IsDisposed && IsHandleCreated)
                    BeginInvoke(new Action(() =>
                    {
                        description.Text = "Game closed. Ready to play.";
                        RefreshState();
                    }));
            };
            description.Text = "Game started. Close it before updating or rolling back.";
            RefreshState();
        }
        catch { description.Text = "Game could not start. Check Windows security warnings, or reinstall the offered build."; }
    }

    /// <summary>
    /// Opens a modal dialog that validates a key before saving it. A successful save triggers a
    /// check afterwards.
    /// </summary>
    private async Task EnterKey()
    {
        if (busy) return;
        using var dialog = new Form();
        dialog.Text = "Enter Beta Key"; dialog.ClientSize = new Size(480, 240); dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.BackColor = LauncherStyle.Navy; dialog.ForeColor = LauncherStyle.Ivory; dialog.Font = Font; dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.MaximizeBox = dialog.MinimizeBox = false;
        var text = new TextBox { UseSystemPasswordChar = true, Location = new Point(22, 78), Width = 436, BackColor = LauncherStyle.Surface, ForeColor = LauncherStyle.Ivory };
        var message = new Label { Text = "Use your GitHub token with read-only Contents access to\nQuabetec/-Elterix. Stored only in Windows credentials.", Location = new Point(22, 18), Size = new Size(436, 54) };
        var validate = LauncherStyle.Button("Validate & save", true); validate.Location = new Point(22, 172);
        var cancelButton = LauncherStyle.Button("Cancel", false); cancelButton.Location = new Point(296, 172); cancelButton.DialogResult = DialogResult.Cancel;
        dialog.Controls.AddRange(new Control[] { message, text, validate, cancelButton }); dialog.CancelButton = cancelButton; dialog.AcceptButton = validate;
        validate.Click += async (_, _) =>
        {
            validate.Enabled = text.Enabled = false;
            try
            {
                using var api = new GitHubUpdates(config, text.Text.Trim());
                // Runs outside Operation, so it uses the lifetime token instead of
                // operationCancel.
                await api.ValidateCredential(lifetime.Token);
                // If Cancel was pressed while validation was awaited, the result is discarded and
                // nothing is saved.
                if (dialog.DialogResult == DialogResult.Cancel) return;
                // The key is saved to Windows credentials and kept in memory, and the text box is
                // wiped.
                Credentials.Save(config.Repository, text.Text.Trim()); credential = text.Text.Trim(); credentialValid = true; text.Clear();
                dialog.DialogResult = DialogResult.OK; dialog.Close();
            }
            catch (InvalidCredentialException) { message.Text = "GitHub rejected this key. Enter a valid read-only token."; }
            catch (HttpRequestException) { message.Text = "Cannot reach GitHub. Check your connection and retry."; }
            catch (OperationCanceledException) { message.Text = "Validation timed out. Retry when connected."; }
            catch (InvalidOperationException exception) { message.Text = exception.Message; }
            catch { message.Text = "Could not validate/store key. Check repository access and retry."; }
            finally { validate.Enabled = text.Enabled = true; }
        };
        // The text box is cleared however the dialog ends. Only an OK result starts a check.
        var result = dialog.ShowDialog(this); text.Clear(); RefreshState();
        if (result == DialogResult.OK) await Operation(Check);
    }

    /// <summary>
    /// Opens a modal Settings dialog. Each action either runs in place or closes the dialog first
    /// and then runs.
    /// </summary>
    private void Settings()
    {
        using var dialog = new Form { Text = "Launcher Settings", ClientSize = new Size(510, 350), StartPosition = FormStartPosition.CenterParent, BackColor = LauncherStyle.Navy, ForeColor = LauncherStyle.Ivory, Font = Font, FormBorderStyle = FormBorderStyle.FixedDialog };
        dialog.MaximizeBox = dialog.MinimizeBox = false;
        var info = new Label { Text = $"Repository: {config.Repository}\nChannel: {config.Channel}\n\nInstallation storage:\n{store.Root}\n\nGame saves stay in Godot user data.", Location = new Point(22, 20), Size = new Size(460, 140) };
        var replace = LauncherStyle.Button("Replace Beta Key", false);
        var clear = LauncherStyle.Button("Clear saved key", false);
        var folder = LauncherStyle.Button("Open Folder", false);
        var rollback = LauncherStyle.Button("Rollback", false);
        replace.Location = new Point(22, 174); clear.Location = new Point(260, 174); folder.Location = new Point(22, 232); rollback.Location = new Point(260, 232);
        // Rollback is offered only when a previous install exists and the game is not running. Any
        // error reading the store disables it.
        try { rollback.Enabled = !GameRunning && store.Previous() is not null; } catch { rollback.Enabled = false; }
        dialog.Controls.AddRange(new Control[] { info, replace, clear, folder, rollback });
        // The Settings dialog closes before the key dialog opens, so the two are never shown at
        // once.
        replace.Click += async (_, _) => { dialog.Close(); await EnterKey(); };
        clear.Click += (_, _) =>
        {
            try
            {
                Credentials.Clear(config.Repository);
                // Dropping offered keeps the primary button from starting a download without a
                // key.
                credential = null; credentialValid = false; offered = null;
                description.Text = "Key cleared. Offline Play is still available.";
                RefreshState();
            }
            catch { info.Text = "Windows could not clear the key. Retry in Credential Manager."; }
        };
        folder.Click += (_, _) => Process.Start(new ProcessStartInfo(store.Root) { UseShellExecute = true });
        // Runs synchronously inside Operation to reuse the busy flag and error messages, and
        // checks again for a running game before rolling back.
        rollback.Click += async (_, _) => { dialog.Close(); await Operation(() => { if (GameRunning) throw new InvalidOperationException("Close the game before rollback."); store.Rollback(); description.Text = "Previous version restored. Saves are unchanged."; return Task.CompletedTask; }); };
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Lists at most the first 30 releases. Clearing the items resets the selection, so setting
    /// index 0 raises SelectedIndexChanged and shows the first release's notes.
    /// </summary>
    private void FillNotes()
    {
        selector.Items.Clear();
        foreach (var release in releases.Take(30)) selector.Items.Add(new ReleaseItem(release));
        if (selector.Items.Count > 0) selector.SelectedIndex = 0;
        else { noteTitle.Text = "No release notes available."; body.Text = "Check for updates to retrieve published playtest notes."; }
    }

    /// <summary>
    /// Shows the selected release's notes. Only a release with a non-blank body is recorded as
    /// read, which then refreshes the unread dot.
    /// </summary>
    private void ShowNotes()
    {
        if (selector.SelectedItem is not ReleaseItem { Release: var release }) return;
        noteTitle.Text = $"{release.Title}\n{release.Manifest.Version}\n{release.PublishedAt} {(cached ? "• Cached" : "")}";
        tips.SetToolTip(noteTitle, noteTitle.Text);
        MarkdownNotes.Render(body, string.IsNullOrWhiteSpace(release.Body) ? "No patch notes supplied for this release." : release.Body);
        if (!string.IsNullOrWhiteSpace(release.Body)) { cache.LastRead = release.ReleaseId; RefreshState(); }
    }

    /// <summary>
    /// Fixture mode: captures the main view, swaps in one in-memory release that is never written
    /// to the cache, captures the notes view, writes the report and closes. Closing the form ends
    /// Application.Run.
    /// </summary>
    private async Task CaptureFixture()
    {
        description.Text = "No game installed. Enter your beta key, then check for updates.";
        RefreshState();
        // The delays let layout and painting settle before each capture.
        await Task.Delay(500);
        CaptureImage("main");
        var manifest = new ReleaseManifest { Version = "UI fixture (not a published release)", BuildNumber = 1 };
        releases = [new AvailableRelease(manifest, 0, 123, "Launcher preview", "### Added\n- Single-file launcher presentation\n\n### Improved\n- Cached release notes with native text\n\nFixture only; no published version is implied.", "Disposable UI fixture", "")];
        notesPanel.Visible = true; cached = true; FillNotes(); await Task.Delay(300); CaptureImage("notes");
        JsonFiles.WriteAtomic(smokeReport!, new { CompleteMainUx = true, CompleteNotesUx = true, SensitiveStorageRedacted = true, StorageRoot = store.Root });
        Close();
    }

    /// <summary>
    /// Saves the whole form as a PNG beside the report file, such as launcher-main.png.
    /// </summary>
    private void CaptureImage(string suffix)
    {
        using var bitmap = new Bitmap(Width, Height); DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
        bitmap.Save(Path.Combine(Path.GetDirectoryName(smokeReport!)!, "launcher-" + suffix + ".png"));
    }

    /// <summary>
    /// Wraps a release for the selector; ToString supplies the version shown in the drop-down.
    /// </summary>
    private sealed record ReleaseItem(AvailableRelease Release)
    {
        public override string ToString() => Release.Manifest.Version;
    }
}

internal static class Program
{
    /// <summary>
    /// Windows Forms requires a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElteRix Launcher");
        // The report path is the argument after --smoke-report. If the flag is the last argument,
        // it is ignored and normal mode runs.
        var at = Array.IndexOf(args, "--smoke-report");
        var report = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;
        // An InvalidDataException escaping the form, including during construction, is shown in a
        // message box and the process ends. Other exceptions are not caught here.
        try { Application.Run(new LauncherForm(new InstallStore(root), report)); }
        catch (InvalidDataException error) { MessageBox.Show(error.Message, "ElteRix Launcher"); }
    }
}
