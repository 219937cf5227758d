/*
 * Drives the Active Directory features end to end against a live directory reached over LDAP:
 * registering an admin through RegistrationForm, logging in through LoginForm, binding and
 * querying through LdapService, and searching with AdObjectPickerForm. The constructor empties the
 * profile store before each test, so a later TryGetAnyProfile finds only the profile that test
 * created. Forms are driven through TestEnv's reflection helpers. Modal dialogs are answered by
 * timers registered with WhenShown before the call that opens them.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using PIVPN.WindowsManager.Forms;
using PIVPN.WindowsManager.Models;
using PIVPN.WindowsManager.Services;
using PIVPN.WindowsManager.Utils;
using Xunit;

namespace PIVPN.WindowsManager.Tests
{
    /// <summary>
    /// The LDAP jobs against the Samba AD stand-in (stubs/ad/start.sh): AD registration, AD login
    /// and the export wizard's pickers.
    /// </summary>
    public class LdapJobsTests
    {
        private const string Url = "ldap://127.0.0.1";
        private const string BaseDn = "DC=example,DC=local";
        /// <summary>
        /// AdminPassword binds as the directory administrator; UserPassword is the password the
        /// tests expect to work for both alice and bob.
        /// </summary>
        private const string AdminPassword = "Adm1n!Pass2026";
        private const string UserPassword = "Passw0rd!2026";
        private const string VpnUsersDn = "CN=VPNUsers,CN=Users,DC=example,DC=local";
        private const string AliceDn = "CN=Alice Smith,CN=Users,DC=example,DC=local";

        public LdapJobsTests()
        {
            // xUnit builds a new instance for every test, so this reset runs before each one and
            // clears profiles and settings left behind by the previous test.
            TestEnv.Reset();
        }

        private static string SaveAdProfile(string owner)
        {
            // Saves the profile directly, without the registration form; callers pass owners such
            // as "Group:" plus a DN, or "User:" plus an account name or a DN.
            var profile = new Profile { ProfileId = Guid.NewGuid().ToString("N"), DisplayName = "Administrator", Identity = IdentityType.ActiveDirectory, Role = Role.Admin, OwnerUserOrGroup = owner };
            var pm = new ProfileManager();
            pm.SaveProfile(profile);
            // The bind name here is the user-principal form, which is also the form the first test
            // expects registration to store.
            pm.SaveLdap(profile.ProfileId, new LdapConfig { Url = Url, BaseDn = BaseDn, BindDn = "Administrator@example.local", BindPassword = AdminPassword });
            return profile.ProfileId;
        }

        /// <summary>Runs "Test AD Query" with the filter, picks the principal and saves; returns how many were listed.</summary>
        private static int RegisterAd(string filter, string pick)
        {
            int listed = 0;
            using (var reg = new RegistrationForm())
            {
                TestEnv.Field<RadioButton>(reg, "rbAd").Checked = true;
                TestEnv.Field<TextBox>(reg, "txtLdapUrl").Text = Url;
                TestEnv.Field<TextBox>(reg, "txtBaseDn").Text = BaseDn;
                TestEnv.Field<TextBox>(reg, "txtBind").Text = "Administrator";
                TestEnv.Field<TextBox>(reg, "txtBindPwd").Text = AdminPassword;
                TestEnv.Field<TextBox>(reg, "txtFilter").Text = filter;
                // The answer must be queued before btnTest_Click, because the picker opens modally
                // inside that call and only the dialog's own message loop can fire the timer;
                // listed records the item count before anything is picked.
                TestEnv.WhenShown<SelectAdPrincipalForm>(dlg =>
                {
                    var list = dlg.Controls.OfType<ListView>().Single();
                    listed = list.Items.Count;
                    list.Items.Cast<ListViewItem>().Single(i => ((AdPrincipalInfo)i.Tag).SamAccountName == pick).Selected = true;
                    // Queued before OK is clicked, so a message box that appears after the pick is
                    // closed too.
                    TestEnv.DismissMessageBox();
                    dlg.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
                });
                // Call unwraps TargetInvocationException, so a failure inside the handler surfaces
                // with its own type and message.
                TestEnv.Call(reg, "btnTest_Click", null, EventArgs.Empty);
                // Runs after the query so that it saves the principal chosen in the dialog.
                TestEnv.Call(reg, "SaveAdminProfile");
            }
            return listed;
        }

        [Fact]
        public void RegisterAdAdmin_TestQueryPicksAGroupAndSaveWritesProfileAndLdap()
        {
            // An empty filter must still list more than 500 principals, so a listing cut short
            // after the first batch fails here.
            Assert.True(RegisterAd("", "VPNUsers") > 500);

            Assert.True(new ProfileManager().TryGetAnyProfile(out var id));
            var profile = new ProfileManager().LoadProfile(id);
            Assert.Equal(IdentityType.ActiveDirectory, profile.Identity);
            // A chosen group is stored as "Group:" plus its full DN, not its account name.
            Assert.Equal("Group:" + VpnUsersDn, profile.OwnerUserOrGroup);
            var saved = File.ReadAllText(Path.Combine(Paths.CurrentProfileRoot(id), "ldap.json"));
            // ldap.json must not show the bind password as text, yet LoadLdap returns it intact,
            // so it is stored in a protected, reversible form.
            Assert.DoesNotContain(AdminPassword, saved);
            var ldap = new ProfileManager().LoadLdap(id);
            // The bare "Administrator" typed into the form comes back in user-principal form.
            Assert.Equal("Administrator@example.local", ldap.BindDn);
            Assert.Equal(AdminPassword, ldap.BindPassword);
        }

        [Fact]
        public void RegisterAdAdmin_FilterThatFindsNothingSavesTheFallBackQueryThePrincipalCameFrom()
        {
            // The typed filter matches nobody, yet alice can still be picked, so the form falls
            // back to a broader query.
            RegisterAd("(sAMAccountName=nobody)", "alice");
            Assert.True(new ProfileManager().TryGetAnyProfile(out var id));
            Assert.Equal("User:" + AliceDn, new ProfileManager().LoadProfile(id).OwnerUserOrGroup);
            // The fallback filter, not the typed one, is what gets saved.
            Assert.Equal("(&(objectCategory=person)(objectClass=user))", new ProfileManager().LoadLdap(id).Filter);
        }

        [Fact]
        public void AdLogin_GroupOwnerLetsMembersInAndRefusesOthersAndWrongPasswords()
        {
            using (var login = new LoginForm(SaveAdProfile("Group:" + VpnUsersDn)))
            {
                // A group member is accepted both by bare account name and in DOMAIN\name form.
                login.Authenticate("alice", UserPassword);
                login.Authenticate("EXAMPLE\\alice", UserPassword);
                // bob's password is valid but he is not in the group, so this refusal comes from
                // the membership check; a wrong password only has to throw.
                var refused = Assert.Throws<Exception>(() => login.Authenticate("bob", UserPassword));
                Assert.Contains("not authorized", refused.Message);
                Assert.ThrowsAny<Exception>(() => login.Authenticate("alice", "wrong"));
            }
        }

        [Fact]
        public void AdLogin_UserOwnerMatchesAccountNameOrDn()
        {
            // The owner is an account name, and a user-principal login for alice must still match
            // it.
            using (var login = new LoginForm(SaveAdProfile("User:alice")))
            {
                login.Authenticate("alice@example.local", UserPassword);
                Assert.Throws<Exception>(() => login.Authenticate("bob", UserPassword));
            }
            // Here the owner is a DN, and the bare name "bob" must still match it.
            using (var login = new LoginForm(SaveAdProfile("User:CN=Bob Jones,CN=Users,DC=example,DC=local")))
                login.Authenticate("bob", UserPassword);
        }

        [Fact]
        public void QuickBind_AcceptsGoodCredentialsAndRefusesBadOnes()
        {
            var ldap = new LdapService();
            ldap.QuickBind(Url, "alice@example.local", UserPassword);
            ldap.QuickBind("127.0.0.1:389", "EXAMPLE\\bob", UserPassword);
            var ex = Assert.ThrowsAny<Exception>(() => ldap.QuickBind(Url, "alice@example.local", "nope"));
            // A bad password must fail with a message that mentions "credential".
            Assert.Contains("credential", ex.Message);
        }

        [Fact]
        public void TestAndQuery_SplitsUsersAndGroupsAcrossPages()
        {
            // The filter asks for people and groups together; Item1 holds the users and Item2 the
            // groups.
            var result = new LdapService().TestAndQuery(Url, "Administrator@example.local", AdminPassword, BaseDn,
                "(|(&(objectCategory=person)(objectClass=user))(objectCategory=group))");
            Assert.True(result.Item1.Count > 520);
            // Distinct DNs show that no entry was returned twice across result pages.
            Assert.Equal(result.Item1.Count, result.Item1.Select(u => u.Dn).Distinct().Count());
            Assert.All(result.Item1, u => Assert.Equal(AdObjectType.User, u.Type));
            var alice = result.Item1.Single(u => u.SamAccountName == "alice");
            Assert.Equal(AliceDn, alice.Dn);
            // Membership can be read from both sides: alice's MemberOf holds the group DN, and the
            // group's Members hold alice's DN.
            Assert.Contains(VpnUsersDn, alice.MemberOf);
            var group = result.Item2.Single(g => g.SamAccountName == "VPNUsers");
            Assert.Equal(AdObjectType.Group, group.Type);
            Assert.Contains(alice.Dn, group.Members);

            // A computer account is a user by its objectClass, though its objectCategory is Computer.
            var computers = new LdapService().TestAndQuery(Url, "Administrator@example.local", AdminPassword, BaseDn, "(objectClass=computer)");
            Assert.NotEmpty(computers.Item1);
        }

        [Fact]
        public void Pickers_FindAUserAndAGroup()
        {
            // The picker works from the LdapConfig saved for the profile.
            var ldap = new ProfileManager().LoadLdap(SaveAdProfile("User:alice"));
            using (var users = new AdObjectPickerForm(ldap, AdObjectType.User))
            {
                TestEnv.Field<TextBox>(users, "txtSearch").Text = "ali";
                // The user picker is shown before searching, while the group picker below is
                // searched without being shown.
                users.Show();
                TestEnv.Call(users, "SearchAdObjects");
                var grid = TestEnv.Field<DataGridView>(users, "grid");
                // "ali" returns exactly one row, alice, so matching is not limited to whole
                // account names.
                Assert.Equal("alice", Assert.Single(grid.Rows.Cast<DataGridViewRow>()).Cells["colSam"].Value);
                // CommitSelectionAndClose takes the row of the grid's current cell, so a cell in
                // row 0 is made current first.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                TestEnv.Call(users, "CommitSelectionAndClose");
                Assert.Equal(AliceDn, users.SelectedDn);

                // An empty box lists every user, more than one page of them.
                TestEnv.Field<TextBox>(users, "txtSearch").Text = "";
                TestEnv.Call(users, "SearchAdObjects");
                Assert.True(grid.Rows.Count > 520);
            }
            // Changes the config only in memory, so the group picker binds with a full DN instead
            // of the user-principal name.
            ldap.BindDn = "CN=Administrator,CN=Users,DC=example,DC=local";
            using (var groups = new AdObjectPickerForm(ldap, AdObjectType.Group))
            {
                TestEnv.Field<TextBox>(groups, "txtSearch").Text = "VPN";
                TestEnv.Call(groups, "SearchAdObjects");
                // "VPN" yields just the VPNUsers group, identified by its DN column.
                var row = Assert.Single(TestEnv.Field<DataGridView>(groups, "grid").Rows.Cast<DataGridViewRow>());
                Assert.Equal(VpnUsersDn, row.Cells["colDn"].Value);
            }
        }
    }
}
