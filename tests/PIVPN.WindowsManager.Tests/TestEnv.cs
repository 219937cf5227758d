using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PIVPN.WindowsManager.Tests
{
    /// <summary>
    /// Test helpers: a private profile root, access to the forms' private members and answers to
    /// the modal dialogs that the forms open.
    /// </summary>
    internal static class TestEnv
    {
        static TestEnv()
        {
            // Profiles, settings and DPAPI keys of the test run live in a folder of their own.
            var root = Path.Combine(Path.GetTempPath(), "pivpn-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", root);
        }

        public static string AppRoot =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Pi-VPN Manager");

        /// <summary>Removes every profile and the settings file.</summary>
        public static void Reset()
        {
            if (Directory.Exists(AppRoot))
                Directory.Delete(AppRoot, true);
        }

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        public static object Call(object owner, string name, params object[] args)
        {
            try
            {
                return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, args);
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }

        /// <summary>
        /// Answers the next form of type T that opens (a modal dialog) from inside its own loop.
        /// </summary>
        public static void WhenShown<T>(Action<T> answer, Func<T, bool> match = null) where T : Form
        {
            var timer = new Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                var form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
                if (form == null) return;
                timer.Dispose();
                answer(form);
            };
            timer.Start();
        }

        /// <summary>Closes the next message box.</summary>
        public static void DismissMessageBox() =>
            WhenShown<Form>(f => f.Close(), f => f.GetType().Name == "MessageBoxForm");
    }
}
