/*
 * Sends files to a configured web API for analysis and drives the UI around each scan result, plus
 * the tray icon, the Explorer context-menu entry and the timers that poll for work. UploadFile and
 * RescanFile post a file or its hash with the API key header. WorkerScan_ProgressChanged records
 * each finished file into the history list, the per-key usage counts and scanFinalReport.
 * scanFinalReport is shared state: each entry is "path[&]result[&]engines[&]days[&]sha";
 * RefreshDetectionPanel drops entries whose result starts with "0" and shows index 0, and the
 * trust and dismiss buttons remove index 0 and refresh again. FindRegistryKeys and
 * FindScheduledTasks gather registry value data and scheduled-task actions as strings.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using RestSharp;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;


namespace GarteNix
{
    public partial class BratalixMain : Form
    {
        /// <summary>
        /// Picks an upload route by whole-megabyte size and returns "Complete", "oversize",
        /// "lockedfile" or "" for any other outcome.
        /// </summary>
        private string UploadFile(string uplPath, string uplKey)
        {
            try
            {
                // Integer division truncates to whole MB, so a 32.9 MB file counts as 32 and a
                // 31.99 MB file as 31; every threshold below compares these truncated values.
                long fileLength = (new FileInfo(uplPath).Length) / 1048576; // uplPath file length in MB

                if (fileLength < 32) // normal uploads (MB)
                {
                    // Files under 32 MB go in one multipart POST straight to API_URL.
                    var client = new RestClient(Properties.Settings.Default.API_URL);

                    var request = new RestRequest("", Method.Post)
                    {
                        AlwaysMultipartFormData = true,
                    };
                    request.AddHeader(Properties.Settings.Default.Config_API_Header_Key, uplKey);
                    request.AddFile("file", uplPath);

                    // Counted before Execute, so this counts upload attempts on this path, not
                    // confirmed uploads.
                    scanUploadCount++; // upload count

                    // The returned response is not examined, so "Complete" is returned whatever
                    // status comes back; only an exception reaches the catch blocks.
                    client.Execute(request);

                    return "Complete";
                }
                else
                if (fileLength >= 32 && fileLength < 650) // upload url for large files (MB)
                {
                    // Files from 32 up to 649 MB take two steps: first ask API_URL_LARGEFILE for a
                    // one-off upload address, then post the file there.
                    var client = new RestClient(Properties.Settings.Default.API_URL_LARGEFILE);

                    // No method is given, so RestSharp sends this as a GET.
                    var request = new RestRequest("");
                    request.AddHeader(Properties.Settings.Default.Config_API_Header_Format_1, Properties.Settings.Default.Config_API_Header_Format_2);
                    request.AddHeader(Properties.Settings.Default.Config_API_Header_Key, uplKey);
                    RestResponse response = client.Execute(request);

                    if (response.IsSuccessStatusCode && response.Content != null)
                    {
                        // Expects a JSON object whose "data" property is a string holding the
                        // upload URL; a non-string "data" makes GetString throw, which lands in
                        // the general catch.
                        JsonElement jsonElement = JsonDocument.Parse(response.Content).RootElement;

                        string apiLink;
                        if (jsonElement.TryGetProperty("data", out JsonElement dataElement))
                        {
                            apiLink = dataElement.GetString() ?? "";

                            if (!string.IsNullOrEmpty(apiLink))
                            {
                                // The client is rebuilt on the returned address, and the same key
                                // header goes with the file.
                                client = new RestClient(apiLink);

                                request = new RestRequest("", Method.Post)
                                {
                                    AlwaysMultipartFormData = true
                                };
                                request.AddHeader(Properties.Settings.Default.Config_API_Header_Key, uplKey);
                                request.AddFile("file", uplPath);

                                client.Execute(request);

                                // On this path the counter is incremented after Execute, unlike
                                // the small-file path.
                                scanUploadCount++; // upload count

                                return "Complete";
                            }
                        }
                    }

                    // A failed status, missing "data" or empty link returns "" silently, without a
                    // message or cancelling the scan.
                    return "";
                }
                else
                if (fileLength >= 650) // File too large (MB)
                {
                    // Files of 650 MB or more are never sent; the caller gets "oversize".
                    return "oversize";
                }
                else return "";
            }
            catch (IOException) // File is currently in use and locked
            {
                // IOException covers a file held open by another process; the scan is cancelled as
                // a whole rather than skipping the file.
                _ = MessageBox.Show("Could not access the following file: " + uplPath + ". Bratalix will cancel the current scan.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // CancelAsync only requests cancellation; the worker stops once it checks
                // CancellationPending.
                WorkerScan.CancelAsync();

                return "lockedfile";
            }
            catch (Exception ex)
            {
                // Any other failure (network, bad JSON, settings) shows the full exception text
                // and also cancels the scan.
                _ = MessageBox.Show("Are your API settings still correct? Error while uploading file: " + ex.ToString(), "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);

                WorkerScan.CancelAsync();

                return "";
            }
        }

        /// <summary>
        /// Asks the API to analyse an already known file again by posting to
        /// API_URL/hash/API_URL_ADDITION; like UploadFile, the response is not examined.
        /// </summary>
        private string RescanFile(string uplHash, string uplKey)
        {
            try
            {
                var client = new RestClient(Properties.Settings.Default.API_URL + "/" + uplHash + "/" + Properties.Settings.Default.API_URL_ADDITION);

                var request = new RestRequest("", Method.Post);
                request.AddHeader(Properties.Settings.Default.Config_API_Header_Key, uplKey);
                client.Execute(request);

                return "Complete";
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show("Are your API settings still correct? Error while requesting to re-analyze file: " + ex.ToString(), "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);

                WorkerScan.CancelAsync();

                return "";
            }
        }

        /// <summary>
        /// Runs on the UI thread. UserState carries (index, total, path, result,
        /// sha(&amp;)analysis age(&amp;)key, status text, engine names).
        /// </summary>
        private void WorkerScan_ProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            // A UserState of any other shape casts to null and the report is ignored.
            var report = e.UserState as Tuple<int, int, string, string, string, string, string>;

            if (report != null)
            {
                // 90 is used as a marker meaning "this file's result is final", not as a real
                // percentage; any other value is a live progress update.
                if (e.ProgressPercentage == 90) // after scan is complete
                {
                    // Add item to history
                    string fileSHA = (report.Item5.Split("(&)", 3, StringSplitOptions.RemoveEmptyEntries))[0];
                    // Item5 is split into at most three parts; because empty entries are removed,
                    // all of sha, age and key must be non-empty, or indexing [1] or [2] throws.
                    string analysisDays = (report.Item5.Split("(&)", 3, StringSplitOptions.RemoveEmptyEntries))[1];
                    string apiKey = (report.Item5.Split("(&)", 3, StringSplitOptions.RemoveEmptyEntries))[2];
                    // Row layout is name, path, result, date, sha, so with the name as SubItems[0]
                    // the sha sits at SubItems[4], the column the duplicate check reads.
                    var listHistory = new ListViewItem(Path.GetFileNameWithoutExtension(report.Item3))
                    {
                        SubItems =
                        {
                            report.Item3, // path
                            report.Item4, // result
                            DateTime.Today.ToString("yyyy-MM-dd"),
                            fileSHA
                        }
                    };
                    // Remove duplicate from history
                    foreach (ListViewItem item in listViewHistory.Items)
                    {
                        // SubItems[4] is the identifier column; matching entries are dropped so each
                        // file appears once, with the newest at the top.
                        if (item.SubItems[4].Text == fileSHA)
                        {
                            listViewHistory.Items.Remove(item);
                        }
                    }
                    // Add item to top of the history list
                    listViewHistory.Items.Insert(0, listHistory);
                    // Save complete history
                    SaveFileData(listViewHistory, "Data_History");

                    // Add item to final panelReport
                    scanFinalReport.Add(report.Item3 + "[&]" + report.Item4 + "[&]" + report.Item7 + "[&]" + analysisDays + "[&]" + fileSHA);

                    // Check if report panel should be shown and count
                    char resultStart = report.Item4[0];
                    // A result whose first character is '0' counts as clean; for example "0 / 70"
                    // is not counted while "3 / 70" or "12 / 70" is. An empty result string would
                    // throw here.
                    if (resultStart.ToString() != "0")
                    {
                        scanFinalReportDetections++;
                    }

                    // Save Key Usage
                    foreach (ListViewItem item in listViewAPIKey.Items)
                    {
                        // Keys are matched case-insensitively; each matching row's usage count in
                        // SubItems[1] goes up by one, and a non-numeric count is left unchanged.
                        if (item.Text.ToLower() == apiKey.ToLower())
                        {
                            if (int.TryParse(item.SubItems[1].Text, out int num))
                            {
                                item.SubItems[1].Text = (num + 1).ToString(); // upgrade value by 1
                            }
                        }
                    }
                    // save scanning count after every scan
                    SaveFileData(listViewAPIKey, "Data_API");

                    // File Count and Detection Count
                    labelCountScanTotal.Text = (Properties.Settings.Default.totalScanned).ToString();
                    // These labels show the persisted totals from settings, not counters kept in
                    // this handler.
                    labelCountDetectionTotal.Text = (Properties.Settings.Default.totalDetections).ToString();
                }
                else
                {
                    // Item1 is the zero-based index of the current file and Item2 the total count.
                    string progressPercent = "0%";
                    // The check on Item1 means the first file (index 0) shows "0%" even though the
                    // counter reads "1 / N"; a zero total also avoids dividing by zero.
                    if (report.Item1 != 0 && report.Item2 != 0) // if both are not 0
                    {
                        // Integer arithmetic: index 2 of 8 gives (3 * 100) / 8 = 37, shown as
                        // "37%"; the last file gives exactly "100%".
                        int calcPercentage = ((report.Item1 + 1) * 100) / report.Item2;
                        progressPercent = calcPercentage + "%";
                    }

                    // Shown as one-based, so index 2 of 8 reads "3 / 8".
                    string progressCompleted = (report.Item1 + 1).ToString();
                    string progressDivider = @" / ";
                    string progressTotal = (report.Item2).ToString();

                    string progressCount = progressCompleted + progressDivider + progressTotal;

                    string progressTarget = Path.GetFileNameWithoutExtension(report.Item3);

                    // scanSelected chooses which of the three scan panels receives the update; any
                    // other value updates nothing.
                    switch (scanSelected)
                    {
                        case 0: // recommended
                            labelScanRecommended2.Text = report.Item6;
                            // Centres the status label horizontally in its picture box and puts it
                            // at 19% of the box's height; a 300-wide box and a 100-wide label give
                            // x = 100.
                            labelScanRecommended2.Location = new Point(pictureBoxScanLeft.Width / 2 - labelScanRecommended2.Width / 2, (int)(pictureBoxScanLeft.Height * .19));

                            labelScanRecommended3.Text = progressPercent;
                            // "100%" is drawn at 19pt and every other value at 21pt.
                            if (progressPercent == "100%")
                            { labelScanRecommended3.Font = new Font(PFC_QD.Families[3], 19F); }
                            else { labelScanRecommended3.Font = new Font(PFC_QD.Families[3], 21F); }

                            labelScanRecommended4.Text = progressCount;
                            labelScanRecommended5.Text = progressTarget;
                            break;
                        case 1: // Process Monitor
                            labelScanProcesses2.Text = report.Item6;
                            labelScanProcesses2.Location = new Point(pictureBoxScanMiddle.Width / 2 - labelScanProcesses2.Width / 2, (int)(pictureBoxScanMiddle.Height * .19));

                            labelScanProcesses3.Text = progressPercent;
                            if (progressPercent == "100%")
                            { labelScanProcesses3.Font = new Font(PFC_QD.Families[3], 19F); }
                            else { labelScanProcesses3.Font = new Font(PFC_QD.Families[3], 21F); }

                            labelScanProcesses4.Text = progressCount;
                            labelScanProcesses5.Text = progressTarget;
                            break;
                        case 2: // Custom
                            labelScanCustom2.Text = report.Item6;
                            labelScanCustom2.Location = new Point(pictureBoxScanRight.Width / 2 - labelScanCustom2.Width / 2, (int)(pictureBoxScanRight.Height * .19));

                            labelScanCustom3.Text = progressPercent;
                            if (progressPercent == "100%")
                            { labelScanCustom3.Font = new Font(PFC_QD.Families[3], 19F); }
                            else { labelScanCustom3.Font = new Font(PFC_QD.Families[3], 21F); }

                            labelScanCustom4.Text = progressCount;
                            labelScanCustom5.Text = progressTarget;
                            break;
                    }
                }
            }
        }

        private void WorkerScan_RunWorkerCompleted(object? sender, RunWorkerCompletedEventArgs e)
        {
            // Runs whether the worker finished, was cancelled or failed; StoppedScan handles all
            // three the same way.
            StoppedScan();
        }

        /// <summary>
        /// Reads every value under each listed key and returns their data as strings; keys that do
        /// not exist add nothing.
        /// </summary>
        private static List<string> FindRegistryKeys(List<string> registryPaths)
        {
            var registryValues = new List<string>();

            foreach (string registryRoot in registryPaths)
            {
                try
                {
                    // Any path without the HKEY_LOCAL_MACHINE prefix is read from the current
                    // user's hive.
                    RegistryHive hive = RegistryHive.CurrentUser; // default hive
                    if (registryRoot.StartsWith(@"HKEY_LOCAL_MACHINE"))
                    {
                        hive = RegistryHive.LocalMachine;
                    }

                    string registryPath = "";
                    if (registryRoot.Contains("HKEY_LOCAL_MACHINE"))
                    {
                        // The hive name and its backslash are stripped, leaving the subkey path
                        // that OpenSubKey expects.
                        registryPath = registryRoot.Replace(@"HKEY_LOCAL_MACHINE\", "");
                    }
                    if (registryRoot.Contains("HKEY_CURRENT_USER"))
                    {
                        registryPath = registryRoot.Replace(@"HKEY_CURRENT_USER\", "");
                    }

                    // Open the registry key
                    using RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
                    using RegistryKey? key = baseKey.OpenSubKey(registryPath);

                    if (key != null)
                    {
                        // Get all value names under the key
                        string[] valueNames = key.GetValueNames();

                        foreach (string valueName in valueNames)
                        {
                            // Values whose data is null are skipped; every other value is turned
                            // into text with ToString.
                            string? valueData = key.GetValue(valueName)?.ToString();
                            if (valueData != null)
                            {
                                registryValues.Add(valueData);
                            }
                        }
                    }
                }
                catch (Exception) // registry path access error
                {
                    // Errors are handled per path: a message is shown and the loop goes on to the
                    // next path, so one bad key does not empty the whole result.
                    _ = MessageBox.Show("Could not get Registry keys", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }

            return registryValues;
        }

        /// <summary>
        /// Collects the text of each "execute" action from every scheduled task outside the
        /// \Microsoft\Windows\ folder, compared case-insensitively.
        /// </summary>
        private static List<string> FindScheduledTasks() // run on a thread
        {
            var taskFileList = new List<string>();
            try
            {
                using TaskService ts = new();
                IEnumerable<Microsoft.Win32.TaskScheduler.Task>? tasks = ts.AllTasks;

                // AllTasks walks every folder; a null or empty sequence returns an empty list.
                if ((tasks != null) && tasks.Any())
                {

                    foreach (Microsoft.Win32.TaskScheduler.Task task in tasks)
                    {
                        // Only run non-Microsoft system tasks
                        if (!task.Path.StartsWith(@"\Microsoft\Windows\", System.StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (Microsoft.Win32.TaskScheduler.Action action in task.Definition.Actions)
                            {
                                // The action type's enum name is lower-cased and compared with
                                // "execute", so other action kinds are left out.
                                if (action.ActionType.ToString().ToLower() == "execute")
                                {
                                    taskFileList.Add(action.ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Pass
            }

            // Any exception ends enumeration early and returns whatever was collected until then,
            // possibly nothing.
            return taskFileList;
        }

        private void goToFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listViewTrustedFiles.SelectedItems.Count > 0)
            {
                // In the trusted list SubItems[1] holds the full path (columns: name, path, date,
                // hash).
                var file = listViewTrustedFiles.SelectedItems[0].SubItems[1].Text;

                ShowFileInExplorer(file);
            }
        }

        private void viewReportToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // A "0 / 0" result marks a file that got no analysis; with no selection,
                // SelectedItems[0] throws and the catch below shows the error.
                if (listViewHistory.SelectedItems[0].SubItems[2].Text == "0 / 0")
                {
                    _ = MessageBox.Show("File was not scanned. It is likely that the file exceeded the file limit of 650MB per file.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                else
                {
                    // The report address is browserURL followed by the file's sha from
                    // SubItems[4], handed to explorer.exe to open.
                    _ = Process.Start("explorer.exe", Properties.Settings.Default.browserURL + "/" + (listViewHistory.SelectedItems[0].SubItems[4].Text));
                }
            }
            catch (Exception ex)
            {
                _ = MessageBox.Show("Could not show the report. Error: " + ex.ToString(), "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return;
        }

        private void buttonScanProcMon_Click(object sender, EventArgs e)
        {
            // Requires tempProcReviewNew to hold at least one entry; its first entry becomes the
            // file to review before switching to scan mode 3.
            procReviewFile = tempProcReviewNew[0];
            SelectScan(3);
        }

        private void buttonScanLeftReview_Click(object sender, EventArgs e)
        {
            // All three review buttons behave the same: any counted detection opens the detection
            // panel and zero opens the summary.
            if (scanFinalReportDetections > 0)
            {
                RefreshDetectionPanel();
            }
            else if (scanFinalReportDetections == 0)
            {
                RefreshNoDetectionPanel();
            }
        }

        private void buttonScanMiddleReview_Click(object sender, EventArgs e)
        {
            if (scanFinalReportDetections > 0)
            {
                RefreshDetectionPanel();
            }
            else if (scanFinalReportDetections == 0)
            {
                RefreshNoDetectionPanel();
            }
        }

        private void buttonScanRightReview_Click(object sender, EventArgs e)
        {
            if (scanFinalReportDetections > 0)
            {
                RefreshDetectionPanel();
            }
            else if (scanFinalReportDetections == 0)
            {
                RefreshNoDetectionPanel();
            }
        }

        private void RefreshDetectionPanel()
        {
            // An empty report means nothing is left to review, so the view returns to the scan
            // menu with its review buttons.
            if (scanFinalReport.Count > 0) // if detections found and scanFinalReport is not empty
            {
                panelDetection.Visible = true;
                panelScan.Visible = false;
            }
            else
            {
                SelectMenu("Scan");
                ShowPotentialReviewButtons();
                return;
            }

            // Remove clean files
            _ = scanFinalReport.RemoveAll(s => s.Split("[&]", StringSplitOptions.None)[1][0].ToString() == "0");

            // Define first scanFinalReport record variables
            string path = (scanFinalReport[0].Split("[&]", 5, StringSplitOptions.RemoveEmptyEntries))[0];
            // Fields of the first remaining record: 0 path, 1 result ratio, 2 engine names, 3
            // analysis age in days, 4 sha.
            string ratio = (scanFinalReport[0].Split("[&]", 5, StringSplitOptions.RemoveEmptyEntries))[1];
            string engineNames = (scanFinalReport[0].Split("[&]", 5, StringSplitOptions.RemoveEmptyEntries))[2];
            string lastAnalysis = (scanFinalReport[0].Split("[&]", 5, StringSplitOptions.RemoveEmptyEntries))[3];

            // Amend labels
            if (scanFinalReport.Count == 1)
            { labelDetections.Text = scanFinalReport.Count + Environment.NewLine + "detection"; }
            else
            { labelDetections.Text = scanFinalReport.Count + Environment.NewLine + "detections"; }

            labelDetectionName2.Text = Path.GetFileNameWithoutExtension(path);
            labelDetectionBy2.Text = ratio;

            // Age text: "0" becomes "today", "1" becomes "yesterday" and, for example, "5" becomes
            // "5 days ago".
            if (lastAnalysis == "0")
            { labelDetectionLast2.Text = "today"; }
            else
            if (lastAnalysis == "1")
            { labelDetectionLast2.Text = "yesterday"; }
            else
            { labelDetectionLast2.Text = lastAnalysis + " days ago"; }

            // The engine names are only reachable as a tooltip on the ratio label.
            ToolTipInformation.SetToolTip(labelDetectionBy2, engineNames);

            // Save detections incase of crash
            SaveDetectionReport();
        }

        /// <summary>
        /// Shows the summary for a scan with no detections; with an empty report it only returns to
        /// the scan menu.
        /// </summary>
        private void RefreshNoDetectionPanel()
        {
            if (scanFinalReport.Count > 0) // if scanFinalReport is not empty
            {
                panelNoDetections.Visible = true;
                panelScan.Visible = false;
            }
            else
            {
                SelectMenu("Scan");
                return;
            }

            // Every scanned file left one record, so the record count is the number of scanned
            // files.
            labelScannedFiles2.Text = scanFinalReport.Count.ToString();

            // Durations in seconds read as text with integer division: 45 gives "45 seconds", 150
            // gives "2 minutes", 7300 gives "2 hours".
            if (scanDuration == 1)
            { labelDuration2.Text = "1 second"; }
            else
            if (scanDuration == 0 || (scanDuration > 1 && scanDuration < 60))
            { labelDuration2.Text = $"{scanDuration} seconds"; }
            else
            if (scanDuration >= 60 && scanDuration < 120)
            { labelDuration2.Text = "1 minute"; }
            else
            if (scanDuration >= 120 && scanDuration < 3600)
            { labelDuration2.Text = $"{scanDuration / 60} minutes"; }
            else
            if (scanDuration >= 3600 && scanDuration < 7200)
            { labelDuration2.Text = "1 hour"; }
            else
            if (scanDuration >= 7200)
            { labelDuration2.Text = $"{scanDuration / 60 / 60} hours"; }

            labelNewUploaded2.Text = scanUploadCount.ToString();

            // Cleared so the next scan starts with an empty report; from here on both review
            // buttons lead back to the scan menu.
            scanFinalReport.Clear();

            // Set Review Buttons
            ShowPotentialReviewButtons();
        }

        private void buttonTrustFile_Click(object sender, EventArgs e)
        {
            // The current detection is always index 0; field 0 is its path and field 4 its sha.
            string fileToTrust = (scanFinalReport[0].Split("[&]", 5, StringSplitOptions.RemoveEmptyEntries))[0];
            string hashToTrust = (scanFinalReport[0].Split("[&]", 5, StringSplitOptions.RemoveEmptyEntries))[4];

            // Correct Case sensitivity issues
            bool itemExists = false;
            foreach (ListViewItem item in listViewTrustedFiles.Items)
            {
                // The hash is compared case-insensitively against the trusted list's hash column,
                // so a file is trusted only once.
                if (item.SubItems[3].Text.ToLower() == hashToTrust.ToLower())
                {
                    itemExists = true;
                    break;
                }
            }

            if (!itemExists)
            {
                var listTrusted = new ListViewItem(Path.GetFileNameWithoutExtension(fileToTrust))
                {
                    SubItems =
                    {
                        fileToTrust,
                        DateTime.Today.ToString("yyyy-MM-dd"),
                        hashToTrust
                    }
                };
                // New trusted entries go to the top with name, path, date and hash.
                listViewTrustedFiles.Items.Insert(0, listTrusted);

            }

            // Saved even when the file was already trusted.
            SaveFileData(listViewTrustedFiles, "Data_Trusted");

            // Removing index 0 before refreshing makes the next detection current; refreshing with
            // an empty list returns to the scan menu.
            scanFinalReport.RemoveAt(0);
            RefreshDetectionPanel();
        }

        private void buttonDismissFile_Click(object sender, EventArgs e)
        {
            // Dismissing drops the detection without trusting it and moves on to the next one.
            scanFinalReport.RemoveAt(0);
            RefreshDetectionPanel();
        }

        private void buttonShowFile_Click(object sender, EventArgs e)
        {
            // Opens Explorer on the current detection's path without changing the report.
            string fileToLocate = (scanFinalReport[0].Split("[&]", 5, StringSplitOptions.RemoveEmptyEntries))[0];
            ShowFileInExplorer(fileToLocate);
        }

        /// <summary>
        /// With an empty trusted list, Bratalix's own executable is trusted first. If that is the only
        /// entry and its hash still matches, only the stored path is updated, for when the exe has
        /// moved.
        /// </summary>
        private void AddBratalixTrusted()
        {
            // Only an empty list gets the executable added, with today's date and its SHA-256.
            if (listViewTrustedFiles.Items.Count == 0) // if no files are trusted
            {
                var listTrusted = new ListViewItem(Path.GetFileNameWithoutExtension(Application.ExecutablePath))
                {
                    SubItems =
                    {
                        Application.ExecutablePath,
                        DateTime.Today.ToString("yyyy-MM-dd"),
                        Get_SHA256(Application.ExecutablePath)
                    }
                };
                listViewTrustedFiles.Items.Insert(0, listTrusted);

                SaveFileData(listViewTrustedFiles, "Data_Trusted");
            }
            else if (listViewTrustedFiles.Items.Count == 1 &&
                     listViewTrustedFiles.Items[0].SubItems[3].Text == Get_SHA256(Application.ExecutablePath))
            {
                // The hash already matches, so only the stored path (SubItems[1]) is rewritten to
                // the executable's current location.
                listViewTrustedFiles.Items[0].SubItems[1].Text = Application.ExecutablePath;

                SaveFileData(listViewTrustedFiles, "Data_Trusted");
            }
        }

        private void NotifyIconBratalix_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            ShowForm();
        }

        private void openBratalixToolStripMenuItem_Click(object sender, EventArgs e)
        {
            ShowForm();
        }

        private void quitBratalixToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void ContextMenuTray_Opening(object sender, CancelEventArgs e)
        {
            // The quit entry's text follows scanInProgress each time the tray menu opens, since
            // quitting also ends a running scan.
            if (scanInProgress)
            {
                quitBratalixToolStripMenuItem.Text = "Cancel Scan and Quit";
            }
            else if (!scanInProgress)
            {
                quitBratalixToolStripMenuItem.Text = "Exit";
            }
        }

        /// <summary>
        /// Adds or removes a "Scan with Bratalix" entry on every file type for the current user
        /// only; returns true on success.
        /// </summary>
        public bool ToggleRightClickMenu(bool addMenu)
        {
            try
            {
                if (addMenu)
                {
                    using (RegistryKey startKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64))
                    {
                        // Both keys are created first and their handles disposed, then reopened
                        // writable below to set values.
                        startKey.CreateSubKey(@"Software\Classes\*\shell\Scan with Bratalix", true)?.Dispose();
                        startKey.CreateSubKey(@"Software\Classes\*\shell\Scan with Bratalix\command", true)?.Dispose();
                        using RegistryKey? viewKey = startKey.OpenSubKey(@"Software\Classes\*\shell\Scan with Bratalix", true);
                        if (viewKey != null)
                        {
                            // The executable path is quoted so paths with spaces resolve as the
                            // menu icon.
                            viewKey.SetValue(@"Icon", @"""" + Application.ExecutablePath + @"""");
                        }
                        using RegistryKey? actionKey = startKey.OpenSubKey(@"Software\Classes\*\shell\Scan with Bratalix\command", true);
                        if (actionKey != null)
                        {
                            // The default value is the command Explorer runs: the quoted
                            // executable, then the clicked file as "%1", which ProcessArguments
                            // reads as runArguments[1].
                            actionKey.SetValue(@"", @"""" + Application.ExecutablePath + @""" ""%1""");
                        }
                    }
                }
                else if (!addMenu)
                {
                    using RegistryKey startKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);
                    // DeleteSubKeyTree throws when the key does not exist, so removing an entry
                    // that is not there ends in the catch and returns false.
                    startKey.DeleteSubKeyTree(@"Software\Classes\*\shell\Scan with Bratalix");
                }

                // Saves which user the menu was last changed for, only after success.
                Properties.Settings.Default.currentUser = Environment.UserName;
                Properties.Settings.Default.Save();
                return true;
            }
            catch (Exception ex)
            {
                // The admin and 64-bit checks only add detail to the error message; they change
                // nothing.
                var adminCheck = new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent());
                bool isAdmin = adminCheck.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);

                MessageBox.Show("Could not add or remove Bratalix from the Scan Menu. Error: "
                                + ex.ToString() + ". 64bit: " + Environment.Is64BitProcess.ToString() + " . Admin: " + isAdmin.ToString(),
                                "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
        }

        private void ProcessArguments(string[] runArguments)
        {
            // runArguments[0] is the executable path, so real arguments start at index 1; anything
            // after index 1 is ignored.
            if (runArguments.Length > 1)
            {
                if (runArguments[1].Length > 0 && runArguments[1] == @"/silent")
                {
                    // "/silent" only marks the form to start hidden; it returns without calling
                    // ShowForm.
                    startHidden = true; // start minimized
                }
                else if (runArguments[1].Length > 0 && File.Exists(runArguments[1]))
                {
                    // A file argument takes priority over a running scan: that scan is stopped,
                    // and the custom list is replaced with this one file before custom scan mode 2
                    // starts.
                    if (scanInProgress)
                    {
                        StopScan();
                    }

                    customFileList.Clear();
                    customFileList.Add(runArguments[1]);
                    requestExplorerScan = true;
                    SelectMenu("Scan");
                    ShowForm();
                    SelectScan(2);
                }
                // An argument that is neither "/silent" nor an existing file is ignored and the
                // form is not shown.
                return;
            }
            ShowForm();

        }

        private void ShowForm()
        {
            // Setting TopMost and then clearing it brings the window to the front; on first launch
            // it stays topmost.
            TopMost = true; // in case its brought up by user req while already open
            Show();
            Opacity = 100;
            ShowInTaskbar = true;
            if (!Properties.Settings.Default.FirstLaunch)
                TopMost = false;
        }

        /// <summary>
        /// Opens the form straight on the scan menu.
        /// </summary>
        public void ShowFormAndGoToScan() // public version to call from Notify.cs
        {
            ShowForm();
            SelectMenu("Scan");
        }

        private void TimerArguments_Tick(object? sender, EventArgs e)
        {
            // Reload re-reads settings from storage so a pathArgument saved since this instance
            // loaded its settings is seen.
            Properties.Settings.Default.Reload();
            if (Properties.Settings.Default.pathArgument != "")
            {
                if (Properties.Settings.Default.pathArgument == "show")
                {
                    ShowForm();
                    // Cleared and saved before acting so each request is handled only once.
                    Properties.Settings.Default.pathArgument = "";
                    Properties.Settings.Default.Save();
                }
                else
                {
                    // Builds the same shape as command-line arguments, with the executable at
                    // index 0 and the path at index 1, so ProcessArguments treats it like a launch
                    // from Explorer.
                    string[] pathArray = new string[2];
                    pathArray[0] = Application.ExecutablePath;
                    pathArray[1] = Properties.Settings.Default.pathArgument;
                    Properties.Settings.Default.pathArgument = "";
                    Properties.Settings.Default.Save();

                    ProcessArguments(pathArray);
                }
            }
        }

        private void TimerWorkerCheckStop_Tick(object? sender, EventArgs e)
        {
            // Each tick requests a stop; the timer is expected to be stopped elsewhere once the
            // scan has ended.
            StopScan();
        }

        private void TimerWorkerCheckStart_Tick(object? sender, EventArgs e)
        {
            // Each tick retries starting the scan mode stored in scanRequested.
            SelectScan(scanRequested);
        }

        private void TimerAutomaticScan_Tick(object? sender, EventArgs e)
        {
            if (Properties.Settings.Default.realtimeProtection)
            {
                // Due once seven whole days have passed since the last automatic scan; a scan on
                // one Monday makes the next one due the following Monday.
                if ((DateTime.Today - Properties.Settings.Default.RealtimeProtectionLastScan).TotalDays >= 7)
                {
                    // Check if is currently doing any of the following, then make TimerAutomaticScan_Tick run every
                    // 15 mins to continue testing scan availability until automatic scan can take place
                    if (scanInProgress || // is scan in progress
                       (reviewButtonShown && Visible)) // if review button is visible and form showing then user might be reviewing scan results. clean up manually first
                    {
                        // While busy or while results may be under review, the timer checks again
                        // every 15 minutes instead of scanning.
                        TimerAutomaticScan.Interval = 900000; // every 15 mins
                        return;
                    }
                    // A visible form with no review button matches neither branch, so the interval
                    // stays as it is and the check repeats on the next tick.
                    if (!scanInProgress && // not in the middle of a scan
                        !Visible && // app is not open
                        !quitWholeApplication // user has not requested to close whole application while realtime protection is in use
                       ) // if all conditions met then do a silent scan
                    {
                        // Set date and do silent scan
                        Properties.Settings.Default.RealtimeProtectionLastScan = DateTime.Today;
                        // The date is saved before the scan starts, so a scan that fails is not
                        // retried until seven days later.
                        Properties.Settings.Default.Save();

                        // scanQuietly marks this run as silent before the recommended scan (mode
                        // 0) starts.
                        scanQuietly = true;
                        SelectScan(0);

                        // After a silent scan starts, the timer only checks once a day.
                        TimerAutomaticScan.Interval = 86400000; // every 24 hours
                        return;
                    }
                }
            }
            else if (!Properties.Settings.Default.realtimeProtection)
            {
                // With protection off the timer stops and needs to be started again elsewhere.
                TimerAutomaticScan.Stop(); // pause timer until a scan can be reinitiated by user, rather than spinning it every x milliseconds
            }
        }
    }
}
