using System.Diagnostics;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace Bratalix.Tests
{
    public class UninstallTests
    {
        private const string Menu = @"Software\Classes\*\shell\Scan with Bratalix";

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
                Assert.True(App.Pump(() => tasks.FindTask("Bratalix") != null && Registry.CurrentUser.OpenSubKey(Menu) != null && File.Exists(Path.Combine(data, "Data_Trusted.Bratalix")), 60000));
                first.Kill();
                first.WaitForExit();

                Run("/uninstall").WaitForExit();

                Assert.True(App.Pump(() => tasks.FindTask("Bratalix_Uninstall") == null && Directory.GetFiles(data).Length == 0, 60000));
                Assert.Null(tasks.FindTask("Bratalix"));
            }
            // Read from the shell key: this process's registry keeps keys it opened before.
            using (RegistryKey shell = Registry.CurrentUser.OpenSubKey(@"Software\Classes\*\shell"))
                Assert.DoesNotContain("scan with bratalix", shell.GetSubKeyNames().Select(name => name.ToLower()));
            // The program's own settings (its user.config) are back to their defaults.
            string settings = Directory.GetFiles(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Bratalix"), "user.config", SearchOption.AllDirectories).Single();
            Assert.DoesNotContain("currentUser", File.ReadAllText(settings));
        }
    }
}
