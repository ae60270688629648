/*
 * Connects the form to a Bluetooth LE label printer, prints labels or captures a dry run, and
 * handles settings, language, update checks and file association. The connection lives in
 * _transport and _printer. ConnectToAsync sets them and Disconnect clears them along with the
 * per-connection data (_roll, _devInfo, sounds, _rssi). UpdateUi runs after each change and always
 * ends in UpdateWatcher, which starts or stops the background watcher for the last printer. When
 * the watcher sees that printer, OnPrinterSeen decides on the UI thread whether to reconnect, show
 * a one-time notice or do nothing. Work from other threads reaches the form through
 * BeginInvokeSafe.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RollSmith
{
    sealed partial class MainForm : Form
    {
        // Fills the device list: the last used printer first, then likely printers, then named devices.
        void FillDevices()
        {
            // Each boolean key sorts descending, so true comes first: the last used address, then
            // names containing "D1" or "NIIMBOT" in any case, then any named device, then
            // alphabetical. Unnamed devices appear only while the checkbox is ticked.
            var list = _allDevices
                .Where(d => _chkUnnamed.Checked || d.Name.Length > 0)
                .OrderByDescending(d => d.Address == _s.LastAddress)
                .ThenByDescending(d => d.Name.Contains("D1", StringComparison.OrdinalIgnoreCase) || d.Name.Contains("NIIMBOT", StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(d => d.Name.Length > 0)
                .ThenBy(d => d.Name)
                .ToList();
            _cbDevices.Items.Clear();
            foreach (var d in list)
                _cbDevices.Items.Add(d);
            // The selection falls back from the last address to the first name containing "D1",
            // then to the first item. It stays unset only when the list is empty.
            int idx = list.FindIndex(d => d.Address == _s.LastAddress);
            if (idx < 0)
                idx = list.FindIndex(d => d.Name.Contains("D1", StringComparison.OrdinalIgnoreCase));
            if (idx < 0 && list.Count > 0)
                idx = 0;
            if (idx >= 0)
                _cbDevices.SelectedIndex = idx;
            // Refreshes the connect button, whose enabled state depends on the item count just
            // rebuilt.
            UpdateUi();
        }

        async Task ToggleConnectAsync()
        {
            // The flag is set before Disconnect because Disconnect ends in UpdateWatcher, which
            // reads it and must not restart watching after a manual disconnect.
            if (_transport != null)
            {
                _userDisconnected = true;
                Disconnect(Loc.T("status.disconnected"));
                return;
            }
            // A missing selection surfaces as an InvalidOperationException with a localized
            // message rather than a silent return.
            if (!(_cbDevices.SelectedItem is BtDevice dev))
                throw new InvalidOperationException(Loc.T("err.pickDevice"));
            // Clearing the flag lets the watcher run again after this connection later ends.
            _userDisconnected = false;
            await ConnectToAsync(dev);
        }

        async Task ConnectToAsync(BtDevice dev)
        {
            // With _autoAllowed false, OnPrinterSeen only shows a notice and does not reconnect.
            // _rangeNoticeShown is reset so that notice can appear once again. The watcher is
            // stopped so it cannot trigger a second connect during this one.
            _autoAllowed = false;
            _rangeNoticeShown = false;
            _watcher.Stop();
            string name = dev.Name.Length > 0 ? dev.Name : BtDevice.FormatAddress(dev.Address);
            SetStatus(Loc.T("status.connecting", name));

            BleTransport t = null;
            // Up to three attempts, each on a fresh transport. A failed one is disposed, then the
            // code waits 1.5 s and retries. The third failure rethrows the original exception to
            // the caller.
            for (int attempt = 1; attempt <= 3 && t == null; attempt++)
            {
                var candidate = new BleTransport(_s.Protocol);
                try
                {
                    await candidate.ConnectAsync(dev.Address);
                    t = candidate;
                }
                catch (Exception ex)
                {
                    candidate.Dispose();
                    if (attempt >= 3)
                        throw;
                    DebugLog.Info("CONNECT", $"Attempt {attempt} failed ({ex.Message}); retrying...");
                    SetStatus(Loc.T("status.attemptFailed", attempt));
                    await Task.Delay(1500);
                }
            }
            if (t == null)
                throw new InvalidOperationException(Loc.T("err.connectFailed"));

            // The handler captures this transport t so that OnTransportLost can ignore loss events
            // from an older, already replaced transport. It is marshalled to the UI thread.
            t.Disconnected += reason => BeginInvokeSafe(() => OnTransportLost(t, reason));
            _transport = t;
            _printer = new NiimbotPrinter(t, _s.Protocol);
            _connName = name;
            // The saved address and name drive auto-connect, the watcher and the device ordering
            // in FillDevices.
            _s.LastAddress = dev.Address;
            _s.LastName = dev.Name;
            _s.Save();
            SetStatus(Loc.T("status.connected", name));
            DebugLog.Info("CONNECT", $"Connected with {dev}");
            UpdateUi();

            try
            {
                // Reading the roll waits 400 ms first. A failure is only logged, so the connection
                // stays up even when the roll cannot be read.
                await Task.Delay(400);
                await RefreshRollCoreAsync(false);
            }
            catch (Exception ex)
            {
                DebugLog.Info("ROLL", "Reading the roll failed: " + ex.Message);
            }

            // As with the sounds below, values are kept only while the same printer is still connected.
            var printer = _printer;
            // Each later step compares the captured printer with _printer after its await and
            // drops its result if the connection changed or ended meanwhile.
            if (printer != null) _rssi = dev.Rssi;
            try
            {
                var info = await _printer.QueryInfoAsync(true);
                if (ReferenceEquals(printer, _printer)) _devInfo = info;
            }
            catch (Exception ex)
            {
                DebugLog.Info("INFO", "Reading device info failed: " + ex.Message);
            }
            UpdateDeviceUi();

            try
            {
                var p = _printer;
                if (p != null)
                {
                    var (connectSound, powerSound) = await p.QuerySoundsAsync();
                    if (p == _printer)
                    {
                        _sndConnect = connectSound;
                        _sndPower = powerSound;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog.Info("INFO", "Reading sound settings failed: " + ex.Message);
            }
            UpdateDeviceUi();
            // The signal refresh is started without awaiting it, so ConnectToAsync returns once
            // the information reads are done.
            _ = RefreshSignalAsync();
        }

        void OnTransportLost(IPrinterTransport t, string reason)
        {
            // A loss reported by a transport other than the current one is stale and must not tear
            // down a newer connection.
            if (t != _transport)
                return;
            Disconnect(Loc.T("status.lost"));
        }

        void Disconnect(string statusText)
        {
            // When already disconnected, only the watcher state is re-evaluated. This is the path
            // a manual toggle takes after a loss.
            if (_transport == null)
            {
                UpdateWatcher();
                return;
            }
            DebugLog.Info("CONNECT", "Disconnect: " + statusText);
            // The printer is disposed before the transport it was built on.
            _printer?.Dispose();
            _transport.Dispose();
            _printer = null;
            _transport = null;
            _connName = "";
            // Clearing every per-connection value keeps UpdateUi from showing roll, device or
            // signal data of a printer that is gone.
            _roll = null;
            _devInfo = null;
            _sndPower = null;
            _sndConnect = null;
            _rssi = null;
            SetStatus(statusText);
            UpdateUi();
        }

        string LastPrinterName()
        {
            // Falls back to the formatted address when no name was stored.
            return _s.LastName.Length > 0 ? _s.LastName : BtDevice.FormatAddress(_s.LastAddress);
        }

        // Watches for the last printer only while an automatic connection could follow.
        void UpdateWatcher()
        {
            // An address of 0 means no printer was ever saved. Watching also pauses while busy or
            // closing, and after a manual disconnect.
            bool wanted = _s.AutoConnect && _s.LastAddress != 0ul && _transport == null && !_userDisconnected && !_closing && !_busy;
            if (wanted && !_watcher.IsRunning)
                _watcher.Start(_s.LastAddress);
            else if (!wanted && _watcher.IsRunning)
                _watcher.Stop();
        }

        void OnPrinterSeen()
        {
            // Seen may be raised off the UI thread, so all state checks run inside the marshalled
            // action.
            BeginInvokeSafe(() =>
            {
                if (_transport != null || _busy || _closing || !_s.AutoConnect || _userDisconnected)
                    return;
                if (!_autoAllowed)
                {
                    if (!_rangeNoticeShown)
                    {
                        _rangeNoticeShown = true;
                        DebugLog.Info("CONNECT", "Printer in range again (no automatic reconnect after the first connection)");
                        SetStatus(Loc.T("status.printerInRange", LastPrinterName()));
                    }
                    return;
                }
                // Attempts are throttled to one per 20 s. For example, seen at 0 s starts a
                // connect, seen at 5 s is ignored and seen at 21 s may try again.
                if (DateTime.UtcNow < _nextAuto)
                    return;
                _nextAuto = DateTime.UtcNow.AddSeconds(20);
                DebugLog.Info("CONNECT", "Auto-connect: last printer seen");
                // Builds a device from the saved name and address with no signal value, and runs
                // the connect through Guard under the "act.connect" action key.
                _ = Guard(() => ConnectToAsync(new BtDevice(_s.LastName, _s.LastAddress, null)), "act.connect");
            });
        }

        async Task PrintAsync(bool dry)
        {
            // A dry run needs no connection. Clearing the override here means a retried count
            // cannot leak into a later print.
            if (!dry && _transport == null)
            {
                _copiesOverride = null; // a Retry that finds no connection leaves no count for the next print
                MessageBox.Show(this, Loc.T("msg.printNoConnection"), "RollSmith", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The rendered result is disposed at the end of the method. Its Sent bitmap is
            // therefore saved before then.
            using var r = LabelRenderer.Render(_doc, _s.Protocol, null);
            if (r.Errors.Count > 0)
            {
                MessageBox.Show(this, Loc.T("msg.fixFirst", string.Join(Environment.NewLine, r.Errors)), "RollSmith", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (r.Warning != null)
                DebugLog.Info("WARN", r.Warning);

            // A pending override count takes precedence over the copies box. It is cleared right
            // away so it applies to this one job only.
            var job = new PrintJob(r.Rows, r.WidthPx, _doc.Density, _s.Protocol.LabelType, _copiesOverride ?? (int)_numCopies.ShownValue());
            _copiesOverride = null;
            // The clear timer is stopped so the progress text is not wiped mid-print. It is
            // restarted once the job finishes.
            _clearTimer.Stop();
            SetProgress(0, Loc.T("prog.prepare"));
            // A Progress created on the UI thread runs its callback there. Missing Args become an
            // empty array for Loc.T.
            var progress = new Progress<PrintProgress>(pp => SetProgress(pp.Percent, Loc.T(pp.Key, pp.Args ?? Array.Empty<object>())));

            if (dry)
            {
                // Test run: keep the sent bitmap and the data stream instead of printing.
                string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                Directory.CreateDirectory(AppInfo.LogDir);
                string sentPath = Path.Combine(AppInfo.LogDir, "sent-" + stamp + ".png");
                r.Sent.Save(sentPath, ImageFormat.Png);
                DebugLog.Info("PRINT", "Sent bitmap saved: " + sentPath);
                // The capture transport records the bytes the normal printer code produces,
                // without any hardware.
                using (var t = new DryRunTransport())
                using (var p = new NiimbotPrinter(t, _s.Protocol))
                {
                    await p.PrintAsync(job, progress);
                    // Progress<T> posts its reports: the queued last one runs first, not over the status below.
                    await Task.Yield();
                    string capturePath = Path.Combine(AppInfo.LogDir, "dry-" + stamp + ".bin");
                    t.SaveCapture(capturePath);
                    DebugLog.Info("PRINT", "Dry print done; data stream saved: " + capturePath);
                    SetStatus(Loc.T("status.dryDone", capturePath));
                }
                _clearTimer.Start();
                return;
            }

            // The real path goes through RequirePrinter rather than _printer, so the current
            // connection is used at the moment printing starts.
            await RequirePrinter().PrintAsync(job, progress);
            await Task.Yield();   // as above: the posted progress reports first
            SetStatus(Loc.T("status.printed"));
            // The setting resets the copies box to 1 after each successful print.
            if (_s.ResetCopiesAfterPrint)
                _numCopies.Value = 1;
            _clearTimer.Start();

            // Read the roll again until the remaining count changes.
            try
            {
                // -1 stands for no known roll. The loop reads up to four times: after 600 ms, then
                // at 1 s intervals. It stops as soon as the count differs, for example 120 before
                // and 119 on the first read.
                int before = _roll?.Remaining ?? -1;
                await Task.Delay(600);
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    await RefreshRollCoreAsync(true);
                    if ((_roll?.Remaining ?? -1) != before)
                        break;
                    if (attempt < 3)
                        await Task.Delay(1000);
                }
            }
            catch (Exception ex)
            {
                DebugLog.Info("ROLL", "Reading the roll failed: " + ex.Message);
            }
        }

        void SetProgress(int percent, string text)
        {
            // The value is clamped to 0–100 for the progress bar. For example, 130 shows as 100%.
            int value = Math.Clamp(percent, 0, 100);
            _stBar.Value = value;
            _stPercent.Text = $"{value}%";
            _stStatus.Text = text;
        }

        void ShowPreview()
        {
            try
            {
                using var r = LabelRenderer.Render(_doc, _s.Protocol, null);
                // The info line shows the width in pixels and the row count, and appends any
                // render warning on a new line. Render errors land in the catch as a message box.
                using var dlg = new PreviewForm(r.Sent, Loc.T("preview.info", r.WidthPx, r.Rows.Length) + (r.Warning != null ? Environment.NewLine + r.Warning : ""));
                dlg.ShowDialog(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "RollSmith", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Sends a raw packet: the first hex byte is the command, the rest the data.
        async Task SendRawAsync()
        {
            string input = PromptForm.Ask(this, Loc.T("dlg.raw.title"), Loc.T("dlg.raw.label"), "");
            if (string.IsNullOrWhiteSpace(input))
                return;
            // Separators are space, comma, semicolon and dash, and each token parses as hex. For
            // example, "1A 02-FF" sends command 0x1A with data 02 FF. A non-hex token throws
            // FormatException from Convert.ToByte.
            byte[] bytes = input.Split(new[] { ' ', ',', ';', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => Convert.ToByte(x, 16))
                .ToArray();
            await RequirePrinter().SendRawAsync(bytes[0], bytes.Skip(1).ToArray());
            SetLogVisible(true);
        }

        void BuildLanguageMenu()
        {
            // Read the lang folders again, so a language file dropped there since the start is offered.
            Loc.Load();
            _miLang.DropDownItems.Clear();
            // The Auto entry is checked when the stored language equals Loc.Auto, ignoring case.
            var auto = new ToolStripMenuItem(Loc.T("menu.languageAuto")) { Checked = string.Equals(_s.Language, Loc.Auto, StringComparison.OrdinalIgnoreCase) };
            auto.Click += (_, _) => ChangeLanguage(Loc.Auto);
            _miLang.DropDownItems.Add(auto);
            _miLang.DropDownItems.Add(new ToolStripSeparator());
            foreach (var lang in Loc.Available())
            {
                // Each item's handler passes its own code, and the checkmark follows the stored
                // language, ignoring case.
                string code = lang.Code;
                var item = new ToolStripMenuItem(lang.Name) { Checked = string.Equals(_s.Language, code, StringComparison.OrdinalIgnoreCase) };
                item.Click += (_, _) => ChangeLanguage(code);
                _miLang.DropDownItems.Add(item);
            }
        }

        void ChangeLanguage(string code)
        {
            // The choice is saved before it is applied, so it persists even if ApplyLanguage
            // fails.
            _s.Language = code;
            _s.Save();
            Loc.SetLanguage(code);
            ApplyLanguage();
        }

        // Help topic of the tab page that holds the focused control.
        string ContextTopic()
        {
            // Walks up the parent chain from the focused control. The first TabPage found decides
            // the topic, and null means no page holds focus.
            for (Control c = ActiveControl; c != null; c = c.Parent)
            {
                if (c is TabPage page)
                    return TopicOfPage(page);
            }
            return null;
        }

        string TopicOfPage(TabPage page)
        {
            // Returns a fixed topic key per known page, or null for any other page.
            if (page == null) return null;
            if (page == _tpProps) return "eigenschappen";
            if (page == _tpLayers) return "lagen";
            if (page == _tpPrinter) return "printer";
            if (page == _tpTemplates) return "sjablonen";
            if (page == _tpLog) return "logboek";
            return null;
        }

        // Checks for updates a few times after start-up, until the server gives an answer.
        async void StartUpdateChecks()
        {
            try
            {
                // The delays add up: the first check runs at 15 s after start, the second at 120
                // s, the third at 600 s.
                foreach (int seconds in new[] { 15, 105, 480 })
                {
                    await Task.Delay(TimeSpan.FromSeconds(seconds));
                    // Each wait rechecks closing, disposal and the setting, so turning checks off
                    // stops the remaining attempts.
                    if (_closing || IsDisposed || !_s.CheckUpdatesOnStartup)
                        return;
                    var reply = await TryCheckUpdateAsync();
                    if (reply != null)
                    {
                        // Any real answer ends the series. Only a Download reply leads to a
                        // notice.
                        if (reply.Kind == UpdateReplyKind.Download)
                            await ShowUpdateNoticeAsync(reply);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugLog.Error("UPDATE", ex);
            }
        }

        async Task<UpdateReply> TryCheckUpdateAsync()
        {
            try
            {
                // Null means "no usable answer", whether the server reported an error or the call
                // threw. The startup series then tries again later.
                var reply = await UpdateClient.CheckAsync(_s.UpdateBeta, _s.UpdateAlpha, CancellationToken.None);
                if (reply.Icon == UpdateIcon.Error)
                {
                    DebugLog.Info("UPDATE", "Server reported: " + reply.Text);
                    return null;
                }
                return reply;
            }
            catch (Exception ex)
            {
                DebugLog.Info("UPDATE", "Check failed: " + ex.Message);
                return null;
            }
        }

        // Waits until the window is free (not busy, no dialog open, not minimized) before asking.
        async Task ShowUpdateNoticeAsync(UpdateReply reply)
        {
            while (!_closing && !IsDisposed)
            {
                // Polls every 3 s until the form is enabled, not busy, has no visible owned dialog
                // and is not minimized.
                bool free = Enabled && !_busy && OwnedForms.All(f => !f.Visible) && WindowState != FormWindowState.Minimized;
                if (free)
                    break;
                await Task.Delay(3000);
            }
            if (_closing || IsDisposed)
                return;
            // Only the first line of the reply is shown, with carriage returns removed. For
            // example, "A\r\nB" shows "A".
            string firstLine = reply.Text.Replace("\r", "").Split('\n')[0].Trim();
            if (MessageBox.Show(this, firstLine + "\n\n" + Loc.T("upd.notice.question"), Loc.T("upd.notice.title"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                ShowUpdateWindow(reply);
        }

        void ShowUpdateWindow(UpdateReply initial = null)
        {
            using var dlg = new UpdateForm(_s, initial);
            dlg.ShowDialog(this);
            // A started installer closes the main window at once.
            if (dlg.InstallerStarted)
            {
                Close();
                return;
            }
            if (dlg.OpenSettingsRequested)
                ShowSettings(5);
        }

        void ShowSettings(int startTab = 0)
        {
            using var dlg = new SettingsForm(_s, startTab, CurrentRollKey());
            var result = dlg.ShowDialog(this);
            // The installer is checked before the dialog result, so it closes the app even when
            // the dialog was cancelled.
            if (dlg.InstallerStarted)
            {
                Close();
                return;
            }
            if (result != DialogResult.OK)
                return;
            ApplySettings(dlg.Result);
            // The association is only touched when the wish differs from the registry state.
            // Recording the answer stops CheckFileAssociation from asking again.
            if (dlg.FileAssocWanted != FileAssoc.IsRegistered())
            {
                bool ok = dlg.FileAssocWanted ? FileAssoc.Register() : FileAssoc.Unregister();
                _s.FileAssocAsked = true;
                _s.Save();
                if (!ok)
                    MessageBox.Show(this, Loc.T("assoc.failed"), "RollSmith", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Asks once whether label files should open with this program; repairs a stale path.
        void CheckFileAssociation()
        {
            if (_closing || IsDisposed)
                return;
            if (FileAssoc.IsRegistered())
            {
                // When already registered, a path that needs updating is re-registered silently.
                if (FileAssoc.NeedsPathUpdate())
                    FileAssoc.Register();
                return;
            }
            if (_s.FileAssocAsked)
                return;
            // The flag is saved before the question, so it is asked once even if the dialog is
            // dismissed.
            _s.FileAssocAsked = true;
            _s.Save();
            if (MessageBox.Show(this, Loc.T("assoc.ask"), "RollSmith", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes
                && !FileAssoc.Register())
                MessageBox.Show(this, Loc.T("assoc.failed"), "RollSmith", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        void ApplySettings(AppSettings n)
        {
            // The change flags are computed before the new values overwrite _s, because afterwards
            // old and new would match.
            bool languageChanged = !string.Equals(n.Language, _s.Language, StringComparison.OrdinalIgnoreCase);
            _s.AutoConnect = n.AutoConnect;
            _s.ShowUnnamedDevices = n.ShowUnnamedDevices;
            _s.AutoAdaptRoll = n.AutoAdaptRoll;
            bool channelChanged = n.UpdateBeta != _s.UpdateBeta || n.UpdateAlpha != _s.UpdateAlpha;
            bool checksTurnedOn = n.CheckUpdatesOnStartup && !_s.CheckUpdatesOnStartup;
            _s.CheckUpdatesOnStartup = n.CheckUpdatesOnStartup;
            _s.UpdateBeta = n.UpdateBeta;
            _s.UpdateAlpha = n.UpdateAlpha;
            _s.ResetCopiesAfterPrint = n.ResetCopiesAfterPrint;
            _s.LogKeepCount = n.LogKeepCount;
            _s.LogKeepDays = n.LogKeepDays;
            DebugLog.Cleanup(_s.LogKeepCount, _s.LogKeepDays);
            _s.ShowGuides = n.ShowGuides;
            _s.SnapToGrid = n.SnapToGrid;
            _s.AutoFitBarcodeWidth = n.AutoFitBarcodeWidth;
            _s.OrientationOutside = n.OrientationOutside;
            _s.ShowTabProperties = n.ShowTabProperties;
            _s.ShowTabLayers = n.ShowTabLayers;
            _s.ShowTabPrinter = n.ShowTabPrinter;
            _s.ShowTabTemplates = n.ShowTabTemplates;
            _s.ShowLog = n.ShowLog;
            // Copy the protocol settings into the existing object, which the printer keeps using.
            foreach (var prop in typeof(ProtocolSettings).GetProperties())
                prop.SetValue(_s.Protocol, prop.GetValue(n.Protocol ?? new ProtocolSettings()));

            _chkAuto.Checked = _s.AutoConnect;
            _chkUnnamed.Checked = _s.ShowUnnamedDevices;
            _canvas.ShowGuides = _s.ShowGuides;
            _canvas.SnapToGrid = _s.SnapToGrid;
            ApplyLogVisibility();
            ApplyAdvancedMenu();
            ApplyTabs();
            // Save runs before the language change, which saves again with the new language.
            _s.Save();
            DebugLog.Info("SETTINGS", "Settings changed");
            if (languageChanged)
                ChangeLanguage(n.Language);
            _canvas.Refresh(true);
            UpdateUi();
            // A channel change with checks on triggers one immediate check. Checks newly turned on
            // start the delayed startup series instead. When both apply, only the immediate check
            // runs.
            if (channelChanged && n.CheckUpdatesOnStartup)
                _ = RecheckUpdatesAsync();
            else if (checksTurnedOn)
                StartUpdateChecks();
        }

        async Task RecheckUpdatesAsync()
        {
            try
            {
                var reply = await TryCheckUpdateAsync();
                if (reply != null && reply.Kind == UpdateReplyKind.Download)
                    await ShowUpdateNoticeAsync(reply);
            }
            catch (Exception ex)
            {
                DebugLog.Error("UPDATE", ex);
            }
        }

        void SetLogVisible(bool visible)
        {
            _s.ShowLog = visible;
            ApplyLogVisibility();
            UpdateUi();
        }

        void ApplyAdvancedMenu()
        {
            bool show = _s.Protocol.ShowAdvancedMenu;
            _advancedSep.Visible = show;
            _miDry.Visible = show;
            _miHeartbeat.Visible = show;
            _miRaw.Visible = show;
        }

        void ApplyLogVisibility()
        {
            ApplyTabs();
        }

        // Keeps the side panels and the log panel within sensible limits for the window size.
        void ClampPanels()
        {
            // _clamping blocks re-entry while the sizes below are being set. Without a handle
            // there is no layout to clamp.
            if (_clamping || !IsHandleCreated)
                return;
            _clamping = true;
            try
            {
                // Minimums scale with DPI: at 144 DPI the scale is 1.5, so a 200 px minimum
                // becomes 300 px. Math.Max keeps each maximum at least the minimum, because
                // Math.Clamp throws when min exceeds max. For example, a 400 px wide window gives
                // 200 for the right panel, raised to 300.
                float scale = DeviceDpi / 96f;
                int rightMax = Math.Max((int)(RightMinWidth * scale), (int)(ClientSize.Width * 0.5));
                _rightPanel.Width = Math.Clamp(_rightPanel.Width, (int)(RightMinWidth * scale), rightMax);
                int leftMax = Math.Max((int)(LeftMinWidth * scale), (int)(ClientSize.Width * 0.4));
                _leftPanel.Width = Math.Clamp(_leftPanel.Width, (int)(LeftMinWidth * scale), leftMax);
                int logMax = Math.Max((int)(LogMinHeight * scale), (int)(ClientSize.Height * 0.6));
                _logPanel.Height = Math.Clamp(_logPanel.Height, (int)(LogMinHeight * scale), logMax);
            }
            finally
            {
                _clamping = false;
            }
        }

        static void OpenLogFolder()
        {
            try
            {
                // The folder is created first so the opener always has a target. Errors are logged
                // instead of shown.
                Directory.CreateDirectory(AppInfo.LogDir);
                Process.Start(Docs.OpenerFor(AppInfo.LogDir));
            }
            catch (Exception ex)
            {
                DebugLog.Error("LOGDIR", ex);
            }
        }

        void UpdateUi()
        {
            bool connected = _transport != null;
            bool hasSelection = _canvas.Selected != null;
            _btnConnect.Text = Loc.T(connected ? "btn.disconnect" : "btn.connect");
            _miConnect.Text = _btnConnect.Text;
            // Connect works as Disconnect while connected. Otherwise it needs at least one listed
            // device.
            _btnConnect.Enabled = !_busy && (connected || _cbDevices.Items.Count > 0);
            _miConnect.Enabled = _btnConnect.Enabled;
            _btnScan.Enabled = !_busy && !connected;
            _miSearch.Enabled = _btnScan.Enabled;
            _cbDevices.Enabled = !_busy && !connected;
            // Printing stays available while busy only if the protocol allows parallel printing.
            _btnPrint.Enabled = !_busy || _s.Protocol.AllowParallelPrint;
            _miPrint.Enabled = _btnPrint.Enabled;
            _miDry.Enabled = !_busy;
            _miInfo.Enabled = !_busy && connected;
            _miHeartbeat.Enabled = !_busy && connected;
            _miRaw.Enabled = !_busy && connected;
            _btnRollRefresh.Enabled = !_busy && connected;
            _miRollRead.Enabled = _btnRollRefresh.Enabled;
            // Roll size needs roll data, which Disconnect clears.
            _btnRollSize.Enabled = !_busy && connected && _roll != null;
            _miRollSize.Enabled = _btnRollSize.Enabled;

            string state = connected ? Loc.T("state.connected", _connName) : Loc.T("state.disconnected");
            _lblConn.Text = state;
            _lblStateTab.Text = state;
            Color color = connected ? Color.ForestGreen : SystemColors.GrayText;
            _lblConn.ForeColor = color;
            _lblStateTab.ForeColor = color;

            _miUndo.Enabled = _undo.Count > 0;
            _miRedo.Enabled = _redo.Count > 0;
            _tbUndo.Enabled = _miUndo.Enabled;
            _tbRedo.Enabled = _miRedo.Enabled;
            foreach (ToolStripItem item in _needsSelection)
                item.Enabled = hasSelection;

            _miGuides.Checked = _s.ShowGuides;
            _miCenterH.Checked = _s.ShowCenterH;
            _miCenterV.Checked = _s.ShowCenterV;
            _miSnap.Checked = _s.SnapToGrid;
            _miLog.Checked = _s.ShowLog;
            _miTabProps.Checked = _s.ShowTabProperties;
            _miTabLayers.Checked = _s.ShowTabLayers;
            _miTabPrinter.Checked = _s.ShowTabPrinter;
            _miTabTemplates.Checked = _s.ShowTabTemplates;
            UpdateRollUi();
            UpdateDeviceUi();
            // Each UI refresh re-evaluates the watcher, so state changes anywhere start or stop
            // it.
            UpdateWatcher();
        }

        void SetStatus(string text)
        {
            // A call from another thread is re-posted to the UI thread and returns at once.
            if (InvokeRequired)
            {
                BeginInvokeSafe(() => SetStatus(text));
                return;
            }
            _stStatus.Text = text;
        }

        void BeginInvokeSafe(Action action)
        {
            // BeginInvoke needs a window handle. The check and the empty catch drop the call when
            // the form is gone or being torn down.
            if (IsDisposed || !IsHandleCreated)
                return;
            try
            {
                BeginInvoke(action);
            }
            catch
            {
            }
        }

        // Adds a log line; very long logs are cut back to their last part.
        void OnLogLine(string line)
        {
            if (IsDisposed)
                return;
            if (InvokeRequired)
            {
                BeginInvokeSafe(() => OnLogLine(line));
                return;
            }
            // Past 600,000 characters the box keeps only its last 300,000 before appending. For
            // example, 600,001 characters become 300,000.
            if (_txtLog.TextLength > 600000)
                _txtLog.Text = _txtLog.Text.Substring(_txtLog.TextLength - 300000);
            _txtLog.AppendText(line + Environment.NewLine);
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Removing before adding keeps a single subscription when the handle is created again.
            _watcher.Seen -= OnPrinterSeen;
            _watcher.Seen += OnPrinterSeen;
        }
    }
}
