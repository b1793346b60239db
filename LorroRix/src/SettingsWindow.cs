/*
 * Builds a fixed-size dialog in code, placing each control at 96-DPI coordinates multiplied by the
 * screen's scale factor. The constructor reads the event folders in one EventFolders visit and
 * fills the list in order of store name, then key. OnOkClicked writes the check states back by
 * index in a second visit and then calls Store. Both visits depend on keys and the list items
 * staying in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LansaTia;
using LorroRix.Properties;
using AddinProtocol = JalvaLin.AddinProtocol;

namespace LorroRix
{
    /// <summary>
    /// "Show all..." dialog: every event folder with its sync check box, and "Sync new
    /// calendars". OK stores the choices through EventFolders; Cancel leaves them.
    /// </summary>
    public class SettingsWindow : Form
    {
        private CheckedListBox foldersList;
        private CheckBox syncNewBox;
        private Button okButton;
        private Button cancelButton;
        /// <summary>
        /// keys[i] is the EventFolders key of list item i. OnOkClicked relies on this to map each
        /// check box back to its folder.
        /// </summary>
        private List<string> keys = new List<string>();
        /// <summary>
        /// This is DpiX / 96. At 144 DPI it is 1.5, so Util.Scale(440, 1.5) makes the list 660
        /// pixels wide.
        /// </summary>
        private float scaleFactor;

        /// <summary>
        /// Owner window given by its handle, for ShowDialog.
        /// </summary>
        public class SimpleWindow : IWin32Window
        {
            public IntPtr Handle { get; set; }
        }

        public SettingsWindow()
        {
            scaleFactor = Util.GetScaleFactor(this);

            foldersList = new CheckedListBox();
            foldersList.Left = Util.Scale(12, scaleFactor);
            foldersList.Top = Util.Scale(12, scaleFactor);
            foldersList.Width = Util.Scale(440, scaleFactor);
            foldersList.Height = Util.Scale(260, scaleFactor);
            foldersList.CheckOnClick = true;

            syncNewBox = new CheckBox();
            syncNewBox.Text = "Sync new calendars";
            syncNewBox.Left = Util.Scale(12, scaleFactor);
            syncNewBox.Top = Util.Scale(282, scaleFactor);
            syncNewBox.Width = Util.Scale(250, scaleFactor);

            okButton = new Button();
            okButton.Text = "OK";
            okButton.Left = Util.Scale(266, scaleFactor);
            okButton.Top = Util.Scale(312, scaleFactor);
            okButton.Width = Util.Scale(90, scaleFactor);
            okButton.Height = Util.Scale(30, scaleFactor);
            okButton.Click += new EventHandler(OnOkClicked);

            cancelButton = new Button();
            cancelButton.Text = "Cancel";
            cancelButton.Left = Util.Scale(362, scaleFactor);
            cancelButton.Top = Util.Scale(312, scaleFactor);
            cancelButton.Width = Util.Scale(90, scaleFactor);
            cancelButton.Height = Util.Scale(30, scaleFactor);
            // Cancel only sets a DialogResult, so clicking it closes a modal dialog without
            // touching the settings.
            cancelButton.DialogResult = DialogResult.Cancel;

            EventFolders.Visit(delegate (AddinProtocol.SettingsData settings)
            {
                // The label falls back to the folder's Name when DisplayPath is null, for example
                // "Mailbox - Calendar". Each item starts checked according to IsSynced.
                foreach (var entry in settings.EventFolders.OrderBy(e => e.Value.StoreName).ThenBy(e => e.Key))
                {
                    keys.Add(entry.Key);
                    foldersList.Items.Add(entry.Value.StoreName + " - " + (entry.Value.DisplayPath ?? entry.Value.Name), entry.Value.IsSynced);
                }
                syncNewBox.Checked = settings.SyncNewEventFolders;
            });

            Controls.Add(foldersList);
            Controls.Add(syncNewBox);
            Controls.Add(okButton);
            Controls.Add(cancelButton);

            // Enter runs OnOkClicked through the OK button, and Esc acts as Cancel.
            this.AcceptButton = okButton;
            this.CancelButton = cancelButton;
            this.Width = Util.Scale(480, scaleFactor);
            this.Height = Util.Scale(390, scaleFactor);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Icon = Resources.talrira_oi;
            this.Text = "Calendar sync";
        }

        protected void OnOkClicked(Object sender, EventArgs e)
        {
            EventFolders.Visit(delegate (AddinProtocol.SettingsData settings)
            {
                for (int i = 0; i < keys.Count; ++i)
                {
                    // Item i's check state goes to the folder whose key was recorded at position i
                    // when the list was filled.
                    settings.EventFolders[keys[i]].IsSynced = foldersList.GetItemChecked(i);
                }
                settings.SyncNewEventFolders = syncNewBox.Checked;
            });
            // Store is called only after the visit that changed the settings has returned.
            EventFolders.Store();
            // DialogResult OK tells the caller of ShowDialog that the choices were saved.
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
