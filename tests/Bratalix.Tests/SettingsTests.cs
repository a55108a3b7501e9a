/*
 * Checks the settings page: toggles that write the registry or Task Scheduler, the API key list
 * and its Data_API file, and the trusted-files and history lists with their context-menu commands.
 * Each test calls App.Reset before starting the form, so data files and settings start from a
 * known state. HoldControl(true) makes a remove command, confirmed with Yes, clear a whole list.
 * Dispose releases it first so later tests do not run with it held.
 */
using System.Drawing;
using GarteNix;
using GarteNix.Properties;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;

namespace Bratalix.Tests
{
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// On and Off are the fore colours of a toggle's third label; Off is also the red used for
        /// history rows with detections.
        /// </summary>
        private static readonly Color On = Color.FromArgb(245, 250, 245);
        private static readonly Color Off = Color.FromArgb(230, 57, 70);

        private readonly TempFolder folder = new TempFolder();
        private BratalixMain main;

        public void Dispose()
        {
            App.HoldControl(false);
            main?.Dispose();
            folder.Dispose();
        }

        /// <summary>
        /// Opens the Settings menu; every list except the API keys sits behind the files view, so
        /// that button is clicked first before the list's own button.
        /// </summary>
        private ListView Show(string list, string button)
        {
            App.Call(main, "SelectMenu", "Settings");
            if (button != "buttonAPI_Click")
                App.Click(main, "buttonViewFiles_Click");
            App.Click(main, button);
            ListView view = App.List(main, list);
            Assert.True(view.Visible);
            return view;
        }

        /// <summary>
        /// Sets both the focused item and the selection, as a right-click would, before a
        /// context-menu command runs.
        /// </summary>
        private static ListViewItem Focus(ListView view, int index)
        {
            view.FocusedItem = view.Items[index];
            view.Items[index].Selected = true;
            return view.Items[index];
        }

        /// <summary>
        /// Reads one column of every row, in display order.
        /// </summary>
        private static string[] Column(ListView view, int column) => view.Items.Cast<ListViewItem>().Select(item => item.SubItems[column].Text).ToArray();

        [Fact]
        public void TogglesChangeTheSystemAndAreSaved()
        {
            App.Reset();
            Settings.Default.rightClickMenu = false;
            Settings.Default.realtimeProtection = false;
            // Both flags are saved as off before start, so the first click on each toggle turns it
            // on.
            Settings.Default.Save();
            main = App.Start();
            const string menu = @"Software\Classes\*\shell\Scan with Bratalix";

            App.Click(main, "labelSetMenu_Click");
            using (RegistryKey command = Registry.CurrentUser.OpenSubKey(menu + @"\command"))
                Assert.Equal("\"" + Application.ExecutablePath + "\" \"%1\"", command.GetValue(""));
            Assert.Equal(On, App.Get<Label>(main, "labelSetMenu3").ForeColor);
            App.Click(main, "labelSetMenu_Click");
            // Turning the menu off deletes the whole key, not just its command value.
            Assert.Null(Registry.CurrentUser.OpenSubKey(menu));
            Assert.Equal(Off, App.Get<Label>(main, "labelSetMenu3").ForeColor);

            App.Click(main, "labelSetStartup_Click");
            // regStart decides where the startup entry lives: a Run value when it is true, a
            // scheduled task named Bratalix when it is false.
            bool admin = !Settings.Default.regStart;
            using (var tasks = new TaskService())
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Equal("\"" + Application.ExecutablePath + "\" /silent", admin ? tasks.FindTask("Bratalix").Definition.Actions[0].ToString() : run.GetValue("Bratalix"));
            Assert.Equal(admin ? "regular scans (admin)" : "regular scans (non-admin)", App.Get<Label>(main, "labelSetStartup").Text);
            // Turning startup on also enables the automatic-scan timer, and turning it off stops
            // it.
            Assert.True(App.Get<System.Windows.Forms.Timer>(main, "TimerAutomaticScan").Enabled);
            Assert.Equal(On, App.Get<Label>(main, "labelSetStartup3").ForeColor);
            App.Click(main, "labelSetStartup_Click");
            using (var tasks = new TaskService())
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run"))
                Assert.Null(admin ? (object)tasks.FindTask("Bratalix") : run.GetValue("Bratalix"));
            Assert.False(App.Get<System.Windows.Forms.Timer>(main, "TimerAutomaticScan").Enabled);
            Assert.Equal(Off, App.Get<Label>(main, "labelSetStartup3").ForeColor);

            App.Click(main, "labelSetSelection_Click");
            App.Click(main, "labelFetchOldReport_Click");
            Assert.Equal(Off, App.Get<Label>(main, "labelSetSelection3").ForeColor);
            // These two start on after a reset, so a single click turns each off.
            Assert.Equal(Off, App.Get<Label>(main, "labelFetchOldReport3").ForeColor);

            // Reload reads the saved values back, proving that each click also saved; the two
            // toggles clicked twice end false again.
            Settings.Default.Reload();
            Assert.False(Settings.Default.rightClickMenu);
            Assert.False(Settings.Default.realtimeProtection);
            Assert.False(Settings.Default.eminentSelection);
            Assert.False(Settings.Default.fetchOldReports);
        }

