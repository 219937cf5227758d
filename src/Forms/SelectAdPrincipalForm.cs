/*
 * Shows users and then groups in one details list and returns the chosen entry through Selected.
 * OK and a double-click both go through Commit, which warns on an empty selection and otherwise
 * sets Selected and closes with DialogResult.OK. Cancel closes with Cancel and leaves Selected
 * null.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PIVPN.WindowsManager.Models;

namespace PIVPN.WindowsManager.Forms
{
    /// <summary>
    /// Lists the users and groups of an AD test query; OK or a double-click sets Selected.
    /// </summary>
    public class SelectAdPrincipalForm : BaseForm
    {
        private ListView list;
        private Button btnOk;
        private Button btnCancel;

        public AdPrincipalInfo Selected { get; private set; }

        public SelectAdPrincipalForm(List<AdPrincipalInfo> users, List<AdPrincipalInfo> groups)
        {
            list = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                Location = new Point(12, 12),
                Size = new Size(660, 300),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right
            };
            list.Columns.Add("Type", 70);
            list.Columns.Add("Name", 160);
            list.Columns.Add("sAMAccountName", 130);
            list.Columns.Add("DN", 290);
            // Either list may be null and is then treated as empty.
            foreach (var p in users ?? new List<AdPrincipalInfo>())
                AddItem(p);
            foreach (var p in groups ?? new List<AdPrincipalInfo>())
                AddItem(p);
            list.DoubleClick += (s, e) => Commit();

            // OK carries no DialogResult, so it closes nothing by itself and leaves the decision
            // to Commit. With no AcceptButton set, Enter commits nothing.
            btnOk = new Button { Text = "OK", Location = new Point(516, 322), Width = 75, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
            btnOk.Click += (s, e) => Commit();
            btnCancel = new Button { Text = "Cancel", Location = new Point(597, 322), Width = 75, DialogResult = DialogResult.Cancel, Anchor = AnchorStyles.Bottom | AnchorStyles.Right };

            Text = "Select user or group";
            ClientSize = new Size(684, 356);
            StartPosition = FormStartPosition.CenterParent;
            CancelButton = btnCancel;
            Controls.AddRange(new Control[] { list, btnOk, btnCancel });
        }

        private void AddItem(AdPrincipalInfo p)
        {
            // The four texts follow the column order set in the constructor, and Tag keeps the
            // object itself for Commit.
            list.Items.Add(new ListViewItem(new[] { p.Type.ToString(), p.DisplayName, p.SamAccountName, p.Dn }) { Tag = p });
        }

        private void Commit()
        {
            if (list.SelectedItems.Count == 0)
            {
                MessageBox.Show("Select an item from the list.", "Selection", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Every item is added by AddItem, so Tag always holds an AdPrincipalInfo.
            Selected = (AdPrincipalInfo)list.SelectedItems[0].Tag;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
