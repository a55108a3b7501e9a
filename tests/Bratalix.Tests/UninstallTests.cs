using System.Diagnostics;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace Bratalix.Tests
{
    public class UninstallTests
    {
        /// <summary>
        /// Read from the shell key's listing: this process's registry would keep a key it opened
        /// while another process deletes it.
        /// </summary>
        private static bool MenuExists()
        {
            using (RegistryKey shell = Registry.CurrentUser.OpenSubKey(@"Software\Classes\*\shell"))
                return shell != null && shell.GetSubKeyNames().Any(name => name.ToLower() == "scan with bratalix");
        }

        /// <summary>A value that the program saved in its own user.config.</summary>
        private static string Saved(string name)
        {
            string settings = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratalix"), "user.config", SearchOption.AllDirectories).Single();
            return System.Xml.Linq.XDocument.Load(settings).Descendants("setting").Single(setting => (string)setting.Attribute("name") == name).Element("value").Value.Trim();
        }

        private static Process Run(string arguments)
        {
            string program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bratalix.exe");
            return Process.Start(new ProcessStartInfo("mono", $"\"{program}\" {arguments}") { UseShellExecute = false });
        }

        [Fact]
        public void UninstallRemovesStartupEntryMenuSettingsAndFiles()
        {
            App.Reset();
            string data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bratalix", "Bratalix", "1.0.0");
            using (var tasks = new TaskService())
            {
                // A first launch of the program adds the right-click menu, the startup entry and its files.
                Process first = Run("");
                Assert.True(App.Pump(() => tasks.FindTask("Bratalix") != null && MenuExists() && File.Exists(Path.Combine(data, "Data_Trusted.Bratalix")), 60000));
                Assert.Equal(Environment.UserName, Saved("currentUser"));
                first.Kill();
                first.WaitForExit();

                Run("/uninstall").WaitForExit();

                Assert.True(App.Pump(() => tasks.FindTask("Bratalix_Uninstall") == null && Directory.GetFiles(data).Length == 0, 60000));
                Assert.Null(tasks.FindTask("Bratalix"));
            }
            Assert.False(MenuExists());
            // The program's own settings (its user.config) are back to their defaults.
            Assert.Equal("", Saved("currentUser"));
            Assert.Equal("True", Saved("FirstLaunch"));
        }
    }
}
