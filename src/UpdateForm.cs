/*
 * Shows the result of an update check as an icon and a message, together with the changelog. When
 * the reply offers a download, a button fetches the installer with a progress bar and starts it
 * through the shell. On Load the form shows the given reply, or checks at once, and then loads the
 * changelog. All network calls share one CancellationTokenSource that closing the form cancels,
 * and each continuation checks IsDisposed before touching controls. The caller reads
 * InstallerStarted and OpenSettingsRequested after ShowDialog returns.
 */
using System.Diagnostics;

namespace RollSmith;

/// <summary>Update window: the check result, the changelog, and download plus installer start.</summary>
internal sealed class UpdateForm : Form
{
    private readonly AppSettings _settings;
    private readonly CancellationTokenSource _cts = new();
    private readonly PictureBox _icon = new() { Size = new Size(32, 32), SizeMode = PictureBoxSizeMode.CenterImage, Margin = new Padding(0, 0, 10, 0) };
    private readonly Label _message = new() { AutoSize = true, MaximumSize = new Size(440, 0), UseMnemonic = false, Margin = new Padding(0, 6, 0, 6) };
    private readonly TextBox _changelog = new() { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    private readonly ProgressBar _bar = new() { Dock = DockStyle.Fill, Visible = false, Height = 16 };
    private readonly Button _download = new() { AutoSize = true, Visible = false };
    private readonly Button _check = new() { AutoSize = true };
    /// <summary>
    /// The last reply shown. DownloadAsync takes its Url, so the download always follows the newest
    /// check.
    /// </summary>
    private UpdateReply? _reply;

    /// <summary>An installer was started; the caller closes the program.</summary>
    public bool InstallerStarted { get; private set; }
    /// <summary>The user asked for the update settings.</summary>
    public bool OpenSettingsRequested { get; private set; }

    /// <param name="initial">The reply to show; null checks at once.</param>
    public UpdateForm(AppSettings settings, UpdateReply? initial)
    {
        _settings = settings;
        DialogButtons.Setup(this, Loc.T("upd.win.title"));
        ClientSize = new Size(500, 420);
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Five rows: message, changelog caption, changelog (which takes all spare height),
        // progress bar and settings link.
        foreach (var h in new[] { SizeType.AutoSize, SizeType.AutoSize, SizeType.Percent, SizeType.AutoSize, SizeType.AutoSize })
            table.RowStyles.Add(h == SizeType.Percent ? new RowStyle(h, 100) : new RowStyle(h));
        table.Controls.Add(_icon, 0, 0);
        table.Controls.Add(_message, 1, 0);
        var caption = new Label { Text = Loc.T("upd.win.changelog"), AutoSize = true, Margin = new Padding(0, 8, 0, 2) };
        table.Controls.Add(caption, 0, 1);
        table.SetColumnSpan(caption, 2);
        table.Controls.Add(_changelog, 0, 2);
        table.SetColumnSpan(_changelog, 2);
        table.Controls.Add(_bar, 0, 3);
        table.SetColumnSpan(_bar, 2);
        var link = new LinkLabel { Text = Loc.T("upd.win.settings"), AutoSize = true, Margin = new Padding(0, 8, 0, 0) };
        link.LinkClicked += (_, _) => { OpenSettingsRequested = true; Close(); };
        table.Controls.Add(link, 0, 4);
        table.SetColumnSpan(link, 2);
        Controls.Add(table);

        var row = DialogButtons.Row(this, null, cancel: false, okKey: "dlg.close");
        _download.Text = Loc.T("upd.win.download");
        _check.Text = Loc.T("upd.win.check");
        _download.Click += async (_, _) => await DownloadAsync();
        _check.Click += async (_, _) => await CheckAsync();
        row.Controls.Add(_download);
        row.Controls.Add(_check);
        Controls.Add(row);
        // Focus on Close, not in the changelog, which would select all of its text.
        ActiveControl = (Control)AcceptButton;

        // The changelog request starts only after the check has finished, so the two never run at
        // the same time.
        Load += async (_, _) =>
        {
            if (initial != null) ShowReply(initial);
            else await CheckAsync();
            await LoadChangelogAsync();
        };
        // Closing cancels pending requests. Their catch blocks then see IsCancellationRequested
        // and show nothing.
        FormClosing += (_, _) => _cts.Cancel();
    }

    private async Task CheckAsync()
    {
        SetBusy(true);
        ShowMessage(UpdateIcon.Info, Loc.T("upd.win.checking"));
        try
        {
            var reply = await UpdateClient.CheckAsync(_settings.UpdateBeta, _settings.UpdateAlpha, _cts.Token);
            // The form may have closed during the await; the reply is then dropped.
            if (!IsDisposed) ShowReply(reply);
        }
        // After closing, the cancelled request's failure is not shown anywhere.
        catch (Exception ex) { if (!_cts.IsCancellationRequested) ShowMessage(UpdateIcon.Error, ex.Message); }
        finally { SetBusy(false); }
    }

    private async Task LoadChangelogAsync()
    {
        _changelog.Text = Loc.T("upd.win.loading");
        try
        {
            var log = await UpdateClient.ChangelogAsync(_settings.UpdateBeta, _settings.UpdateAlpha, _cts.Token);
            // A multiline TextBox needs \r\n to break lines. Removing \r first keeps existing \r\n
            // pairs from becoming \r\r\n.
            if (!IsDisposed) _changelog.Text = log.Text.Replace("\r", "").Replace("\n", Environment.NewLine);
        }
        catch (Exception ex) { if (!_cts.IsCancellationRequested && !IsDisposed) _changelog.Text = ex.Message; }
    }

    private async Task DownloadAsync()
    {
        // Without a reply that carries a URL, there is nothing to fetch.
        if (_reply?.Url is not { } url) return;
        SetBusy(true);
        _bar.Value = 0;
        _bar.Visible = true;
        ShowMessage(UpdateIcon.Info, Loc.T("upd.win.downloading"));
        try
        {
            // Progress<int> reports on the UI thread it was created on, so the bar can be set
            // directly. Values are clamped because ProgressBar.Value throws outside 0–100.
            var progress = new Progress<int>(p => { if (!_bar.IsDisposed) _bar.Value = Math.Clamp(p, 0, 100); });
            string path = await UpdateClient.DownloadAsync(url, progress, _cts.Token);
            if (IsDisposed) return;
            // UseShellExecute lets Windows open the downloaded file by its type, including any
            // elevation prompt the installer asks for.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            DebugLog.Info("UPDATE", "Installer started: " + path);
            InstallerStarted = true;
            Close();
        }
        catch (Exception ex)
        {
            // Also covers a refused elevation prompt (Win32Exception from Process.Start).
            if (_cts.IsCancellationRequested || IsDisposed) return;
            ShowMessage(UpdateIcon.Error, ex.Message);
            _bar.Visible = false;
        }
        finally { SetBusy(false); }
    }

    private void ShowReply(UpdateReply reply)
    {
        _reply = reply;
        ShowMessage(reply.Icon, reply.Text);
        _download.Visible = reply.Kind == UpdateReplyKind.Download && reply.Url != null;
    }

    private void ShowMessage(UpdateIcon icon, string text)
    {
        if (IsDisposed) return;
        _message.Text = text;
        // ToBitmap makes a new bitmap on each call, so the previous one is disposed here and
        // Dispose frees the last one.
        _icon.Image?.Dispose();
        _icon.Image = (icon == UpdateIcon.Error ? SystemIcons.Error : SystemIcons.Information).ToBitmap();
    }

    private void SetBusy(bool busy)
    {
        if (IsDisposed) return;
        // Both buttons are disabled while busy, so a second check or download cannot start over
        // the first.
        _check.Enabled = _download.Enabled = !busy;
        UseWaitCursor = busy;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _cts.Dispose();
            _icon.Image?.Dispose();
        }
        base.Dispose(disposing);
    }
}