        [Fact]
        public void ApiKeysAreAddedCopiedAndRemoved()
        {
            App.Reset();
            main = App.Start();
            ListView keys = Show("listViewAPIKey", "buttonAPI_Click");
            using var boxes = new MessageBoxes();

            Clipboard.SetText("first-key");
            App.Click(main, "addAPIKeyFromClipboardToolStripMenuItem_Click");
            Clipboard.SetText("second-key");
            App.Click(main, "addAPIKeyFromClipboardToolStripMenuItem_Click");
            App.Click(main, "addAPIKeyFromClipboardToolStripMenuItem_Click");

            // The third add of "second-key" is refused with a message, and the list keeps one
            // entry per key.
            Assert.Equal(new[] { "The API key \"second-key\" already exists" }, boxes.Texts);
            // The newest key is listed first, each line holding the key, a tab and a count
            // starting at 0.
            Assert.Equal(new[] { "second-key\t0", "first-key\t0" }, File.ReadAllLines(Path.Combine(App.DataPath, "Data_API.Bratalix")));

            // Index 1 is "first-key", because newer keys go to the top.
            Focus(keys, 1);
            App.Click(main, "copyAPIKeyToolStripMenuItem_Click");
            Assert.Equal("first-key", Clipboard.GetText());

            App.Click(main, "removeAPIKeyToolStripMenuItem_Click");
            Assert.Equal(new[] { "second-key\t0" }, File.ReadAllLines(Path.Combine(App.DataPath, "Data_API.Bratalix")));
        }

        [Fact]
        public void TrustedFilesAreKeptUpToDate()
        {
            string file = folder.Write("tool.exe", "version 1");
            // Both files have the same content, so they get the same identifier even though their
            // paths differ.
            string moved = folder.Write("moved.exe", "version 1");
            App.Reset();
            main = App.Start();
            ListView trusted = Show("listViewTrustedFiles", "buttonViewTrustedFiles_Click");
            FileDialog dialog = App.Get<OpenFileDialog>(main, "OpenCustomFileDialog");

            App.ChooseFiles(dialog, file);
            App.Click(main, "addFileToolStripMenuItem_Click");
            ListViewItem item = trusted.Items[0];
            // A new row goes to the top, with the file name without extension, the full path and
            // today's date as "yyyy-MM-dd".
            Assert.Equal(new[] { "tool", file, DateTime.Today.ToString("yyyy-MM-dd") }, item.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text));
            string hash = item.SubItems[3].Text;
            // The identifier is 64 characters long.
            Assert.Equal(64, hash.Length);

            // Each question is answered Yes, so every update offered is applied.
            using (var boxes = new MessageBoxes(DialogResult.Yes))
            {
                App.ChooseFiles(dialog, file);
                App.Click(main, "addFileToolStripMenuItem_Click");
                App.ChooseFiles(dialog, moved);
                // moved.exe matches tool.exe's identifier under another path, so it is treated as
                // the same application and its path is updated.
                App.Click(main, "addFileToolStripMenuItem_Click");
                File.WriteAllText(moved, "version 2");
                App.ChooseFiles(dialog, moved);
                // The changed content no longer matches, but the path does, so the identifier of
                // the existing row is updated.
                App.Click(main, "addFileToolStripMenuItem_Click");
                Assert.Equal(new[]
                {
                    "This file already exists",
                    "It seems like this application changed its location since you added it last time. Do you want to update the path?",
                    "It seems like this application changed or updated since you added it last time. Do you want to update the identifier?",
                }, boxes.Texts);
            }
            // The single updated row now points to moved.exe; the program's own executable is
            // trusted from the start.
            Assert.Equal(new[] { moved, Application.ExecutablePath }, Column(trusted, 1));
            string newHash = trusted.Items[0].SubItems[3].Text;
            Assert.NotEqual(hash, newHash);
            App.ChooseFiles(dialog, file);
            App.Click(main, "addFileToolStripMenuItem_Click");
            // tool.exe no longer matches any row by path or identifier, so it is added as a new
            // row at the top.
            Assert.Equal(new[] { file, moved, Application.ExecutablePath }, Column(trusted, 1));

