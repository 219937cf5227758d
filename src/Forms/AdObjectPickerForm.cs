/*
 * Lets the user search Active Directory over LDAP for users or groups and pick one row. The chosen
 * entry is exposed through the Selected properties once the dialog closes with OK. A search reads
 * connection settings by reflection from a settings object of any type, builds an escaped LDAP
 * filter from the search box, runs a paged subtree search and fills the grid with one row per
 * entry. The grid's column names tie the search path to the commit path, which reads the current
 * row back out of those columns. Errors from the settings or from the query appear as message
 * boxes and do not close the dialog.
 */
using System;
using System.DirectoryServices.Protocols;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Windows.Forms;

namespace PIVPN.WindowsManager.Forms
{
    public class AdObjectPickerForm : BaseForm
    {
        /// <summary>
        /// Any object is accepted here. ResolveLdapSettings pulls its values by property name, so
        /// no particular settings type is needed at compile time.
        /// </summary>
        private readonly object _ldapSettings;
        /// <summary>
        /// Chooses between user and group in every place that differs: the captions, the filter,
        /// the grid's Type column and SelectedObjectClass.
        /// </summary>
        private readonly AdObjectType _type;

        private System.ComponentModel.IContainer components;
        private Label lblInfo;
        private TextBox txtSearch;
        private Button btnSearch;
        private Button btnShowConfig;
        private DataGridView grid;
        private Button btnOk;
        private Button btnCancel;

        /// <summary>
        /// Set only by CommitSelectionAndClose. They stay null when the dialog is cancelled or
        /// closed without a selection.
        /// </summary>
        public string SelectedDn { get; private set; }
        public string SelectedSamAccountName { get; private set; }
        public string SelectedDisplayName { get; private set; }
        public string SelectedObjectClass { get; private set; }

        public AdObjectPickerForm(object ldapSettings, AdObjectType type)
        {
            // A null settings object fails here, at construction, instead of on the first search.
            _ldapSettings = ldapSettings ?? throw new ArgumentNullException(nameof(ldapSettings));
            _type = type;

            // The caption lines below must follow this call, because the label exists only from
            // this point on. They replace its default text.
            InitializeComponent();

            lblInfo.Text = (_type == AdObjectType.User)
                ? "Search for an Active Directory user"
                : "Search for an Active Directory group";

            Text = (_type == AdObjectType.User)
                ? "AD user picker"
                : "AD group picker";
        }

