using System;
using System.Drawing;
using System.Windows.Forms;

namespace DormeTec
{
    // Okno ustawien: wszystkie ustawienia uzytkownika, jezyk, papier, licencja i aktualizacje.
    internal class SettingsForm : SmallDialog
    {
        public static readonly Color Dark = Color.FromArgb(33, 41, 48);
        public static readonly Color Orange = Color.FromArgb(236, 102, 8);

        // Numery formatow papieru DEVMODE: bez zmian, A4, A3, A5, Letter, Legal.
        static readonly int[] Papers = { 0, 9, 8, 11, 1, 5 };

        internal readonly LanguageBox language = new LanguageBox();
        internal readonly TextBox folder = new TextBox();
        internal readonly CheckBox ask = new CheckBox();
        internal readonly TextBox nameSingle = new TextBox();
        internal readonly TextBox nameMulti = new TextBox();
        internal readonly NumericUpDown nextId = new NumericUpDown();
        internal readonly CheckBox useContent = new CheckBox();
        internal readonly TextBox searchText = new TextBox();
        internal readonly CheckBox takeLine = new CheckBox();
        internal readonly TextBox contentName = new TextBox();
        internal readonly NumericUpDown bold = new NumericUpDown();
        internal readonly NumericUpDown batchWait = new NumericUpDown();
        internal readonly CheckBox notify = new CheckBox();
        internal readonly ComboBox paper = new ComboBox();
        internal readonly Button save;
        readonly Label licence;
        int row = 100;

        public SettingsForm() : base("PRINT-PDF-RemoteAdmin.pl " + Ver.Text, 640, 740)
        {
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            TitleText title = new TitleText();
            title.SetBounds(20, 18, 600, 44);
            Controls.Add(title);

            Settings s = Settings.Load();
            language.SelectedItem = s.Language;
            Row("set_language", language, 280);
            folder.Text = s.Folder;
            Row("set_folder", folder, 280);
            NewBrowseButton(folder, 520, row - 36, 100);
            Check(ask, "set_ask", !s.AutoSave);
            nameSingle.Text = s.NameSingle;
            Row("set_name_single", nameSingle, 390);
            nameMulti.Text = s.NameMulti;
            Row("set_name_multi", nameMulti, 390);
            NewLabel(L.T("set_tokens"), 230, row - 6, 390, 48).ForeColor = Color.FromArgb(110, 118, 125);
            row += 44;
            Number(nextId, "set_next_id", 1, 99999999, s.NextId);
            Check(useContent, "set_content", s.UseMrn);
            searchText.Text = s.SearchText;
            Row("set_search", searchText, 390);
            Check(takeLine, "set_take_line", s.TakeLine);
            contentName.Text = s.ContentName;
            Row("set_content_name", contentName, 390);
            Number(bold, "set_bold", 0, 5, s.Bold);
            Number(batchWait, "set_batch_wait", 0, 600, s.BatchWait);
            Check(notify, "set_notify", s.Notify);
            paper.DropDownStyle = ComboBoxStyle.DropDownList;
            paper.Items.AddRange(new object[] { L.T("paper_unchanged"), "A4", "A3", "A5", "Letter", "Legal" });
            paper.SelectedIndex = Math.Max(0, Array.IndexOf(Papers, s.PaperSize));
            Row("set_paper", paper, 200);

            licence = NewLabel("", 20, row + 6, 440, 36);
            Button activation = NewButton(L.T("set_licence"), 470, row, 150, false);
            activation.Click += delegate { using (ActivationForm form = new ActivationForm()) form.ShowDialog(this); };
            EventHandler changed = (o, e) =>
            {
                try { if (IsHandleCreated && !IsDisposed) BeginInvoke((MethodInvoker)ShowLicence); }
                catch (InvalidOperationException) { }
            };
            License.Changed += changed;
            FormClosed += (o, e) => License.Changed -= changed;
            ShowLicence();

            Button update = NewButton(L.T("set_update"), 20, 688, 200, false);
            update.Click += delegate { CheckUpdate(update); };
            save = NewButton(L.T("save"), 390, 688, 110, true);
            save.Click += delegate { if (SaveSettings()) Close(); };
            Button cancel = NewButton(L.T("cancel"), 510, 688, 110, false);
            cancel.Click += delegate { Close(); };
            AcceptButton = save;
            CancelButton = cancel;
        }

        void Row(string key, Control control, int width)
        {
            NewLabel(L.T(key), 20, row + 3, 200, 22);
            control.SetBounds(230, row, width, 24);
            Controls.Add(control);
            row += 32;
        }

        void Check(CheckBox box, string key, bool value)
        {
            box.Text = L.T(key);
            box.Checked = value;
            box.ForeColor = Dark;
            box.SetBounds(230, row, 390, 24);
            Controls.Add(box);
            row += 30;
        }

        void Number(NumericUpDown box, string key, int min, int max, int value)
        {
            box.Minimum = min;
            box.Maximum = max;
            box.Value = Math.Max(min, Math.Min(max, value));
            Row(key, box, 120);
        }

        void ShowLicence()
        {
            LicStatus s = License.Current;
            licence.Text = License.Describe(s);
            licence.ForeColor = s.Licensed || s.State == LicState.Unknown ? Dark : Color.Firebrick;
        }

        // Zapis ustawien; pusty folder albo wzor nazwy jest odrzucany i nic sie nie zapisuje.
        bool SaveSettings()
        {
            if (folder.Text.Trim().Length == 0) { Msg.Show(this, L.T("folder_empty")); return false; }
            if (nameSingle.Text.Trim().Length == 0 || nameMulti.Text.Trim().Length == 0 || contentName.Text.Trim().Length == 0)
            {
                Msg.Show(this, L.T("set_name_empty"));
                return false;
            }
            Settings s = Settings.Load();
            s.Language = language.Code;
            s.Folder = folder.Text.Trim();
            s.AutoSave = !ask.Checked;
            s.NameSingle = nameSingle.Text.Trim();
            s.NameMulti = nameMulti.Text.Trim();
            s.NextId = (int)nextId.Value;
            s.UseMrn = useContent.Checked;
            s.SearchText = searchText.Text.Trim();
            s.TakeLine = takeLine.Checked;
            s.ContentName = contentName.Text.Trim();
            s.Bold = (int)bold.Value;
            s.BatchWait = (int)batchWait.Value;
            s.Notify = notify.Checked;
            s.PaperSize = Papers[Math.Max(0, paper.SelectedIndex)];
            try { s.Save(); }
            catch (Exception ex) { Msg.Show(this, L.T("save_error", ex.Message)); return false; }
            L.Use(s.Language);
            try { Presets.Create(s.Folder, true); }
            catch (Exception ex) { Msg.Show(this, L.T("set_folder_error", ex.Message)); }
            try { Paper.Apply(s.PaperSize, false); }
            catch (Exception ex) { Msg.Show(this, L.T("set_paper_error", ex.Message)); }
            return true;
        }

        void CheckUpdate(Button update)
        {
            update.Enabled = false;
            Background(this, () => Updater.Check(), (info, error) =>
            {
                update.Enabled = true;
                if (error != null)
                {
                    Updater.Log("blad sprawdzenia: " + error.Message);
                    UpdateFlow.Result(this, false, L.T("upd_check_fail"), error.Message);
                }
                else if (info == null)
                    using (ResultDialog dialog = new ResultDialog(true, L.T("upd_none", Ver.Text), "", true)) dialog.ShowDialog(this);
                else UpdateFlow.Offer(this, info);
            });
        }
    }
}
