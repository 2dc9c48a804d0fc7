/*
 * A Windows Forms window that signs a user in to a remote platform, ties the account to a local
 * folder and keeps that folder synchronized, with a tray icon that stays available while the
 * window is hidden. Login builds a client inside a PendingConnection, locks a per-account profile
 * directory, creates a SyncEngine and starts SyncSchedule, which calls back into
 * RunScheduledSyncAsync. Button actions and scheduled syncs go through RunActionAsync, which uses
 * the busy flag to run one at a time and turns failures into status messages. Disconnect releases
 * the schedule, client and profile lock on logout, failed login or close. The window's close
 * button only hides it; quitting goes through the tray menu, which sets exitRequested and cancels
 * the lifetime token.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalvoFen.Windows;

internal sealed class SyncWindow : Form
{
    private readonly TextBox server = new() { AccessibleName = "Endereço da plataforma" };
    private readonly TextBox email = new() { AccessibleName = "E-mail" };
    /// <summary>
    /// The field accepts at most 32 characters, so longer typed or pasted text is cut.
    /// </summary>
    private readonly TextBox password = new() { AccessibleName = "Chave de acesso", MaxLength = 32, UseSystemPasswordChar = true };
    private readonly Button loginButton = MakeButton("Entrar", primary: true);
    private readonly Button syncButton = MakeButton("Sincronizar agora", primary: true);
    private readonly Button openFolderButton = MakeButton("Abrir no Explorador");
    private readonly Button webButton = MakeButton("Abrir na plataforma");
    private readonly Button logoutButton = MakeButton("Sair da conta");
    private readonly Label accountLabel = MakeLabel("", 10, Muted);
    private readonly Label accessLabel = MakeLabel("", 10, Muted);
    private readonly Label status = MakeLabel("Entre para sincronizar sua pasta.", 11, Muted, true);
    private readonly ListBox issues = new() { IntegralHeight = false, HorizontalScrollbar = true, AccessibleName = "Detalhes da sincronização", Dock = DockStyle.Fill };
    /// <summary>
    /// Newest entries come first, and AddActivity caps the list at 20. Disconnect clears it.
    /// </summary>
    private readonly List<string> recentActivity = [];
    /// <summary>
    /// Holds the issues of the previous report, so SynchronizeAsync logs only issues that are new
    /// since then.
    /// </summary>
    private string[] activeIssues = [];
    private readonly Panel loginPanel = new() { Dock = DockStyle.Fill };
    private readonly Panel syncPanel = new() { Dock = DockStyle.Fill, Visible = false };
    private readonly NotifyIcon tray;
    private readonly ContextMenuStrip trayMenu;
    private readonly ToolStripMenuItem trayFolder;
    /// <summary>
    /// Cancelled on exit or close; its token is passed to every API call and sync.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Linked to lifetime and non-null only while a session is running. LoginAsync's catch filter
    /// relies on this null state.
    /// </summary>
    private CancellationTokenSource? scheduledSync;
    private readonly Icon? appIcon;
    private readonly Bitmap brandLogo;
    private TalvoFenApi? api;
    private SyncEngine? engine;
    private Uri? origin;
    private string? profileFolder;
    /// <summary>
    /// An exclusive handle on profile.lock, held while connected, so a second window cannot open
    /// the same account.
    /// </summary>
    private FileStream? profileLock;
    private string lastStatus = "";
    private DateTime? lastSync;
    private bool busy, exitRequested;
    private static readonly Color Ink = Color.FromArgb(25, 30, 27), Muted = Color.FromArgb(74, 84, 77), Paper = Color.FromArgb(247, 248, 246);
    private static readonly Color Lime = Color.FromArgb(201, 250, 99), Warning = Color.FromArgb(145, 65, 0), Error = Color.FromArgb(156, 33, 29);
    /// <summary>
    /// Per-account profile directories and settings.json live under the user's local application
    /// data.
    /// </summary>
    private static readonly string AppData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalvoFen", "Sync");
    private static readonly string SettingsPath = Path.Combine(AppData, "settings.json");

    public SyncWindow()
    {
        Text = "Obra Zip";
        Font = new Font("Segoe UI", 10F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ForeColor = Ink;
        BackColor = Paper;
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(650, 475);
        ClientSize = new Size(665, 465);
        // ExtractAssociatedIcon can yield null; the tray icon then falls back to
        // SystemIcons.Application.
        appIcon = Icon.ExtractAssociatedIcon(Environment.ProcessPath!);
        if (appIcon is not null) Icon = appIcon;
        // GDI+ needs the source stream to stay open for an image loaded from it. Copying into a
        // new Bitmap lets the stream and image be disposed here, and OnFormClosed disposes the
        // copy.
        using (var stream = typeof(SyncWindow).Assembly.GetManifestResourceStream("ObraZip.Logo.png")!)
        using (var image = Image.FromStream(stream))
            brandLogo = new Bitmap(image);
        // Only the server and e-mail are restored; the access key is never saved.
        UserSettings settings = LoadSettings();
        server.Text = settings.Server;
        email.Text = settings.Email;

        // Three rows: a fixed 96 px header, a content area that takes the rest, and a fixed 55 px
        // status footer.
        var shell = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        shell.ColumnStyles.Add(new(SizeType.Percent, 100));
        shell.RowStyles.Add(new(SizeType.Absolute, 96));
        shell.RowStyles.Add(new(SizeType.Percent, 100));
        shell.RowStyles.Add(new(SizeType.Absolute, 55));

        var header = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, BackColor = Color.FromArgb(17, 17, 17) };
        header.Controls.Add(new PictureBox { Image = brandLogo, SizeMode = PictureBoxSizeMode.Zoom, Dock = DockStyle.Left, Width = 267, AccessibleName = "Obra Zip. Suas obras. Uma plataforma." });
        var content = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(26, 19, 26, 12) };
        content.Controls.Add(loginPanel);
        // Both views share the content area, and ToggleConnected shows exactly one of them.
        content.Controls.Add(syncPanel);
        BuildLoginView();
        BuildSyncView();
        var footer = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = Padding.Empty, Padding = new Padding(26, 10, 26, 10) };
        status.AutoSize = false;
        status.Dock = DockStyle.Fill;
        status.TextAlign = ContentAlignment.MiddleLeft;
        footer.Controls.Add(status);

        shell.Controls.Add(header, 0, 0);
        shell.Controls.Add(content, 0, 1);
        shell.Controls.Add(footer, 0, 2);
        Controls.Add(shell);

        trayMenu = new ContextMenuStrip();
        trayMenu.Items.Add("Mostrar Obra Zip", null, (_, _) => ShowWindow());
        trayFolder = new ToolStripMenuItem("Abrir no Explorador", null, (_, _) => OpenFolder()) { Enabled = false };
        trayMenu.Items.Add(trayFolder);
        trayMenu.Items.Add(new ToolStripSeparator());
        trayMenu.Items.Add("Fechar Obra Zip", null, (_, _) => RequestExit());
        tray = new NotifyIcon { Icon = appIcon ?? SystemIcons.Application, Text = "Obra Zip", ContextMenuStrip = trayMenu, Visible = true };
        tray.DoubleClick += (_, _) => ShowWindow();
        // Async handlers go through RunActionAsync, which catches their exceptions instead of
        // letting them escape the event lambdas.
        loginButton.Click += async (_, _) => await RunActionAsync(LoginAsync);
        syncButton.Click += async (_, _) => await RunActionAsync(SynchronizeAsync);
        logoutButton.Click += async (_, _) => await RunActionAsync(LogoutAsync);
        openFolderButton.Click += (_, _) => OpenFolder();
        webButton.Click += (_, _) => OpenWeb();
        // Enter signs in until ToggleConnected makes the sync button the default.
        AcceptButton = loginButton;
    }

    private void BuildLoginView()
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 6 };
        grid.ColumnStyles.Add(new(SizeType.Absolute, 150));
        grid.ColumnStyles.Add(new(SizeType.Percent, 100));
        grid.RowStyles.Add(new(SizeType.Absolute, 37));
        grid.RowStyles.Add(new(SizeType.Absolute, 35));
        // Rows 2 to 4 hold the three labelled fields at 43 px each; row 5 takes the remaining
        // height and holds the button.
        for (int row = 0; row < 3; row++) grid.RowStyles.Add(new(SizeType.Absolute, 43));
        grid.RowStyles.Add(new(SizeType.Percent, 100));
        var title = MakeLabel("Conecte sua conta", 18, Ink, true);
        var note = MakeLabel("Use o mesmo e-mail e a mesma chave de acesso do piloto.", 10, Muted);
        grid.Controls.Add(title, 0, 0); grid.SetColumnSpan(title, 2);
        grid.Controls.Add(note, 0, 1); grid.SetColumnSpan(note, 2);
        AddField(grid, "Endereço da plataforma", server, 2);
        AddField(grid, "E-mail", email, 3);
        AddField(grid, "Chave de acesso", password, 4);
        grid.Controls.Add(loginButton, 1, 5);
        loginPanel.Controls.Add(grid);
    }

    private void BuildSyncView()
    {
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 7 };
        grid.ColumnStyles.Add(new(SizeType.Percent, 100));
        grid.RowStyles.Add(new(SizeType.Absolute, 37));
        grid.RowStyles.Add(new(SizeType.Absolute, 25));
        grid.RowStyles.Add(new(SizeType.Absolute, 45));
        grid.RowStyles.Add(new(SizeType.Absolute, 53));
        grid.RowStyles.Add(new(SizeType.Absolute, 43));
        grid.RowStyles.Add(new(SizeType.Absolute, 24));
        grid.RowStyles.Add(new(SizeType.Percent, 100));
        grid.Controls.Add(MakeLabel("Pasta sincronizada", 18, Ink, true), 0, 0);
        grid.Controls.Add(accountLabel, 0, 1);
        accessLabel.AutoSize = false;
        accessLabel.Dock = DockStyle.Fill;
        accessLabel.AutoEllipsis = true;
        grid.Controls.Add(accessLabel, 0, 2);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = Padding.Empty, WrapContents = false };
        actions.Controls.AddRange([openFolderButton, syncButton, webButton, logoutButton]);
        grid.Controls.Add(actions, 0, 3);
        var guidance = MakeLabel("Copie os arquivos no Explorador. A Obra Zip envia as alterações automaticamente enquanto a conta estiver conectada.", 10, Muted);
        guidance.AutoSize = false;
        guidance.Dock = DockStyle.Fill;
        grid.Controls.Add(guidance, 0, 4);
        grid.Controls.Add(MakeLabel("Atividade", 10, Ink, true), 0, 5);
        grid.Controls.Add(issues, 0, 6);
        syncPanel.Controls.Add(grid);
    }

    private async Task LoginAsync()
    {
        // An invalid address throws here, before anything is allocated, and RunActionAsync shows
        // the message.
        Uri address = TalvoFenApi.ParseOrigin(server.Text);
        // PendingConnection owns the client until TakeClient; the finally disposes it if login
        // fails before the handover.
        var pending = new PendingConnection(new TalvoFenApi(address));
        try
        {
            SetStatus("Conectando…", Muted);
            Account account = await pending.Client.LoginAsync(email.Text.Trim(), password.Text, lifetime.Token);
            IReadOnlyList<SyncProject> projects = await pending.Client.GetProjectsAsync(lifetime.Token);
            // The profile id is the SHA-256 of origin URI, newline and account id, as hex, cut to
            // 10 characters and lowercased. The same account on two servers therefore gets two
            // profiles.
            string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(address.AbsoluteUri + "\n" + account.Id)))[..10].ToLowerInvariant();
            string profile = Path.Combine(AppData, hash);
            string emailPart = new(account.Email.Select(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '.' or '@' ? c : '_').Take(70).ToArray());
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "TalvoFen", $"{emailPart}-{hash}");
            Directory.CreateDirectory(profile);
            Directory.CreateDirectory(folder);
            // FileShare.None makes a second open of the same profile fail with IOException, which
            // is rethrown with a user-facing message.
            try { profileLock = File.Open(Path.Combine(profile, "profile.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException ex) { throw new IOException("A pasta desta conta já está aberta em outra janela da Obra Zip ou não pode ser acessada.", ex); }
            // From here the window owns the client, and pending.Dispose does nothing.
            api = pending.TakeClient();
            origin = address;
            profileFolder = folder;
            engine = new SyncEngine(api, folder, Path.Combine(profile, "state.json"));
            password.Clear();
            accountLabel.Text = account.Name + " · " + account.Email;
            UpdateAccess(projects);
            // A failed save does not stop the login; a note is added once the first sync has
            // filled the list.
            bool settingsSaved = SaveSettings(new UserSettings(address.AbsoluteUri, account.Email));
            ToggleConnected(true);
            // Once this is set, the catch filter below no longer matches, so a failed first sync
            // leaves the account connected and RunActionAsync reports the error.
            scheduledSync = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            CancellationToken scheduleToken = scheduledSync.Token;
            // Not awaited; it runs until StopSchedule or lifetime cancels scheduleToken.
            SyncSchedule.RunAsync(folder, () => RunScheduledSyncAsync(scheduleToken), scheduleToken);
            // Called directly rather than through RunActionAsync, because login already runs
            // inside the busy section.
            await SynchronizeAsync();
            if (!settingsSaved) issues.Items.Add("O endereço e o e-mail não puderam ser salvos para o próximo acesso.");
        }
        // A throw before the schedule starts leaves the window signed out, so the lock, client and
        // engine taken so far are released; otherwise every retry finds the account open.
        catch when (scheduledSync is null) { Disconnect(); throw; }
        finally { pending.Dispose(); }
    }

    private async Task SynchronizeAsync()
    {
        // Captured locally so a Disconnect during the await cannot null the engine under the
        // running sync.
        SyncEngine? activeEngine = engine;
        if (activeEngine is null) return;
        SetStatus("Sincronizando…", Muted);
        // The sync runs on the thread pool; the await returns to the UI thread before the controls
        // below are touched.
        SyncReport report = await Task.Run(() => activeEngine.SyncAsync(lifetime.Token), lifetime.Token);
        UpdateAccess(report.Projects);
        lastSync = DateTime.Now;
        string outcome = $"{lastSync:t} · {report.Downloaded} baixado(s), {report.Uploaded} enviado(s), {report.Deleted} excluído(s)";
        if (report.FoldersUploaded > 0) outcome += $", {report.FoldersUploaded} pasta(s) enviada(s)";
        // Issues already in the previous report are not logged again, so an issue that persists
        // appears once with the time it first appeared.
        foreach (string issue in report.Issues.Except(activeIssues).ToArray()) AddActivity($"{lastSync:t} · {issue}");
        // An outcome with zero of every count is shown but not logged.
        if (report.Downloaded + report.Uploaded + report.Deleted + report.FoldersUploaded > 0) AddActivity(outcome);
        activeIssues = report.Issues.ToArray();
        int topIndex = issues.TopIndex;
        issues.BeginUpdate();
        try
        {
            issues.Items.Clear();
            issues.Items.Add(outcome);
            foreach (string issue in report.Issues) issues.Items.Add(issue);
            // The list is rebuilt as outcome, current issues, then up to 20 activity entries.
            // Entries equal to the outcome or to this run's timestamped copy of a current issue
            // are skipped, so they are not listed twice.
            foreach (string item in recentActivity.Take(20))
                if (item != outcome && !report.Issues.Any(issue => item == $"{lastSync:t} · {issue}")) issues.Items.Add(item);
            // The scroll position is kept only if it still falls within the rebuilt list.
            if (topIndex >= 0 && topIndex < issues.Items.Count) issues.TopIndex = topIndex;
        }
        finally { issues.EndUpdate(); }
        if (report.Issues.Count == 0)
            SetStatus($"Em dia · última verificação às {lastSync:t}", Color.FromArgb(50, 102, 29));
        else
            SetStatus($"Atenção · {report.Issues.Count} aviso(s) na atividade", Warning);
    }

    /// <summary>
    /// Stopping the schedule first keeps a scheduled sync from starting during logout. Disconnect
    /// in the finally signs out locally even when the server call fails; that exception then skips
    /// the status below and RunActionAsync shows it.
    /// </summary>
    private async Task LogoutAsync()
    {
        StopSchedule();
        try { if (api is not null) await api.LogoutAsync(lifetime.Token); } finally { Disconnect(); }
        SetStatus("Conta desconectada. Seus arquivos locais continuam disponíveis.", Muted);
    }

    /// <summary>
    /// Polls every 250 ms while another action is busy; cancelling ct ends the wait.
    /// </summary>
    private async Task RunScheduledSyncAsync(CancellationToken ct)
    {
        while (busy) await Task.Delay(250, ct);
        if (!ct.IsCancellationRequested) await RunActionAsync(SynchronizeAsync);
    }

    private async Task RunActionAsync(Func<Task> action)
    {
        // A call made while busy or exiting is dropped, not queued.
        if (busy || exitRequested) return;
        busy = true;
        loginButton.Enabled = syncButton.Enabled = logoutButton.Enabled = false;
        try { await action(); }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Unauthorized && engine is not null)
        { Disconnect(); SetStatus("A sessão terminou. Entre novamente para retomar a sincronização.", Warning); ShowWindow(); }
        catch (OperationCanceledException) when (exitRequested) { }
        catch (OperationCanceledException) { ShowError("O servidor demorou para responder. Tente novamente."); }
        catch (Exception ex) { ShowError(ex.Message); }
        finally
        {
            busy = false;
            loginButton.Enabled = syncButton.Enabled = logoutButton.Enabled = true;
            // Completes an exit that RequestExit deferred because an action was running.
            if (exitRequested) Close();
        }
    }

    private void SetStatus(string message, Color color)
    {
        status.Text = message;
        status.ForeColor = color;
        // The in-progress message neither raises a balloon nor replaces lastStatus. A warning
        // repeated after each scheduled sync therefore shows a balloon once, only while the window
        // is hidden.
        if (message != "Sincronizando…")
        {
            if (!Visible && (color == Error || color == Warning) && lastStatus != message)
                tray.ShowBalloonTip(4000, "Obra Zip", message, color == Error ? ToolTipIcon.Error : ToolTipIcon.Warning);
            lastStatus = message;
        }
        // NotifyIcon.Text is limited to 63 chars on .NET Framework, so the message is cut to 51 chars
        // plus the prefix and an ellipsis.
        tray.Text = message.Length > 52 ? "Obra Zip · " + message[..51] + "…" : "Obra Zip · " + message;
    }

    private void ShowError(string message)
    {
        SetStatus(message, Error);
        // When signed out, only the status line changes; the activity list belongs to a session.
        if (engine is null) return;
        AddActivity($"{DateTime.Now:t} · {message}");
        // The message goes to the top unless it is already there, and the list is trimmed to 25
        // items.
        if (issues.Items.Count == 0 || !Equals(issues.Items[0], message)) issues.Items.Insert(0, message);
        if (issues.Items.Count > 25) issues.Items.RemoveAt(issues.Items.Count - 1);
    }

    private void AddActivity(string item)
    {
        // Removing an equal entry first moves a repeated item to the front instead of duplicating
        // it; the 21st entry is dropped.
        recentActivity.Remove(item);
        recentActivity.Insert(0, item);
        if (recentActivity.Count > 20) recentActivity.RemoveAt(20);
    }

    private void ToggleConnected(bool connected)
    {
        loginPanel.Visible = !connected;
        syncPanel.Visible = connected;
        trayFolder.Enabled = connected;
        AcceptButton = connected ? syncButton : loginButton;
    }

    private void Disconnect()
    {
        // Ends the schedule, client and profile lock and clears the session's lists; local files
        // are left in place.
        StopSchedule();
        engine = null;
        api?.Dispose();
        api = null;
        profileLock?.Dispose();
        profileLock = null;
        ToggleConnected(false);
        recentActivity.Clear();
        activeIssues = [];
        issues.Items.Clear();
    }

    private void StopSchedule()
    {
        // Cancel, dispose and null it, so calling this again is harmless and LoginAsync's filter
        // sees no session.
        scheduledSync?.Cancel();
        scheduledSync?.Dispose();
        scheduledSync = null;
    }

    /// <summary>
    /// One line per project. Editors with a non-empty WriteFolders list get their upload folders
    /// listed; everyone else gets the read-only line.
    /// </summary>
    private void UpdateAccess(IReadOnlyList<SyncProject> projects) => accessLabel.Text = projects.Count == 0
        ? "Sua conta não tem acesso a pastas compartilhadas."
        : string.Join("\n", projects.Select(project => project.Role == "editor" && project.WriteFolders is { Count: > 0 }
            ? project.Name + " · Envio em " + string.Join(", ", project.WriteFolders) + ". Demais pastas para consulta."
            : project.Name + " · Consulta em todas as disciplinas."));

    private static UserSettings LoadSettings()
    {
        // A missing, unreadable or malformed file, or a JSON null, gives the defaults.
        try { return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(SettingsPath)) ?? UserSettings.Default; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { return UserSettings.Default; }
    }

    private static bool SaveSettings(UserSettings settings)
    {
        try
        {
            // Writing to a uniquely named temp file and moving it over settings.json means a
            // reader never sees a half-written file. AppData already exists here because
            // LoginAsync created the profile directory inside it.
            string temporary = Path.Combine(AppData, $"settings-{Guid.NewGuid():N}.tmp");
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings));
            File.Move(temporary, SettingsPath, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    }

    private sealed record UserSettings(string Server, string Email)
    {
        /// <summary>
        /// The default server is TalvoFenApi.LocalPreviewOrigin, with no e-mail.
        /// </summary>
        public static UserSettings Default { get; } = new(TalvoFenApi.LocalPreviewOrigin, "");
    }

    private sealed class PendingConnection(TalvoFenApi client) : IDisposable
    {
        private TalvoFenApi? connection = client;
        /// <summary>
        /// Non-null until TakeClient; after that, Dispose has nothing to release.
        /// </summary>
        public TalvoFenApi Client => connection!;
        public TalvoFenApi TakeClient() { TalvoFenApi client = Client; connection = null; return client; }
        public void Dispose() => connection?.Dispose();
    }

    private void OpenFolder()
    {
        if (profileFolder is null) return;
        // The folder is recreated if it has been deleted, before the shell opens it.
        try { Directory.CreateDirectory(profileFolder); Process.Start(new ProcessStartInfo(profileFolder) { UseShellExecute = true }); }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private void OpenWeb()
    {
        if (origin is null) return;
        // The leading slash makes "/arquivos/" replace any path that origin carries.
        try { Process.Start(new ProcessStartInfo(new Uri(origin, "/arquivos/").AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) { ShowError(ex.Message); }
    }

    private void ShowWindow()
    {
        Show();
        // Restores the window if it was minimized, as well as if it was hidden.
        WindowState = FormWindowState.Normal;
        Activate();
    }

    private void RequestExit()
    {
        exitRequested = true;
        StopSchedule();
        lifetime.Cancel();
        // While an action runs, closing is left to RunActionAsync's finally.
        if (!busy) Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The window's close button hides to the tray; exit requests and other close reasons go
        // ahead.
        if (!exitRequested && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
        }
        else base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Cancels the token before Disconnect so running calls stop, and disposes lifetime last,
        // after everything that used its token.
        lifetime.Cancel();
        Disconnect();
        tray.Dispose();
        trayMenu.Dispose();
        appIcon?.Dispose();
        brandLogo.Dispose();
        lifetime.Dispose();
        base.OnFormClosed(e);
    }

    private static void AddField(TableLayoutPanel grid, string text, TextBox field, int row)
    {
        var label = MakeLabel(text, 10, Ink, true); label.Anchor = AnchorStyles.Left;
        grid.Controls.Add(label, 0, row);
        // Anchored left and right, the field stretches to fill the second column.
        field.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        grid.Controls.Add(field, 1, row);
    }

    private static Label MakeLabel(string text, float size, Color color, bool bold = false) => new()
    { Text = text, AutoSize = true, ForeColor = color, Font = new Font("Segoe UI", size, bold ? FontStyle.Bold : FontStyle.Regular) };

    /// <summary>
    /// Primary buttons get a lime fill and border; the others are white with a grey border.
    /// </summary>
    private static Button MakeButton(string text, bool primary = false) => new()
    { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Height = 36, MinimumSize = new(0, 36), FlatStyle = FlatStyle.Flat, BackColor = primary ? Lime : Color.White, ForeColor = Ink, Anchor = AnchorStyles.Top | AnchorStyles.Left, Padding = new(8, 0, 8, 0), FlatAppearance = { BorderColor = primary ? Lime : Color.FromArgb(205, 213, 204) } };
}