        // ------------------------------------------------------------
        // DEBUG: Show LDAP settings currently used by this form
        // ------------------------------------------------------------
        private void btnShowConfig_Click(object sender, EventArgs e)
        {
            try
            {
                // The password is discarded, so the debug box shows the other connection values
                // but not the secret. Missing required settings throw inside the resolver and land
                // in the error box below.
                var (host, port, useSsl, baseDn, bindDn, _, timeoutSec) =
                    ResolveLdapSettings(_ldapSettings);

                MessageBox.Show(
                    $"Host:        {host}\n" +
                    $"Port:        {port}\n" +
                    $"Use SSL:     {useSsl}\n" +
                    $"Base DN:     {baseDn}\n" +
                    $"Bind user:   {bindDn}\n" +
                    $"Timeout sec: {timeoutSec}",
                    "LDAP settings (debug)",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Error reading LDAP settings:\n{ex.Message}",
                    "LDAP settings (error)",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        private void btnSearch_Click(object sender, EventArgs e)
        {
            try
            {
                SearchAdObjects();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error during Active Directory search:\n{ex.Message}",
                    "LDAP error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Enter KEY HANDLER
        /// </summary>
        private void txtSearch_KeyDown(object sender, KeyEventArgs e)
        {
            // SuppressKeyPress stops the Return key from being processed by the text box. The same
            // handler as the Search button then runs.
            if (e.KeyCode == Keys.Return)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                btnSearch_Click(sender, EventArgs.Empty);
            }
        }
        // ------------------------------------------------------------
        // SEARCH + POPULATE LIST (DataGridView)
        // ------------------------------------------------------------
        private void SearchAdObjects()
        {
            // Columns are recreated on every search. The names colDisplayName, colSam and colDn
            // are the keys CommitSelectionAndClose reads, so renaming one here breaks selection.
            // Because the grid is cleared first, a failed query leaves it empty.
            grid.Columns.Clear();
            grid.Rows.Clear();

            grid.Columns.Add("colType", "Type");
            grid.Columns.Add("colDisplayName", "Name");
            grid.Columns.Add("colSam", "sAMAccountName");
            grid.Columns.Add("colDn", "Distinguished Name");

            var ldap = ResolveLdapSettings(_ldapSettings);

            // An empty or whitespace search returns every object of the chosen type under the base
            // DN.
            var searchText = (txtSearch?.Text ?? string.Empty).Trim();
            string filter = BuildFilter(searchText);

            var results = QueryAd(ldap, filter);

            foreach (var item in results)
            {
                string type = (_type == AdObjectType.User) ? "User" : "Group";
                grid.Rows.Add(type, item.DisplayName, item.SamAccountName, item.DistinguishedName);
            }
        }

        private string BuildFilter(string searchText)
        {
            // The text is escaped before it goes between the wildcards, so stars or parentheses
            // typed by the user match literally. Example: a user search for ab(c yields
            // (&(objectCategory=person)(objectClass=user)(|(sAMAccountName=*ab\28c*)(displayName=*ab\28c*))).
            bool hasSearch = !string.IsNullOrWhiteSpace(searchText);
            string esc = hasSearch ? EscapeLdap(searchText.Trim()) : null;

            if (_type == AdObjectType.User)
            {
                if (!hasSearch)
                    return "(&(objectCategory=person)(objectClass=user))";

                return $"(&(objectCategory=person)(objectClass=user)(|(sAMAccountName=*{esc}*)(displayName=*{esc}*)))";
            }
            else
            {
                if (!hasSearch)
                    return "(objectCategory=group)";

                return $"(&(objectCategory=group)(|(cn=*{esc}*)(sAMAccountName=*{esc}*)(displayName=*{esc}*)))";
            }
        }

        // ------------------------------------------------------------
        // LDAP QUERY
        // ------------------------------------------------------------
        private System.Collections.Generic.List<AdResultItem> QueryAd(
            (string host, int port, bool useSsl, string baseDn, string bindDn, string bindPassword, int timeoutSec) ldap,
            string filter)
        {
            var results = new System.Collections.Generic.List<AdResultItem>();

            // The host is passed without the fully-qualified-name flag and on a
            // connection-oriented session rather than a connectionless one.
            var id = new LdapDirectoryIdentifier(ldap.host, ldap.port, false, false);
            var cred = new NetworkCredential(ldap.bindDn, ldap.bindPassword);

            // A simple bind takes the bind DN setting as it is: a DN, a UPN or DOMAIN\user.
            using (var conn = new LdapConnection(id, cred, AuthType.Basic))
            {
                // LDAP v3 and the SSL flag are applied before Bind. SecureSocketLayer chooses
                // between plain LDAP and LDAPS on the already resolved port.
                conn.SessionOptions.ProtocolVersion = 3;
                conn.SessionOptions.SecureSocketLayer = ldap.useSsl;
                // A timeout of zero or below falls back to 15 seconds. For example, TimeoutSec = 0
                // gives a 15-second limit.
                conn.Timeout = TimeSpan.FromSeconds(ldap.timeoutSec > 0 ? ldap.timeoutSec : 15);
                // A failed bind, such as wrong credentials or an unreachable host, throws here and
                // reaches the search button's error box.
                conn.Bind();

                // Only these three attributes are requested. GetAttr returns an empty string for
                // any of them that an entry lacks.
                var attrs = new[] { "distinguishedName", "sAMAccountName", "displayName" };
                var req = new SearchRequest(ldap.baseDn, filter, SearchScope.Subtree, attrs);
                // Paged, because the directory cuts an unpaged search off at its page limit. Not
                // critical, so a server without paging still answers in one response.
                var page = new PageResultRequestControl(500) { IsCritical = false };
                req.Controls.Add(page);

                do
                {
                    // Each pass sends the same request object. Only the cookie in its page control
                    // changes between passes.
                    var resp = (SearchResponse)conn.SendRequest(req);

                    foreach (SearchResultEntry entry in resp.Entries)
                    {
                        string dn = GetAttr(entry, "distinguishedName");
                        string sam = GetAttr(entry, "sAMAccountName");
                        string name = GetAttr(entry, "displayName");
                        // An entry with no display name falls back to its sAMAccountName, so the
                        // Name column is not left blank.
                        if (string.IsNullOrWhiteSpace(name))
                            name = sam;

                        results.Add(new AdResultItem
                        {
                            DistinguishedName = dn,
                            SamAccountName = sam,
                            DisplayName = name
                        });
                    }

                    // The server's cookie marks where the next page starts. An empty cookie, or a
                    // response with no paging control at all, ends the loop after this page.
                    page.Cookie = resp.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie;
                } while (page.Cookie != null && page.Cookie.Length > 0);
            }

            return results;
        }

        /// <summary>
        /// Reads only the first value of a multi-valued attribute. A missing or valueless attribute
        /// yields an empty string rather than null.
        /// </summary>
        private static string GetAttr(SearchResultEntry entry, string name)
        {
            if (!entry.Attributes.Contains(name) || entry.Attributes[name].Count == 0)
                return string.Empty;

            object v = entry.Attributes[name][0];
            return v?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Backslash is replaced first, so the backslashes that later replacements add are not
        /// escaped again. Example: a*b\ becomes a*b\5c and then a\2ab\5c. Null input returns an
        /// empty string.
        /// </summary>
        internal static string EscapeLdap(string value)
        {
            if (value == null) return string.Empty;
            return value
                .Replace("\\", "\\5c")
                .Replace("*", "\\2a")
                .Replace("(", "\\28")
                .Replace(")", "\\29")
                .Replace("\0", "\\00");
        }

        // ------------------------------------------------------------
        // LDAP SETTINGS RESOLVER
        // ------------------------------------------------------------
        private (string host, int port, bool useSsl, string baseDn, string bindDn, string bindPassword, int timeoutSec)
            ResolveLdapSettings(object ldap)
        {
            // For each setting, the first listed property name that yields a usable value wins. A
            // missing host, base DN, bind DN or password is rejected before any connection is
            // attempted.
            if (ldap == null) throw new ArgumentNullException(nameof(ldap));

            var t = ldap.GetType();

            string host = GetStringProp(t, ldap, "Url", "Host", "Server", "Hostname", "LdapHost");
            string baseDn = GetStringProp(t, ldap, "BaseDn", "BaseDN", "SearchBase");
            string bindDn = GetStringProp(t, ldap, "BindDn", "BindUser", "Username");
            string bindPassword = GetStringProp(t, ldap, "BindPassword", "Password");

            bool useSsl = GetBoolProp(t, ldap, "UseSsl", "UseSSL", "Ssl", "UseLdaps");
            int timeoutSec = GetIntProp(t, ldap, "TimeoutSec", "Timeout");

            if (string.IsNullOrWhiteSpace(host)) throw new InvalidOperationException("LDAP host not set.");
            if (string.IsNullOrWhiteSpace(baseDn)) throw new InvalidOperationException("LDAP Base DN not set.");
            if (string.IsNullOrWhiteSpace(bindDn)) throw new InvalidOperationException("LDAP Bind DN not set.");
            if (string.IsNullOrWhiteSpace(bindPassword)) throw new InvalidOperationException("LDAP bind password not set.");

            host = host.Trim();
            if (host.StartsWith("ldap://", StringComparison.OrdinalIgnoreCase)) host = host.Substring("ldap://".Length);
            if (host.StartsWith("ldaps://", StringComparison.OrdinalIgnoreCase)) host = host.Substring("ldaps://".Length);

            int port = GetIntProp(t, ldap, "Port", "LdapPort");
            // A missing or non-positive port defaults to 636 with SSL and 389 without it.
            if (port <= 0)
                port = useSsl ? 636 : 389;

            return (host, port, useSsl, baseDn.Trim(), bindDn.Trim(), bindPassword, timeoutSec);
        }

        /// <summary>
        /// Only string-typed properties count. A null, empty or whitespace value moves on to the
        /// next name, and the returned value is trimmed.
        /// </summary>
        private static string GetStringProp(Type t, object obj, params string[] names)
        {
            foreach (var n in names)
            {
                var p = t.GetProperty(n);
                if (p == null) continue;
                if (p.PropertyType != typeof(string)) continue;

                var v = p.GetValue(obj, null) as string;
                if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
            }
            return null;
        }

        /// <summary>
        /// The first int-typed property found returns its value as it is, even 0, and later names
        /// are not consulted. A string property counts only when it parses as an integer. If
        /// nothing is found the result is 0, which callers treat as unset.
        /// </summary>
        private static int GetIntProp(Type t, object obj, params string[] names)
        {
            foreach (var n in names)
            {
                var p = t.GetProperty(n);
                if (p == null) continue;

                if (p.PropertyType == typeof(int))
                    return (int)p.GetValue(obj);

                if (p.PropertyType == typeof(string) &&
                    int.TryParse(p.GetValue(obj) as string, out int v))
                    return v;
            }
            return 0;
        }

        /// <summary>
        /// Accepts a real bool, or the strings true/1/yes and false/0/no in any case. Any other
        /// string moves on to the next name, and if nothing matches the result is false.
        /// </summary>
        private static bool GetBoolProp(Type t, object obj, params string[] names)
        {
            foreach (var n in names)
            {
                var p = t.GetProperty(n);
                if (p == null) continue;

                if (p.PropertyType == typeof(bool))
                    return (bool)p.GetValue(obj);

                if (p.PropertyType == typeof(string))
                {
                    var s = (p.GetValue(obj) as string)?.Trim().ToLowerInvariant();
                    if (s == "true" || s == "1" || s == "yes") return true;
                    if (s == "false" || s == "0" || s == "no") return false;
                }
            }
            return false;
        }

        // ------------------------------------------------------------
        // OK / CANCEL
        // ------------------------------------------------------------
        private void btnOk_Click(object sender, EventArgs e)
        {
            CommitSelectionAndClose();
        }

        private void grid_CellDoubleClick(object sender, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for a double-click on the column header, which must not commit a
            // selection.
            if (e.RowIndex >= 0)
                CommitSelectionAndClose();
        }

        private void CommitSelectionAndClose()
        {
            // CurrentRow is null when the grid holds no rows, for instance before any search.
            if (grid.CurrentRow == null)
            {
                MessageBox.Show("Select an item from the list.", "Selection",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            SelectedDisplayName = grid.CurrentRow.Cells["colDisplayName"].Value?.ToString();
            SelectedSamAccountName = grid.CurrentRow.Cells["colSam"].Value?.ToString();
            SelectedDn = grid.CurrentRow.Cells["colDn"].Value?.ToString();

            SelectedObjectClass = (_type == AdObjectType.User) ? "user" : "group";

            // DialogResult OK is the signal a ShowDialog caller uses to decide whether to read the
            // Selected properties.
            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the search row, the grid and the OK/Cancel buttons. The grid is read-only with
        /// single full-row selection, so the current row is one whole entry. This method wires the
        /// double-click, key and click handlers.
        /// </summary>
        private void InitializeComponent()
        {
            lblInfo = new Label();
            txtSearch = new TextBox();
            btnSearch = new Button();
            btnShowConfig = new Button();
            grid = new DataGridView();
            btnOk = new Button();
            btnCancel = new Button();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            SuspendLayout();
            //
            // lblInfo
            //
            lblInfo.AutoSize = true;
            lblInfo.Location = new Point(12, 9);
            lblInfo.Name = "lblInfo";
            lblInfo.Size = new Size(143, 13);
            lblInfo.TabIndex = 0;
            lblInfo.Text = "Search Active Directory object";
            //
            // txtSearch
            //
            txtSearch.Location = new Point(15, 28);
            txtSearch.Name = "txtSearch";
            txtSearch.Size = new Size(260, 20);
            txtSearch.TabIndex = 1;
            txtSearch.KeyDown += new KeyEventHandler(txtSearch_KeyDown);
            //
            // btnShowConfig
            //
            btnShowConfig.Location = new Point(281, 26);
            btnShowConfig.Name = "btnShowConfig";
            btnShowConfig.Size = new Size(25, 23);
            btnShowConfig.TabIndex = 2;
            btnShowConfig.Text = "i";
            btnShowConfig.UseVisualStyleBackColor = true;
            btnShowConfig.Click += new EventHandler(btnShowConfig_Click);
            //
            // btnSearch
            //
            btnSearch.Location = new Point(312, 26);
            btnSearch.Name = "btnSearch";
            btnSearch.Size = new Size(75, 23);
            btnSearch.TabIndex = 3;
            btnSearch.Text = "Search";
            btnSearch.UseVisualStyleBackColor = true;
            btnSearch.Click += new EventHandler(btnSearch_Click);
            //
            // grid
            //
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.AllowUserToResizeRows = false;
            grid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            grid.Location = new Point(15, 60);
            grid.MultiSelect = false;
            grid.Name = "grid";
            grid.ReadOnly = true;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.Size = new Size(560, 260);
            grid.TabIndex = 4;
            grid.CellDoubleClick += new DataGridViewCellEventHandler(grid_CellDoubleClick);
            //
            // btnOk
            //
            btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnOk.Location = new Point(419, 332);
            btnOk.Name = "btnOk";
            btnOk.Size = new Size(75, 27);
            btnOk.TabIndex = 5;
            btnOk.Text = "OK";
            btnOk.UseVisualStyleBackColor = true;
            btnOk.Click += new EventHandler(btnOk_Click);
            //
            // btnCancel
            //
            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.Location = new Point(500, 332);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(75, 27);
            btnCancel.TabIndex = 6;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += new EventHandler(btnCancel_Click);
            //
            // AdObjectPickerForm
            //
            ClientSize = new Size(587, 371);
            Controls.Add(btnCancel);
            Controls.Add(btnOk);
            Controls.Add(grid);
            Controls.Add(btnSearch);
            Controls.Add(btnShowConfig);
            Controls.Add(txtSearch);
            Controls.Add(lblInfo);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            Name = "AdObjectPickerForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "AD Object Picker";
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }

    /// <summary>
    /// Carries one search hit from QueryAd to the grid. DisplayName already holds the
    /// sAMAccountName fallback when the entry had no display name.
    /// </summary>
    internal class AdResultItem
    {
        public string DistinguishedName { get; set; }
        public string SamAccountName { get; set; }
        public string DisplayName { get; set; }
    }
}
