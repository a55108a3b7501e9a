/*
 * Exercises the main form's scans end to end. Each test writes files into a TempFolder and starts
 * BratalixMain together with a ScanServer seeded with key entries. It then starts a scan through a
 * button handler, the argument path or the process review, and checks the history list, labels,
 * saved counters and message-box texts that result. MessageBoxes records the text of each box
 * shown while it is in scope, so a test can require that none appeared or that one specific box
 * did. Each test sets the fields main and server, and Dispose tears them down, then the folder.
 */
using System.Diagnostics;
using GarteNix;
using GarteNix.Properties;
using ScanService;

namespace Bratalix.Tests
{
    public class ScanTests : IDisposable
    {
        /// <summary>
        /// The standard EICAR test string, which antivirus engines report as malware; files written
        /// with it are the ones the tests expect to come back as detections.
        /// </summary>
        public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
        /// removes it.
        /// </summary>
        private readonly TempFolder folder = new TempFolder();
        private ScanServer server;
        private BratalixMain main;

        /// <summary>
        /// main and server use ?. because a test can fail before assigning them; the folder goes
        /// last, after the form and server that scanned its files.
        /// </summary>
        public void Dispose()
        {
            main?.Dispose();
            server?.Dispose();
            folder.Dispose();
        }

        /// <summary>
        /// Feeds a path the way a launch from the right-click menu would, then waits for the scan;
        /// null is passed in place of a handler name because here the scan is started by
        /// ProcessArguments rather than by a button.
        /// </summary>
        private void ScanArgument(string path)
        {
            // The argument array puts the executable path first and the file second, matching the
            // "exe" "%1" command that the menu key registers.
            App.Call(main, "ProcessArguments", new object[] { new[] { Application.ExecutablePath, path } });
            App.Scan(main, null);
        }

        /// <summary>
        /// Single throws unless exactly one history row has this path, so calling it after a rescan
        /// also checks that the history keeps one row per file; column 2 holds a result such as "0
        /// / 3".
        /// </summary>
        private string HistoryResult(string path) => App.List(main, "listViewHistory").Items.Cast<ListViewItem>().Single(item => item.SubItems[1].Text == path).SubItems[2].Text;

        /// <summary>
        /// Column 1 of each history row is the scanned path, in list order.
        /// </summary>
        private string[] History => App.List(main, "listViewHistory").Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text).ToArray();

        [Fact]
        public void CustomScanShowsTheDetectionAndTrustsIt()
        {
            string infected = folder.Write("infected.txt", Eicar);
            string clean = folder.Write("clean.txt", "nothing to see");
            main = App.StartWithService(out server, ("key1", 100));
            using var boxes = new MessageBoxes();

            // Both files are chosen in the custom-file dialog before the right button's handler
            // runs the custom scan.
            App.ChooseFiles(App.Get<OpenFileDialog>(main, "OpenCustomFileDialog"), infected, clean);
            App.Scan(main, "buttonScanRight_Click");
            Assert.Empty(boxes.Texts);
            Assert.Equal(2, App.List(main, "listViewHistory").Items.Count);
            // Column 1 of the key row counts the files checked with that key, so two files give
            // "2".
            Assert.Equal("2", App.List(main, "listViewAPIKey").Items[0].SubItems[1].Text);
            Assert.Equal(2, Settings.Default.totalScanned);
            // Only the EICAR file counts as a detection, so the saved totals read 2 scanned and 1
            // detection.
            Assert.Equal(1, Settings.Default.totalDetections);

            App.Click(main, "buttonScanRightReview_Click");
            Assert.True(App.Get<Panel>(main, "panelDetection").Visible);
            // The count and the word are split by Environment.NewLine, so the label shows them on
            // two lines.
            Assert.Equal("1" + Environment.NewLine + "detection", App.Get<Label>(main, "labelDetections").Text);
            Assert.Equal("infected", App.Get<Label>(main, "labelDetectionName2").Text);
            // Detecting engines over engines in the report, the same format as the history result
            // column.
            Assert.Equal("3 / 3", App.Get<Label>(main, "labelDetectionBy2").Text);
            Assert.Equal("today", App.Get<Label>(main, "labelDetectionLast2").Text);

            App.Click(main, "buttonTrustFile_Click");
            // Trusting from the detection panel adds the infected path to the trusted-files list.
            Assert.Contains(App.List(main, "listViewTrustedFiles").Items.Cast<ListViewItem>(), item => item.SubItems[1].Text == infected);
        }
    
