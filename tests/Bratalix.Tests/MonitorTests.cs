using System.Diagnostics;
using System.Drawing;
using GarteNix;
using GarteNix.Properties;
using ScanService;

namespace Bratalix.Tests
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so every test gets its
    /// own sleep process and temporary folder.
    /// </summary>
    public class MonitorTests : IDisposable
    {
        /// <summary>
        /// Runs for 600 s, longer than any single test waits, so it is still running at every
        /// monitor pass until Dispose kills it.
        /// </summary>
        private readonly Process sleep = Process.Start("sleep", "600");
        private readonly TempFolder folder = new TempFolder();
        private BratalixMain main;
        private ScanServer server;

        public void Dispose()
        {
            sleep.Kill();
            // Null-conditional because a test may fail before it assigns the window or the server.
            main?.Dispose();
            server?.Dispose();
            folder.Dispose();
        }

        private void Pass() => App.Pass(main);

        /// <summary>
        /// Splits each new-process entry on "&lt;&amp;&gt;"; field 0 is the path. Single fails the
        /// test unless exactly one new entry's file name is sleep.
        /// </summary>
        private string[] SleepEntry() => App.Get<List<string>>(main, "procReviewNew").Select(entry => entry.Split(new[] { "<&>" }, StringSplitOptions.None)).Single(entry => Path.GetFileName(entry[0]) == "sleep");

        /// <summary>
        /// A label with no tip gives an empty string, so the Contains checks always get text.
        /// </summary>
        private string Tip(string label) => App.Get<ToolTip>(main, "ToolTipInformation").GetToolTip(App.Get<Label>(main, label)) ?? "";

        /// <summary>
        /// Cells follow the column order the tests use: trusted rows are name, path, date,
        /// lower-cased field 1; history rows are name, path, ratio, date, field 1.
        /// </summary>
        private static ListViewItem Row(params string[] cells) => new ListViewItem(cells);

        [Fact]
        public void ProcessMonitorCountsNewTrustedAndMalicious()
        {
            App.Reset();
            main = App.Start();
            Pass();
            string[] entry = SleepEntry();
            Assert.Equal("L I V E", App.Get<Label>(main, "labelLive").Text);
            int fresh = int.Parse(App.Get<Label>(main, "labelNewProcCount").Text);

            // A trusted row matching sleep's path and lower-cased second field: on the next pass
            // sleep counts as trusted, so the new count drops by one (for example from 5 to 4).
            App.List(main, "listViewTrustedFiles").Items.Add(Row("sleep", entry[0], "2026-01-01", entry[1].ToLower()));
            Pass();
            Assert.Contains("sleep", Tip("labelSafeProcCount"));
            Assert.Equal((fresh - 1).ToString(), App.Get<Label>(main, "labelNewProcCount").Text);

            App.List(main, "listViewTrustedFiles").Items.RemoveAt(App.List(main, "listViewTrustedFiles").Items.Count - 1);
            // With the trusted row removed and a "2 / 4" history row added, the next pass lists
            // sleep in the dangerous tooltip and no longer in the safe one.
            App.List(main, "listViewHistory").Items.Add(Row("sleep", entry[0], "2 / 4", "2026-01-01", entry[1]));
            Pass();
            Assert.Contains("sleep", Tip("labelDangerousProcCount"));
            Assert.DoesNotContain("sleep", Tip("labelSafeProcCount"));
        }

        [Fact]
        public void ReviewWalksTheNewProcesses()
        {
            App.Reset();
            main = App.Start();
            Pass();
            App.List(main, "listViewHistory").Items.Add(Row("sleep", SleepEntry()[0], "0 / 4", "2026-01-01", "other"));
            App.Click(main, "buttonShowProc_Click");
            Assert.True(App.Get<Panel>(main, "panelProcCheck").Visible);
            // This is the form's own list, so Count follows each trust or dismiss click below.
            var review = App.Get<List<string>>(main, "tempProcReviewNew");
            int count = review.Count;
            // The label shows the count, a line break, then "processes"; 3 entries give
            // "3\nprocesses".
            Assert.Equal(count + "\nprocesses", App.Get<Label>(main, "labelProcLeft").Text);
            string first = review[0].Split(new[] { "<&>" }, StringSplitOptions.None)[0];
            Assert.Equal(Path.GetFileName(first), App.Get<Label>(main, "labelProcName2").Text);

            App.Click(main, "buttonTrustProc_Click");
            // Reset left the trusted list empty, so the trusted entry's path is in row 0.
            Assert.Equal(first, App.List(main, "listViewTrustedFiles").Items[0].SubItems[1].Text);
            Assert.Equal(count - 1, review.Count);

            // Dismisses entries until sleep is first. sleep started with this test, so its running
            // time is still shown in seconds.
            while (Path.GetFileName(review[0].Split(new[] { "<&>" }, StringSplitOptions.None)[0]) != "sleep")
                App.Click(main, "buttonDismissProc_Click");
            Assert.EndsWith("seconds", App.Get<Label>(main, "labelRunningTime2").Text);
            Assert.Equal("/select, " + review[0].Split(new[] { "<&>" }, StringSplitOptions.None)[0], App.Explorer(() => App.Click(main, "buttonShowProcPath_Click")));
            // Dismissing every remaining entry takes the form back to its start panel.
            while (review.Count > 0)
                App.Click(main, "buttonDismissProc_Click");
            Assert.True(App.Get<Panel>(main, "panelStart").Visible);
        }

        [Fact]
        public void TrustAllTrustsEveryNewProcess()
        {
            App.Reset();
            main = App.Start();
            Pass();
            string sleepPath = SleepEntry()[0];
            // The confirmation is answered Yes. Afterwards sleep's path is trusted, and the next
            // pass counts no new processes.
            using (new MessageBoxes(DialogResult.Yes))
                App.Click(main, "buttonScanUnknown_Click");
            Assert.Contains(sleepPath, App.List(main, "listViewTrustedFiles").Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text));
            Pass();
            Assert.Equal("0", App.Get<Label>(main, "labelNewProcCount").Text);
        }

        [Fact]
        public void WelcomeGuideWalksItsStepsAndOpensAgain()
        {
            // A first launch makes the main window open the BratalixStart guide.
            App.Reset(firstLaunch: true);
            main = App.Start();
            var guide = (BratalixStart)Application.OpenForms["BratalixStart"];
            Assert.True(guide.Visible);
            // Clicks the handler, then waits up to 10 s for the guide's currentStep to reach step;
            // a failure names the step.
            void Next(int step, string handler, object target)
            {
                App.Click(target, handler);
                Assert.True(App.Pump(() => App.Get<int>(guide, "currentStep") == step, 10000), "step " + step);
            }
            for (int step = 1; step <= 10; step++)
                Next(step, "LabelStart_Click", guide);
            // After step 10 the guide's button is hidden, and the next steps advance only through
            // the main window's API button and the paste-key menu item.
            Assert.False(App.Get<Label>(guide, "LabelStart").Visible);
            Assert.True(App.Get<PictureBox>(main, "buttonAPI").Enabled);
            Next(11, "buttonAPI_Click", main);
            Clipboard.SetText("guide-key");
            Next(12, "addAPIKeyFromClipboardToolStripMenuItem_Click", main);
            Next(13, "LabelStart_Click", guide);
            Next(14, "LabelStart_Click", guide);
            // After step 14 the button reads Done; one more click hides the guide and clears
            // FirstLaunch.
            Assert.Equal("Done", App.Get<Label>(guide, "LabelStart").Text);
            App.Click(guide, "LabelStart_Click");
            Assert.True(App.Pump(() => !guide.Visible, 10000));
            Assert.False(Settings.Default.FirstLaunch);
            Assert.True(App.Get<Label>(main, "labelScan").Enabled);

            // "guide" in Settings opens it again; Skip asks on a first launch, then ends it.
            App.Call(main, "SelectMenu", "Settings");
            App.Click(main, "buttonDonate_Click");
            guide = (BratalixStart)Application.OpenForms["BratalixStart"];
            Assert.True(guide.Visible);
            // Set again so that Skip asks; exactly one box is shown and answered Yes.
            Settings.Default.FirstLaunch = true;
            using (var boxes = new MessageBoxes(DialogResult.Yes))
            {
                App.Click(guide, "LabelSkip_Click");
                Assert.Single(boxes.Texts);
            }
            Assert.False(Settings.Default.FirstLaunch);
            Assert.True(App.Pump(() => !guide.Visible, 5000));
        }

        [Fact]
        public void WindowAndTrayMenu()
        {
            App.Reset();
            main = App.Start();
            Point at = main.Location;
            // Down at (10,10) and move to (15,12) drags the window by (+5,+2).
            App.Call(main, "BratalixMain_MouseDown", main, new MouseEventArgs(MouseButtons.Left, 1, 10, 10, 0));
            App.Call(main, "BratalixMain_MouseMove", main, new MouseEventArgs(MouseButtons.Left, 0, 15, 12, 0));
            App.Call(main, "BratalixMain_MouseUp", main, new MouseEventArgs(MouseButtons.Left, 1, 15, 12, 0));
            Assert.Equal(new Point(at.X + 5, at.Y + 2), main.Location);
            App.Click(main, "labelBratalix_DoubleClick");
            Assert.True(App.Get<System.Windows.Forms.Timer>(main, "TimerFade").Enabled);

            // Close hides the window instead of ending it; the tray's open item shows it again.
            App.Call(main, "labelClose_MouseClick", main, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
            Assert.False(main.Visible);
            App.Click(main, "openBratalixToolStripMenuItem_Click");
            Assert.True(main.Visible);

            // Opening the tray menu sets the quit item's text from scanInProgress.
            App.Call(main, "ContextMenuTray_Opening", main, new System.ComponentModel.CancelEventArgs());
            Assert.Equal("Exit", App.Get<ToolStripMenuItem>(main, "quitBratalixToolStripMenuItem").Text);
            App.Set(main, "scanInProgress", true);
            App.Call(main, "ContextMenuTray_Opening", main, new System.ComponentModel.CancelEventArgs());
            Assert.Equal("Cancel Scan and Quit", App.Get<ToolStripMenuItem>(main, "quitBratalixToolStripMenuItem").Text);
            App.Set(main, "scanInProgress", false);
            App.Click(main, "quitBratalixToolStripMenuItem_Click");
            Assert.True(App.Pump(() => main.IsDisposed || !main.Visible, 5000));
        }

        [Fact]
        public void HiddenScanEndsWithThePopUp()
        {
            string infected = folder.Write("infected.txt", ScanTests.Eicar);
            main = App.StartWithService(out server, ("key1", 100));
            main.Hide();
            // The answer is set up before the dialog opens; its timer answers the dialog when
            // SelectScan shows it.
            App.ChooseFiles(App.Get<OpenFileDialog>(main, "OpenCustomFileDialog"), infected);
            App.Call(main, "SelectScan", 2);
            App.Scan(main, null);

            // With the window hidden, the result appears as a BratalixNotify pop-up.
            var notify = (BratalixNotify)Application.OpenForms["BratalixNotify"];
            Assert.Equal("Threat found", App.Get<Label>(notify, "labelTitle").Text);
            Assert.Equal("A total of 1 file finished scanning. The file is deemed malicious.", App.Get<Label>(notify, "labelDescription").Text);
            // Show brings the window back on its scan panel, and the pop-up disposes itself within
            // 5 s.
            App.Click(notify, "labelShow_Click");
            Assert.True(main.Visible);
            Assert.True(App.Get<Panel>(main, "panelScan").Visible);
            Assert.True(App.Pump(() => notify.IsDisposed, 5000));
        }

        [Fact]
        public void WeeklyScanRunsQuietlyWhileHidden()
        {
            main = App.StartWithService(out server, ("key1", 1000));
            // A last scan seven days ago makes a scan due, yet none starts in 2 s while the window
            // is visible.
            Settings.Default.RealtimeProtectionLastScan = DateTime.Today.AddDays(-7);
            Settings.Default.Save();
            App.Pump(() => false, 2000);
            Assert.False(App.Get<bool>(main, "scanInProgress"));

            main.Hide();
            // Hiding the window lets the due scan start within 10 s. When it finishes, the
            // last-scan date is today and the history has rows.
            Assert.True(App.Pump(() => App.Get<bool>(main, "scanInProgress"), 10000));
            Assert.True(App.Pump(() => !App.Get<bool>(main, "scanInProgress"), 240000));
            Assert.Equal(DateTime.Today, Settings.Default.RealtimeProtectionLastScan);
            Assert.NotEmpty(App.List(main, "listViewHistory").Items);
            // Nothing was found, so no pop-up.
            Assert.Null(Application.OpenForms["BratalixNotify"]);
        }

        [Fact]
        public void CommandLineStartsHiddenAndTakesHandedOnArguments()
        {
            string file = folder.Write("handed.txt", "from a second launch");
            main = App.StartWithService(out server, ("key1", 100));
            // The first window is replaced by one built as Program.Main does, with /silent
            // processed before Show, so it stays hidden.
            main.Dispose();
            main = new BratalixMain();
            App.FixLabelSizes(main);
            App.Call(main, "ProcessArguments", new object[] { new[] { Application.ExecutablePath, "/silent" } });
            main.Show();
            App.Pump(() => false, 1000);
            Assert.False(main.Visible);

            // A second launch saves its argument; the running window picks it up within 5 s.
            Settings.Default.pathArgument = "show";
            // Saving "show" as another launch would makes the running window appear and clear the
            // setting to an empty string.
            Settings.Default.Save();
            Assert.True(App.Pump(() => main.Visible, 7000));
            Assert.Equal("", Settings.Default.pathArgument);

            // A saved file path is scanned: within 30 s a history row has that path as its second
            // cell.
            Settings.Default.pathArgument = file;
            Settings.Default.Save();
            Assert.True(App.Pump(() => App.List(main, "listViewHistory").Items.Cast<ListViewItem>().Any(item => item.SubItems[1].Text == file), 30000));
        }
    }
}
