/*
 * Provides a base form for small fixed-size dialogs and helpers for building them. The constructor
 * sets the title, font, DPI scaling, icon and fixed border and adds an orange strip across the
 * top. The helpers create labels, buttons, read-only text boxes and a folder-browse button at
 * absolute coordinates and add each to the form. Background runs a job on the thread pool and
 * hands its result or exception back on the owner control's UI thread.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace DormeTec
{
    internal class SmallDialog : Form
    {
        protected SmallDialog(string title, int width, int height)
        {
            Text = title;
            Font = new Font("Segoe UI", 9F);
            BackColor = Color.White;
            // Coordinates given to the helpers are in 96-DPI units and are scaled to the screen's
            // DPI.
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            ClientSize = new Size(width, height);
            Icon = Branding.AppIcon(32, 32);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;

            Panel accent = new Panel();
            accent.BackColor = SettingsForm.Orange;
            // The strip is 4 pixels high and as wide as the width passed in.
            accent.SetBounds(0, 0, width, 4);
            Controls.Add(accent);
        }

        protected Label NewLabel(string text, int x, int y, int w, int h)
        {
            Label l = new Label();
            // With mnemonics off, an ampersand in the text is shown as is.
            l.UseMnemonic = false;
            l.Text = text;
            l.ForeColor = SettingsForm.Dark;
            l.SetBounds(x, y, w, h);
            Controls.Add(l);
            return l;
        }

        protected Button NewButton(string text, int x, int y, int w, bool primary)
        {
            Button b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            b.BackColor = primary ? SettingsForm.Orange : Color.White;
            b.ForeColor = primary ? Color.White : SettingsForm.Dark;
            b.FlatAppearance.BorderColor = primary ? SettingsForm.Orange : Color.FromArgb(190, 196, 202);
            // Every button is 32 units high; only position and width vary.
            b.SetBounds(x, y, w, 32);
            Controls.Add(b);
            return b;
        }

        // Pole tylko do odczytu, wielowierszowe, z paskiem przewijania.
        protected TextBox NewReadOnlyBox(int x, int y, int w, int h)
        {
            TextBox box = new TextBox();
            box.Multiline = true;
            box.ReadOnly = true;
            box.ScrollBars = ScrollBars.Vertical;
            box.BackColor = Color.White;
            // Read-only boxes are left out of the tab order.
            box.TabStop = false;
            box.SetBounds(x, y, w, h);
            Controls.Add(box);
            return box;
        }

        // Przycisk wyboru folderu, ktory wpisuje wybrany folder w pole folder.
        protected Button NewBrowseButton(TextBox folder, int x, int y, int w)
        {
            Button browse = NewButton(L.T("browse"), x, y, w, false);
            browse.Click += delegate
            {
                using (FolderBrowserDialog pick = new FolderBrowserDialog())
                {
                    // Starts from the folder given by Names.ExistingFolder for the current text;
                    // cancelling leaves the text unchanged.
                    pick.SelectedPath = Names.ExistingFolder(folder.Text);
                    if (pick.ShowDialog(this) == DialogResult.OK) folder.Text = pick.SelectedPath;
                }
            };
            return browse;
        }

        public static void OpenUrl(string url)
        {
            // Process.Start opens the URL through the shell; a failure is only logged.
            try { Process.Start(url); }
            catch (Exception ex) { Util.Log(AgentContext.LogFile, "Otwieranie strony: " + ex.Message); }
        }

        // Zadanie w puli + wynik wracajacy na watek kontrolki: UI nie blokuje sie
        // na sieci, a callback ma prawo dotknac formularza.
        public static void Background<T>(Control owner, Func<T> work, Action<T, Exception> done)
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                T result = default(T);
                Exception error = null;
                // An exception from work is captured and passed to done instead of escaping on the
                // pool thread.
                try { result = work(); }
                catch (Exception ex) { error = ex; }
                try
                {
                    // If the owner has no handle yet or is disposed, done is never called.
                    if (owner.IsHandleCreated && !owner.IsDisposed)
                        owner.BeginInvoke((MethodInvoker)delegate
                        {
                            // Checked again on the UI thread because the form may close while the
                            // call is queued.
                            if (!owner.IsDisposed) done(result, error);
                        });
                }
                catch (InvalidOperationException)
                {
                    // okno zamknelo sie miedzy sprawdzeniem a Invoke
                }
            });
        }
    }
}
