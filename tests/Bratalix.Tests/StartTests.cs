/*
 * Runs the program's real Main on a simulated first launch and checks what it sets up: the guide
 * window, the start panel, the bundled font families, the right-click command, the startup entry,
 * the saved user name and the trusted entry for the program itself. Main does not return until the
 * message loop ends, so a WinForms timer started beforehand checks the open forms from inside that
 * loop and calls Application.Exit. After the exit, the assertions run on the values the timer
 * captured.
 */
using System.Drawing.Text;
using GarteNix;
using GarteNix.Properties;
using Microsoft.Win32;

namespace Bratalix.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstLaunchAddsMenuAndStartupEntryAndOpensTheGuide()
        {
            App.Reset(firstLaunch: true);
            bool guideShown = false, startShown = false;
            int comfortaaFamilies = 0, quicksandFamilies = 0;
            var check = new System.Windows.Forms.Timer { Interval = 500 };
            // The timer keeps polling every 500 ms until the guide is visible or 20 seconds have
            // passed; after a timeout guideShown stays false and the test fails.
            DateTime end = DateTime.Now.AddSeconds(20);
            check.Tick += (s, e) =>
            {
                var main = (BratalixMain)Application.OpenForms["BratalixMain"];
                guideShown = Application.OpenForms["BratalixStart"]?.Visible == true;
                if (!guideShown && DateTime.Now < end)
                    return;
                check.Stop();
                // The font families are counted while the form is still open; the test expects 3
                // in one collection and 4 in the other.
                comfortaaFamilies = App.Get<PrivateFontCollection>(main, "PFC_CA").Families.Length;
                quicksandFamilies = App.Get<PrivateFontCollection>(main, "PFC_QD").Families.Length;
                startShown = main.Visible && App.Get<Panel>(main, "panelStart").Visible;
                Application.Exit();
            };
            check.Start();

            // Main is found by name with App.Any as binding flags and invoked with no arguments,
            // like a plain launch.
            typeof(BratalixMain).Assembly.GetType("GarteNix.Program").GetMethod("Main", App.Any).Invoke(null, null);
            Assert.True(guideShown);
            Assert.True(startShown);
            Assert.Equal(3, comfortaaFamilies);
            Assert.Equal(4, quicksandFamilies);
            using (RegistryKey command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\*\shell\Scan with Bratalix\command"))
                Assert.Equal("\"" + Application.ExecutablePath + "\" \"%1\"", command.GetValue(""));
            using (var tasks = new Microsoft.Win32.TaskScheduler.TaskService())
            {
                string runValue = (string)Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").GetValue("Bratalix");
                string task = tasks.FindTask("Bratalix")?.Definition.Actions[0].ToString();
                // Whichever startup form regStart selects must hold the quoted executable path
                // followed by /silent.
                Assert.Equal("\"" + Application.ExecutablePath + "\" /silent", Settings.Default.regStart ? runValue : task);
            }
            Assert.Equal(Environment.UserName, Settings.Default.currentUser);
            // The first launch adds the program's own executable to the trusted-files data.
            Assert.Contains(Application.ExecutablePath, File.ReadAllText(Path.Combine(App.DataPath, "Data_Trusted.Bratalix")));
        }
    }
}
