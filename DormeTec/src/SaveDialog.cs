using System.Collections.Generic;
using System.Windows.Forms;

namespace DormeTec
{
    // Pytanie o folder zapisu, gdy zapis automatyczny jest wylaczony.
    internal class SaveDialog : SmallDialog
    {
        private readonly TextBox folder;

        public SaveDialog(string pattern, List<string> names, NameContext ctx) : base(L.T("save_title"), 540, 330)
        {
            NewLabel(L.T("save_files", names.Count), 20, 18, 500, 20);
            ListBox list = new ListBox();
            list.IntegralHeight = false;
            foreach (string name in names) list.Items.Add(name);
            list.SetBounds(20, 42, 500, 150);
            Controls.Add(list);
            NewLabel(L.T("save_folder"), 20, 204, 500, 20);
            folder = new TextBox();
            folder.Text = Names.Folder(pattern, ctx);
            folder.SetBounds(20, 226, 390, 24);
            Controls.Add(folder);
            NewBrowseButton(folder, 420, 222, 100);
            Button ok = NewButton(L.T("save"), 290, 282, 110, true);
            ok.Click += delegate
            {
                if (folder.Text.Trim().Length == 0) { Msg.Show(this, L.T("folder_empty")); return; }
                DialogResult = DialogResult.OK;
            };
            Button cancel = NewButton(L.T("cancel"), 410, 282, 110, false);
            cancel.DialogResult = DialogResult.Cancel;
            AcceptButton = ok;
            CancelButton = cancel;
        }

        public string Folder { get { return folder.Text.Trim(); } }
    }
}
