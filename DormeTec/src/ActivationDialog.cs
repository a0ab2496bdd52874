/*
 * Dialogs for licence activation and for offering, downloading and starting an update.
 * ActivationForm shows the License state in its labels and runs Activate or Release through
 * Background. It redraws whenever License.Changed fires. UpdateFlow.Offer runs the update path in
 * order: UpdateOffer asks the user, DownloadForm fetches the installer in the background,
 * Updater.Verify checks the file, and the installer is started before the owner form closes. Most
 * failures after the offer is accepted are logged and shown in a ResultDialog; a user cancel is
 * only logged.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace DormeTec
{
    // Okno wpisania klucza: stan, rejestracja, zwolnienie stanowiska, dostep do panelu.
    class ActivationForm : SmallDialog
    {
        private readonly Label state;
        private readonly Label message;
        private readonly Label caption;
        private readonly TextBox key;
        private readonly Button activate;
        private readonly Button release;
        private readonly Button panel;
        private readonly Button retry;
        /// <summary>
        /// Set while an Activate or Release call is running. Send ignores clicks while it is set,
        /// and ShowState keeps the working message visible during that time.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Controls sit at fixed pixel positions in the 540 by 342 dialog. The account panel button
        /// starts hidden and appears only after a failed send.
        /// </summary>
        public ActivationForm() : base(L.T("lic_title"), 540, 342)
        {
            state = NewLabel("", 20, 18, 500, 44);
            state.Font = new Font("Segoe UI", 11f, FontStyle.Bold);

            caption = NewLabel("", 20, 66, 500, 20);
            key = new TextBox();
            key.Font = new Font("Consolas", 12f);
            key.MaxLength = 40;
            key.CharacterCasing = CharacterCasing.Upper;
            key.SetBounds(20, 88, 500, 28);
            Controls.Add(key);

            activate = NewButton(L.T("lic_do"), 20, 130, 160, true);
            Button buy = NewButton(L.T("lic_buy"), 190, 130, 160, false);
            panel = NewButton(L.T("lic_panel"), 360, 130, 160, false);
            panel.Visible = false;

            message = NewLabel("", 20, 176, 500, 52);
            NewLabel(L.T("lic_wm_info"), 20, 228, 500, 36).ForeColor = Color.FromArgb(110, 118, 125);

            release = NewButton(L.T("lic_release"), 20, 296, 190, false);
            retry = NewButton(L.T("lic_retry"), 220, 296, 140, false);
            LinkLabel account = new LinkLabel();
            account.Text = L.T("lic_account");
            account.AutoEllipsis = true;
            account.SetBounds(20, 270, 300, 18);
            Controls.Add(account);
            Button close = NewButton(L.T("close"), 410, 296, 110, false);

            activate.Click += (s, e) => Send(false);
            release.Click += (s, e) => Send(true);
            buy.Click += (s, e) => OpenUrl("https://shop.example/p/print-to-pdf");
            panel.Click += (s, e) => OpenUrl("https://licensing.vendor.example/account");
            account.LinkClicked += (s, e) => OpenUrl("https://licensing.vendor.example/account");
            // Retry leaves the text box alone. It shows the working message and asks License to
            // check again, and the outcome arrives through License.Changed. The next ShowState
            // clears the message, because busy is false.
            retry.Click += (s, e) => { Say(L.T("lic_msg_working"), false); License.Check(true); };

            close.DialogResult = DialogResult.Cancel;
            CancelButton = close;
            AcceptButton = activate;

            // ShowState is queued to the UI thread with BeginInvoke, whichever thread raises the
            // event. The handle check and the caught InvalidOperationException cover events that
            // arrive before the window exists or while it is being torn down.
            EventHandler changed = (s, e) =>
            {
                try
                {
                    if (IsHandleCreated && !IsDisposed) BeginInvoke((MethodInvoker)ShowState);
                }
                catch (InvalidOperationException) { }
            };
            License.Changed += changed;
            // Unsubscribing on close keeps the static event from holding this form or calling into
            // a disposed dialog.
            FormClosed += (s, e) => License.Changed -= changed;
            Shown += (s, e) => { ShowState(); key.Focus(); };
            ShowState();
        }

        private void ShowState()
        {
            LicStatus s = License.Current;
            string saved = License.SavedKey;
            caption.Text = saved == null
                ? L.T("lic_key")
                : L.T("lic_key") + "   " + L.T("lic_saved", License.Masked(saved));
            state.Text = License.Describe(s);
            state.ForeColor = s.Licensed || s.State == LicState.Unknown ? SettingsForm.Dark : Color.Firebrick;
            retry.Visible = !s.Licensed;
            // Removes the working text left by Retry once a state change arrives. It does nothing
            // during a send, whose completion writes its own message.
            if (message.Text == L.T("lic_msg_working") && !busy) message.Text = "";
        }

        private void Say(string text, bool error)
        {
            message.ForeColor = error ? Color.Firebrick : SettingsForm.Dark;
            message.Text = text;
        }

        /// <summary>
        /// An empty box falls back to the saved key, so the stored key can be released without
        /// retyping it. Only that case asks for confirmation, with No as the default. The buttons
        /// and the text box stay locked until the completion callback unlocks them and reports the
        /// outcome.
        /// </summary>
        private void Send(bool releasing)
        {
            if (busy) return;
            string raw = License.NormalizeKey(key.Text);
            // A typed key always wins over the saved one. fromSaved is true only when the
            // normalized entry is empty and a key is on record.
            bool fromSaved = raw.Length == 0 && License.SavedKey != null;
            if (fromSaved) raw = License.SavedKey;
            // The format check runs before any confirmation or server call.
            if (!License.IsKeyFormatValid(raw)) { Say(L.T("lic_err_bad_format"), true); return; }
            if (releasing && fromSaved
                && Msg.Show(this, L.T("lic_release_q", License.Masked(raw)), MessageBoxButtons.YesNo,
                    MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            busy = true;
            activate.Enabled = release.Enabled = false;
            key.ReadOnly = true;
            panel.Visible = false;
            Say(L.T("lic_msg_working"), false);
            Background(this, () => releasing ? License.Release(raw) : License.Activate(raw), (r, error) =>
            {
                busy = false;
                activate.Enabled = release.Enabled = true;
                key.ReadOnly = false;
                // ShowState runs first while busy is already false, so it wipes the working text.
                // The outcome written below then replaces it.
                ShowState();
                // The exception type and text go only to the log. The user sees the generic server
                // error.
                if (error != null) { License.Log("okno aktywacji: " + error.GetType().Name + " " + error.Message); Say(L.T("lic_err_server"), true); return; }
                if (r.Ok)
                {
                    // With the box empty after success, the next send uses the saved key, if there
                    // is one.
                    key.Clear();
                    message.ForeColor = Color.FromArgb(16, 124, 16);
                    message.Text = L.T(releasing ? "lic_msg_released" : "lic_msg_activated");
                }
                else
                {
                    Say(License.MessageFor(r), true);
                    // Only the SEAT_LIMIT code reveals the account button. Any other failure, and
                    // the start of each send, hides it.
                    panel.Visible = r.Code == "SEAT_LIMIT";
                }
            });
        }
    }

    // Pytanie o aktualizacje.
    class UpdateOffer : SmallDialog
    {
        /// <summary>
        /// Only presents the offer. Download closes it with Yes, and Later or Escape close it with
        /// Cancel. UpdateFlow.Offer acts on that result.
        /// </summary>
        public UpdateOffer(UpdateInfo info) : base(L.T("upd_title"), 540, 340)
        {
            // Example: 5242880 bytes shows 5.0 MB, with the decimal separator of the current
            // culture. A size of 0 or less shows a question mark.
            string size = info.Size > 0 ? (info.Size / 1048576.0).ToString("0.0") + " MB" : "?";
            Label head = NewLabel(L.T("upd_avail", info.Version), 20, 18, 500, 26);
            head.Font = new Font("Segoe UI", 12f, FontStyle.Bold);
            NewLabel(L.T("upd_current", Ver.Text) + "     " + L.T("upd_size", size), 20, 48, 500, 20);
            TextBox notes = NewReadOnlyBox(20, 76, 500, 150);
            // Existing CRLF pairs first become LF so they are not doubled. Then every LF becomes
            // CRLF, which the multiline TextBox needs to break lines.
            notes.Text = info.Notes.Replace("\r\n", "\n").Replace("\n", "\r\n");
            NewLabel(L.T(info.HasFile ? "upd_uac" : "upd_nofile"), 20, 234, 500, 48);
            Button go = NewButton(L.T("upd_download"), 290, 292, 110, true);
            go.DialogResult = DialogResult.Yes;
            Button later = NewButton(L.T("upd_later"), 410, 292, 110, false);
            later.DialogResult = DialogResult.Cancel;
            AcceptButton = go;
            CancelButton = later;
        }
    }

    // Pobieranie pliku instalatora z okienkiem postepu.
    class DownloadForm : SmallDialog
    {
        private readonly UpdateDownload job;
        /// <summary>
        /// Set by the background completion. A non-null path means success and also stops the close
        /// handler from cancelling the job.
        /// </summary>
        public string FilePath;
        public Exception Error;
        public bool Corrupt { get { return job.Corrupt; } }

        public DownloadForm(UpdateInfo info) : base(L.T("upd_title"), 540, 190)
        {
            job = new UpdateDownload();
            Label text = NewLabel(L.T("upd_downloading"), 20, 22, 500, 24);
            text.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
            ProgressBar bar = new ProgressBar();
            bar.Minimum = 0;
            bar.Maximum = 100;
            bar.SetBounds(20, 56, 500, 22);
            Controls.Add(bar);
            int shown = 0;
            // The download starts only after the window is shown, so the completion sets
            // DialogResult on a dialog that is already open.
            Shown += (s, e) => Background(this, () => job.Run(info, done =>
            {
                // Example: 2621440 of 5242880 bytes gives 50. Repeated values return early, so the
                // UI thread gets at most about 101 updates, however small the chunks are.
                // A size of 0 (none named) leaves the bar at 0.
                int percent = info.Size > 0 ? (int)Math.Min(100, done * 100 / info.Size) : 0;
                if (percent == shown) return;
                shown = percent;
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        bar.Value = percent;
                        text.Text = L.T("upd_dl_prog", (done / 1048576.0).ToString("0.0"), (info.Size / 1048576.0).ToString("0.0"));
                    });
                }
                catch (InvalidOperationException) { }
            }), (path, error) =>
            {
                FilePath = path;
                Error = error;
                // Setting DialogResult closes the modal dialog: OK with a file, Abort without one.
                // Cancel comes from the user closing the window.
                DialogResult = path != null ? DialogResult.OK : DialogResult.Abort;
            });
            // Closing before a file is ready cancels the job. The close that follows success comes
            // from the completion itself and is left alone.
            FormClosing += (s, e) => { if (FilePath == null) job.Cancel(); };
        }
    }

    static class UpdateFlow
    {
        public static void Offer(Form owner, UpdateInfo info)
        {
            using (UpdateOffer offer = new UpdateOffer(info))
            {
                if (offer.ShowDialog(owner) != DialogResult.Yes) return;
            }
            // When the update info has no file, the user is sent to the download page instead.
            if (!info.HasFile)
            {
                SmallDialog.OpenUrl("https://vendor.example/files/print-to-pdf/latest");
                return;
            }
            string path;
            using (DownloadForm download = new DownloadForm(info))
            {
                DialogResult result = download.ShowDialog(owner);
                path = download.FilePath;
                // Cancel means the user closed the progress window. It is logged only, with no
                // dialog.
                if (result == DialogResult.Cancel) { Updater.Log("pobieranie przerwane"); return; }
                if (path == null)
                {
                    // A failed download is reported as corrupt when the job flagged it. Otherwise
                    // the exception message, or an empty string, becomes the details.
                    if (download.Corrupt) Result(owner, false, L.T("upd_corrupt"), "");
                    else { string detail = download.Error == null ? "" : download.Error.Message; Updater.Log("blad pobierania: " + detail); Result(owner, false, L.T("upd_dlfail"), detail); }
                    return;
                }
            }
            try
            {
                // Verification runs after the download form is disposed. A file that fails it is
                // deleted before the report.
                if (!Updater.Verify(path, info))
                {
                    File.Delete(path);
                    Result(owner, false, L.T("upd_corrupt"), "");
                    return;
                }
                // UseShellExecute lets the shell handle any elevation request from the installer.
                // The /S /update arguments are passed through unchanged.
                ProcessStartInfo run = new ProcessStartInfo(path, "/S /update");
                run.UseShellExecute = true;
                Updater.Log("uruchamiam instalator " + info.Version);
                Process.Start(run);
                // The owner closes only after Process.Start returns without throwing.
                owner.Close();
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                // Native error 1223 gets its own log line and a dialog with no details. Every
                // other start failure shows the generic run failure with the exception message.
                if (ex.NativeErrorCode == 1223)
                {
                    Updater.Log("brak zgody administratora");
                    using (ResultDialog dialog = new ResultDialog(true, L.T("upd_uac_no"), "", true)) dialog.ShowDialog(owner);
                }
                else
                {
                    Updater.Log("nie mozna uruchomic: " + ex.Message);
                    Result(owner, false, L.T("upd_run_fail"), ex.Message);
                }
            }
            catch (Exception ex)
            {
                Updater.Log("nie mozna uruchomic: " + ex.Message);
                Result(owner, false, L.T("upd_run_fail"), ex.Message);
            }
        }

        public static void Result(Form owner, bool ok, string message, string details)
        {
            using (ResultDialog dialog = new ResultDialog(ok, message, details, false)) dialog.ShowDialog(owner);
        }
    }
}