        [Fact]
        public void CustomScanRefusesAFileOf650MB()
        {
            // 650 × 1,048,576 = 681,574,400 bytes; the test expects a file of exactly this size to
            // be refused.
            string large = folder.Write("large.bin", 650L * 1048576);
            main = App.StartWithService(out server, ("key1", 100));
            using var boxes = new MessageBoxes();

            App.ChooseFiles(App.Get<OpenFileDialog>(main, "OpenCustomFileDialog"), large);
            App.Scan(main, "buttonScanRight_Click");

            Assert.Equal(new[] { "You cannot scan files larger than 650MB." }, boxes.Texts);
            Assert.Empty(History);
            // The refusal leaves no history row and puts the button label back to "start", as if
            // no scan had begun.
            Assert.Equal("start", App.Get<Label>(main, "labelButtonScanRight").Text);
        }

        [Fact]
        public void FilePathArgumentScansThatFile()
        {
            string file = folder.Write("argument.txt", "from the right-click menu");
            main = App.StartWithService(out server, ("key1", 100));
            using var boxes = new MessageBoxes();

            ScanArgument(file);

            Assert.Empty(boxes.Texts);
            Assert.Equal(new[] { file }, History);
            // An argument scan ends on the scan panel with the file as the only history entry.
            Assert.True(App.Get<Panel>(main, "panelScan").Visible);
        }

        [Fact]
        public void ProcessesScanCoversTheRunningProcesses()
        {
            main = App.StartWithService(out server, ("key1", 1000));
            using var boxes = new MessageBoxes();

            App.Scan(main, "buttonScanMiddle_Click");

            Assert.Empty(boxes.Texts);
            // The test host's own main module is running, so a process scan must include its file.
            Assert.Contains(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, History);
            App.Click(main, "buttonScanMiddleReview_Click");
            Assert.True(App.Get<Panel>(main, "panelNoDetections").Visible);
            Assert.Equal(History.Length.ToString(), App.Get<Label>(main, "labelScannedFiles2").Text);
            // Both labels must equal the history row count; the test expects every scanned file to
            // also count as newly uploaded.
            Assert.Equal(History.Length.ToString(), App.Get<Label>(main, "labelNewUploaded2").Text);
        }