            Focus(trusted, 1);
            App.Click(main, "nameToolStripMenuItem_Click");
            Assert.Equal("moved", Clipboard.GetText());
            App.Click(main, "pathToolStripMenuItem_Click");
            Assert.Equal(moved, Clipboard.GetText());
            App.Click(main, "identifierToolStripMenuItem_Click");
            Assert.Equal(newHash, Clipboard.GetText());
            // Go-to-file opens Explorer with "/select, " followed by the path, which highlights
            // the file.
            Assert.Equal($"/select, {moved}", App.Explorer(() => App.Click(main, "goToFileToolStripMenuItem_Click")));

            App.Click(main, "RemoveFileToolStripMenuItem_Click");
            Assert.DoesNotContain(moved, Column(trusted, 1));

            // The list is loaded again on the next start.
            main.Dispose();
            main = App.Start();
            trusted = Show("listViewTrustedFiles", "buttonViewTrustedFiles_Click");
            Assert.Contains(file, Column(trusted, 1));

            using (new MessageBoxes(DialogResult.Yes))
            {
                // With control held, the remove command asks a question, and the Yes answer clears
                // the whole list.
                App.HoldControl(true);
                App.Click(main, "RemoveFileToolStripMenuItem_Click");
            }
            Assert.Empty(trusted.Items);
            // Clearing the list also empties its data file.
            Assert.Empty(File.ReadAllText(Path.Combine(App.DataPath, "Data_Trusted.Bratalix")));
        }

        [Fact]
        public void HistoryShowsDetectionsAndReports()
        {
            App.Reset();
            // Each history line holds the name, path, result, date and identifier, separated by
            // tabs.
            File.WriteAllLines(Path.Combine(App.DataPath, "Data_History.Bratalix"), new[]
            {
                "bad\t/tmp/bad.exe\t2 / 4\t2026-01-01\tAAAA",
                "good\t/tmp/good.exe\t0 / 4\t2026-01-01\tBBBB",
                "huge\t/tmp/huge.iso\t0 / 0\t2026-01-01\tCCCC",
            });
            main = App.Start();
            ListView history = Show("listViewHistory", "buttonViewHistory_Click");

            // A row whose result has detections is drawn in red; a row with none stays black.
            Assert.Equal(Color.FromArgb(230, 57, 70), history.Items[0].ForeColor);
            Assert.Equal(Color.Black, history.Items[1].ForeColor);

            Focus(history, 0);
            // The report address is browserURL, a slash and the row's identifier.
            Assert.Equal(Settings.Default.browserURL + "/AAAA", App.Explorer(() => App.Click(main, "viewReportToolStripMenuItem_Click")));
            App.Click(main, "identifierToolStripMenuItem_Click");
            Assert.Equal("AAAA", Clipboard.GetText());
            // Row 0 is deselected so that only row 2 is selected for the commands that follow.
            history.Items[0].Selected = false;
            Focus(history, 2);
            using (var boxes = new MessageBoxes())
            {
                App.Click(main, "viewReportToolStripMenuItem_Click");
                // A "0 / 0" result means that no engine scanned the file, so a message is shown
                // instead of a report.
                Assert.Equal(new[] { "File was not scanned. It is likely that the file exceeded the file limit of 650MB per file." }, boxes.Texts);
            }

            App.Click(main, "RemoveFileToolStripMenuItem_Click");
            // Without control held, only the selected "huge" row is removed.
            Assert.Equal(new[] { "bad", "good" }, Column(history, 0));
            using (new MessageBoxes(DialogResult.Yes))
            {
                App.HoldControl(true);
                App.Click(main, "RemoveFileToolStripMenuItem_Click");
            }
            Assert.Empty(history.Items);
        }
    }
}