        [Fact]
        public void RecommendedScanCoversProcessesRunValuesAndTasks()
        {
            string runFile = folder.Write("run.bin", "started at logon");
            string onceFile = folder.Write("once.bin", "started once at logon");
            string taskFile = folder.Write("task.exe", "started by a task");
            // The program's own startup command, quoted the way it registers itself, so the scan
            // can recognise and skip it.
            string own = "\"" + Application.ExecutablePath + "\"";
            main = App.StartWithService(out server, ("key1", 1000));
            // The program's own entry comes before the other in one of the two keys, whatever
            // order the values are listed in; it is skipped, not the rest.
            using (var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                run.SetValue("A", own);
                // The quoted path is followed by an argument; the test expects only the path
                // inside the quotes to be scanned.
                run.SetValue("Test", "\"" + runFile + "\" /x");
            }
            using (var runOnce = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\RunOnce"))
            {
                runOnce.SetValue("A", "\"" + onceFile + "\"");
                runOnce.SetValue("Test", own);
            }
            using (var tasks = new Microsoft.Win32.TaskScheduler.TaskService())
            {
                var task = tasks.NewTask();
                // The task action carries the argument "/y" separately, and only the program path
                // is expected in the history.
                task.Actions.Add(new Microsoft.Win32.TaskScheduler.ExecAction(taskFile, "/y"));
                tasks.RootFolder.RegisterTaskDefinition("Test", task);
                // A program without an extension after the last backslash ends no scan.
                task = tasks.NewTask();
                task.Actions.Add(new Microsoft.Win32.TaskScheduler.ExecAction(@"C:\Tools\cleanup"));
                tasks.RootFolder.RegisterTaskDefinition("NoExtension", task);
            }
            using var boxes = new MessageBoxes();

            App.Scan(main, "buttonScanLeft_Click");

            Assert.Empty(boxes.Texts);
            Assert.Contains(runFile, History);
            Assert.Contains(onceFile, History);
            Assert.Contains(taskFile, History);
            // The program's own path from the Run and RunOnce values is left out, while the
            // process part still adds the running main module.
            Assert.DoesNotContain(Application.ExecutablePath, History);
            Assert.Contains(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, History);
            App.Click(main, "buttonScanLeftReview_Click");
            Assert.True(App.Get<Panel>(main, "panelNoDetections").Visible);
        }

        [Fact]
        public void ReviewPanelScansTheProcessFile()
        {
            main = App.StartWithService(out server, ("key1", 100));
            using var boxes = new MessageBoxes();
            using Process sleep = Process.Start("sleep", "600");
            App.Pass(main);
            App.Click(main, "buttonShowProc_Click");
            // Entries of tempProcReviewNew hold fields joined by "<&>"; field 0 is the path that
            // the process-monitor scan must then scan alone.
            string[] first = App.Get<List<string>>(main, "tempProcReviewNew")[0].Split(new[] { "<&>" }, StringSplitOptions.None);

            App.Click(main, "buttonScanProcMon_Click");
            App.Scan(main, null);

            Assert.Empty(boxes.Texts);
            // Only the first reviewed process file is scanned, so the history holds exactly that
            // path.
            Assert.Equal(new[] { first[0] }, History);
            Assert.True(App.Get<Panel>(main, "panelProcCheck").Visible);
            sleep.Kill();
        }

        [Fact]
        public void CancelStopsTheRunningScan()
        {
            main = App.StartWithService(out server, ("key1", 1000));
            // uploadTimeOut is raised before the scan starts; the test then relies on the scan
            // still being in the uploading state when the second click arrives.
            Settings.Default["uploadTimeOut"] = 600;
            App.Click(main, "buttonScanMiddle_Click");
            // The same button toggles: the first click starts the scan and relabels it "cancel",
            // and a second click cancels.
            Assert.Equal("cancel", App.Get<Label>(main, "labelButtonScanMiddle").Text);
            // Waits until the process scan reports that it is uploading, so the cancel hits a scan
            // in progress.
            Assert.True(App.Pump(() => App.Get<Label>(main, "labelScanProcesses2").Text == "uploading"));

            App.Click(main, "buttonScanMiddle_Click");

            // Waits up to 10000 for scanInProgress to drop, and then expects the button, the other
            // scan buttons and the empty history to be back to their idle state.
            Assert.True(App.Pump(() => !App.Get<bool>(main, "scanInProgress"), 10000));
            Assert.Equal("start", App.Get<Label>(main, "labelButtonScanMiddle").Text);
            Assert.True(App.Get<PictureBox>(main, "buttonScanLeft").Enabled);
            Assert.Empty(History);
        }

        [Fact]
        public void DetectionReportIsShownAgainAfterARestart()
        {
            string infected = folder.Write("infected.txt", Eicar);
            string clean = folder.Write("clean.txt", "nothing to see");
            main = App.StartWithService(out server, ("key1", 100));
            App.ChooseFiles(App.Get<OpenFileDialog>(main, "OpenCustomFileDialog"), infected, clean);
            App.Scan(main, "buttonScanRight_Click");
            // The first form is disposed so that the second one can only get the report from what
            // was saved.
            main.Dispose();

            main = App.Start();

            // The new form, started without a server, reloads the saved final report with its one
            // detection.
            Assert.Equal(1, App.Get<int>(main, "scanFinalReportDetections"));
            App.Click(main, "labelScan_Click");
            Assert.True(App.Get<PictureBox>(main, "buttonScanRightReview").Visible);
            App.Click(main, "buttonScanRightReview_Click");
            Assert.Equal("infected", App.Get<Label>(main, "labelDetectionName2").Text);
        }

        [Fact]
        public void EminentSelectionCountsOnlyTheChosenEngines()
        {
            string executable = folder.Write("program.exe", "MZ and the rest of a program");
            main = App.StartWithService(out server, ("key1", 100));

            ScanArgument(executable);
            // With the default selection the program file gets 0 of 3 engines.
            Assert.Equal("0 / 3", HistoryResult(executable));

            App.Click(main, "labelSetSelection_Click");
            ScanArgument(executable);
            // Toggling eminentSelection changes the same file's result to "1 / 4", so the counted
            // engines follow the setting and not the file.
            Assert.Equal("1 / 4", HistoryResult(executable));
        }

        [Fact]
        public void ServiceAnswersDecideTheKeyAndTheReport()
        {
            // 429 on the first key, 401 on the second, 429 on the third: the scan goes on with the
            // fourth.
            string file = folder.Write("file.txt", "some text");
            main = App.StartWithService(out server, ("limited", 0), ("rejected", 0), ("limited2", 0), ("spare", 100));
            ListView keys = App.List(main, "listViewAPIKey");
            // Changing the second key's text makes the service reject it, giving the 401 from the
            // comment above.
            keys.Items[1].Text = "wrong";
            using var boxes = new MessageBoxes();
            ScanArgument(file);
            Assert.Empty(boxes.Texts);
            // Each key's second column counts the files it checked; only the fourth key, the first
            // to be accepted, reaches 1.
            Assert.Equal(new[] { "0", "0", "0", "1" }, keys.Items.Cast<ListViewItem>().Select(item => item.SubItems[1].Text));

            // 401 with the only key: the scan ends with its message.
            while (keys.Items.Count > 1)
                keys.Items[1].Remove();
            // With one key left and its text wrong, no key remains to fall back on.
            keys.Items[0].Text = "wrong";
            ScanArgument(folder.Write("other.txt", "other text"));
            Assert.Equal(new[] { "Your API key(s) are not valid. Please update the key(s) from the Settings menu." }, boxes.Texts);
            // The rejected scan adds no row, so only the file from the first scan remains.
            Assert.Single(History);
        }

        [Fact]
        public void StaleReportIsReanalysedWhenOldReportsAreNotFetched()
        {
            string file = folder.Write("old.txt", "analysed long ago");
            main = App.StartWithService(out server, ("key1", 100));
            // Seeds the server with a report for this content that was analysed three days
            // earlier.
            server.Analyse(File.ReadAllBytes(file), DateTime.UtcNow.AddDays(-3));

            ScanArgument(file);
            // Final report entries are joined by "[&]"; field 3 reads "3" while the old report is
            // still used as it is.
            Assert.Equal("3", App.Get<List<string>>(main, "scanFinalReport")[0].Split(new[] { "[&]" }, StringSplitOptions.None)[3]);

            App.Click(main, "labelFetchOldReport_Click");
            ScanArgument(file);
            // After fetchOldReports is toggled off, the same file is analysed again and field 3
            // drops to "0".
            Assert.Equal("0", App.Get<List<string>>(main, "scanFinalReport")[0].Split(new[] { "[&]" }, StringSplitOptions.None)[3]);
        }

        [Fact]
        public void FileOf32MBGoesThroughTheUploadAddress()
        {
            // 32 × 1,048,576 = 33,554,432 bytes; at this size the file is expected to go through
            // the separate upload address.
            string large = folder.Write("large.bin", 32L * 1048576);
            main = App.StartWithService(out server, ("key1", 100));
            using var boxes = new MessageBoxes();

            ScanArgument(large);

            Assert.Empty(boxes.Texts);
            Assert.Equal("0 / 3", HistoryResult(large));
            // scanUploadCount shows that this one file used the upload address exactly once.
            Assert.Equal(1, App.Get<int>(main, "scanUploadCount"));
        }
    }
}
