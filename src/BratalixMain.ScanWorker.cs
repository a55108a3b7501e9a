/*
 * Manages a list view of API keys and runs a background scan that looks up files by SHA-256 hash
 * against a web API. WorkerScan_DoWork first builds entries of the form path<&>hash from the
 * source chosen by scanSelected: running processes, startup folders, temp and roaming folders, Run
 * and RunOnce registry values, scheduled tasks, a custom file list, or one review entry. It then
 * requests a report for each hash, uploading the file or asking for re-analysis when needed.
 * Results reach the form through ReportProgress as seven-part tuples, keys come from the shared
 * tempAPIList, and running totals are saved in Settings.Default.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RestSharp;
using System.Security.Cryptography;
using IWshRuntimeLibrary;
using System.Text.Json;
using Microsoft.Win32;
using System.ComponentModel;
using System.Windows.Forms;
using GarteNix.Properties;
using System.IO;
using System.Reflection;
using System.Net.Sockets;
using RestSharp.Authenticators;
using System.Text.RegularExpressions;

namespace GarteNix
{
    public partial class BratalixMain : Form
    {

        /// <summary>
        /// Adds the clipboard text as a new key at the top of the list, with "0" in its second
        /// column, unless a row with exactly the same text already exists. The comparison is
        /// case-sensitive and untrimmed, so "abc" and "abc " count as different keys. Nothing
        /// happens when the clipboard holds no text.
        /// </summary>
        private void addAPIKeyFromClipboardToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (Clipboard.ContainsText() == true)
            {
                string clipboardText = Clipboard.GetText();

                foreach (ListViewItem item in listViewAPIKey.Items)
                {
                    if (item.SubItems[0].Text == clipboardText)
                    {
                        MessageBox.Show("The API key \"" + clipboardText + "\" already exists", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }
                }
                ListViewItem itemAPI = new ListViewItem();

                itemAPI.Text = clipboardText;
                itemAPI.SubItems.Add("0");
                listViewAPIKey.Items.Insert(0, itemAPI);

                // The save call runs before the start form is notified, so KeyAdded is reached
                // only after the list, new key included, has been passed to SaveFileData.
                SaveFileData(listViewAPIKey, "Data_API");
                if (Application.OpenForms["BratalixStart"] != null && Application.OpenForms["BratalixStart"].Visible == true)
                {
                    ((BratalixStart)Application.OpenForms["BratalixStart"]).KeyAdded();
                }
                
                return;
            }
        }

        /// <summary>
        /// Acts only while the API key list is the visible one of the three list views. It removes
        /// the focused row and then saves the shortened list.
        /// </summary>
        private void removeAPIKeyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listViewTrustedFiles.Visible == false && listViewHistory.Visible == false && listViewAPIKey.Visible == true)
            {
                listViewAPIKey.Items[listViewAPIKey.FocusedItem.Index].Remove();
                SaveFileData(listViewAPIKey, "Data_API");
            }
        }

        /// <summary>
        /// On right-click the context menu is adjusted before it is shown at the cursor. Over empty
        /// space only entry 6 stays visible; over a row, entries 5 to 7 are visible. Entries 0 to 4
        /// are hidden in both cases.
        /// </summary>
        private void listViewAPIKey_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                if (listViewAPIKey.GetItemAt(e.X, e.Y) == null)
                {
                    ContextMenuLV.Items[0].Visible = false;
                    ContextMenuLV.Items[1].Visible = false;
                    ContextMenuLV.Items[2].Visible = false;
                    ContextMenuLV.Items[3].Visible = false;
                    ContextMenuLV.Items[4].Visible = false;
                    ContextMenuLV.Items[5].Visible = false;
                    ContextMenuLV.Items[6].Visible = true;
                    ContextMenuLV.Items[7].Visible = false;
                }
                else
                {
                    ContextMenuLV.Items[0].Visible = false;
                    ContextMenuLV.Items[1].Visible = false;
                    ContextMenuLV.Items[2].Visible = false;
                    ContextMenuLV.Items[3].Visible = false;
                    ContextMenuLV.Items[4].Visible = false;
                    ContextMenuLV.Items[5].Visible = true;
                    ContextMenuLV.Items[6].Visible = true;
                    ContextMenuLV.Items[7].Visible = true;
                }
                ContextMenuLV.Show(Cursor.Position);
            }
        }

        /// <summary>
        /// Copies the first column of the focused row, which is the key text itself, but only while
        /// the API key list is the visible view.
        /// </summary>
        private void copyAPIKeyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (listViewHistory.Visible == false && listViewTrustedFiles.Visible == false && listViewAPIKey.Visible == true)
            {
                Clipboard.SetText(listViewAPIKey.Items[listViewAPIKey.FocusedItem.Index].SubItems[0].Text);
            }
        }

        /// <summary>
        /// Counts timer ticks; the length of one tick depends on the timer's interval, so
        /// scanDuration is elapsed time only in those units.
        /// </summary>
        private void TimerDuration_Tick(object sender, EventArgs e)
        {
            scanDuration = scanDuration + 1;
        }

        /// <summary>
        /// Runs on the BackgroundWorker thread and hands progress to the form through
        /// ReportProgress. The percentage passed differs by phase: 60 while indexing, 80 while a
        /// file is being looked up, and 90 when a file's result is final. Every loop checks
        /// CancellationPending and, when it is set, marks e.Cancel and returns at once. Several API
        /// outcomes end the whole scan in the same way.
        /// </summary>
        private void WorkerScan_DoWork(object sender, DoWorkEventArgs e)
        {
            // Detection list of file paths with their SHA-256
            List<string> detectionList = new List<string>();
            // The tuple fields, as filled in below, are: current index, total entries, file path,
            // detection ratio, hash(&)days(&)key, status text, and the names of the detecting
            // engines. A "-" marks a field that has nothing to show yet.
            Tuple<int, int, string, string, string, string, string> report = new Tuple<int, int, string, string, string, string, string>(0, 0, "-", "-", "-", "indexing", "-");

            // Full and quick scans both start with running processes. Only the full scan goes on
            // to add startup folders, temp and roaming, registry Run keys and scheduled tasks.
            if (scanSelected == 0 || scanSelected == 1) // Full scan (0) or Quick scan (1)
            {
                      Process[] allProc = Process.GetProcesses();
                string appPathRoot = Application.ExecutablePath;
                string appSHARoot = "";
                // The scanner's own executable is hashed once, so that a copy of it under any path
                // can be left out of every source below. If hashing fails, the hash stays empty
                // and nothing is excluded.
                try { appSHARoot = Get_SHA256(appPathRoot) ?? ""; } catch { appSHARoot = ""; }
                foreach (Process prc in allProc)
                {
                    if (WorkerScan.CancellationPending == true) { e.Cancel = true; return;}
                    if (prc.ProcessName.ToLower() != "idle")
                    {
                        string eFile = "";
                        string fileSHA = "";
                        // Reading MainModule can throw for processes that cannot be opened, such
                        // as system processes. Those leave an empty path and are passed over, as
                        // is any file whose hashing throws or returns null.
                        try { eFile = prc.MainModule?.FileName ?? ""; } catch { eFile = ""; }
                        try { fileSHA = Get_SHA256(eFile) ?? ""; } catch { fileSHA = ""; }
                        if (eFile != "" && fileSHA != "") 
                        {
                            //root is same as Bratalix App
                            if (!string.IsNullOrEmpty(appSHARoot) && fileSHA == appSHARoot)
                            {
                                //skip to avoid Warning: Infinite loop!
                                continue;
                            }

                            // Entries are deduplicated by hash, not by path. A new entry is kept
                            // only if no existing entry ends with "<&>" plus this hash, so ten
                            // processes of one program yield one entry that carries the first path
                            // seen. The check walks the whole list on every file.
                            bool alreadyListed = detectionList.Any(entry => entry.EndsWith("<&>" + fileSHA));
                            if (alreadyListed == false)
                            {
                                detectionList.Add(eFile + "<&>" + fileSHA); }

                                // The report follows the brace that closes the add, so it is sent
                                // for every hashed process, whether or not it added an entry.
                                report = new Tuple<int, int, string, string, string, string, string>(0, detectionList.Count, "-", "-", "-", "indexing processes", "-");
                                WorkerScan.ReportProgress(60, report);
                            

                        }
                    }
                }
                if (scanSelected == 0) // Full scan (0)
                {
                    //Index these startup folders
                    string startFpath1 = Environment.GetFolderPath(Environment.SpecialFolder.Startup); //startup for user
                    // Both the per-user and the all-users startup folders are walked, to any
                    // depth.
                    string startFpath2 = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup); //startup for all users
                    List<string> startupFolderPaths = new List<string>();
                    startupFolderPaths.Add(startFpath1);
                    startupFolderPaths.Add(startFpath2);

                    //Index temp and roaming folder
                    string tempFpath1 = Path.GetTempPath();
                    // GetTempPath gives the current user's temp folder and ApplicationData the
                    // roaming profile. These two are searched only when the alsoScanTempRoaming
                    // setting is on.
                    string roamFpath2 = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                    List<string> tempFolderPaths = new List<string>
                    {
                        tempFpath1,
                        roamFpath2,
                    };

                    //start index startup folders
                    foreach (string drctPath in startupFolderPaths)
                    {
                        if (WorkerScan.CancellationPending == true) { e.Cancel = true; return; }

                        // GetFiles with AllDirectories builds the whole list before the loop
                        // starts. Any exception while listing, such as an unreadable subfolder, or
                        // while handling a file, lands in the empty catch and ends that folder;
                        // the next folder is still tried.
                        try
                        {
                            foreach (string fPath in System.IO.Directory.GetFiles(drctPath, "*", SearchOption.AllDirectories))
                            {
                                if (WorkerScan.CancellationPending == true) { e.Cancel = true; return; }

                                // Every file type in the startup folders is taken, except
                                // desktop.ini in any letter case.
                                if (System.IO.File.Exists(fPath) && Path.GetFileName(fPath).ToLower() != "desktop.ini")
                                {
                                    // The extension comparison is case-sensitive. Only a
                                    // lower-case ".lnk" is resolved as a shortcut; ".LNK" falls to
                                    // the plain-file branch, where the shortcut file itself is
                                    // hashed.
                                    if (Path.GetExtension(fPath) == ".lnk")
                                    {
                                        WshShell fileInfo = new WshShell();
                                        // CreateShortcut on the path of an existing .lnk loads
                                        // that shortcut, which is how its target path is read
                                        // here.
                                        IWshShortcut shellInfo = (IWshShortcut)fileInfo.CreateShortcut(fPath);

                                        // The target is hashed, stored and later uploaded, not the
                                        // .lnk file itself. Links whose target is missing are
                                        // skipped.
                                        if (shellInfo.TargetPath != "" && System.IO.File.Exists(shellInfo.TargetPath))
                                        {
                                            string fileSHA = "";
                                            try { fileSHA = Get_SHA256(shellInfo.TargetPath) ?? ""; } catch { fileSHA = ""; }
                                            if (fileSHA != "") 
                                            {
                                                //root is same as Bratalix App
                                                if (!string.IsNullOrEmpty(appSHARoot) && fileSHA == appSHARoot)
                                                {
                                                    //skip to avoid Warning: Infinite loop!
                                                    continue;
                                                }

                                                bool alreadyListed = detectionList.Any(entry => entry.EndsWith("<&>" + fileSHA));
                                                if (alreadyListed == false)
                                                {
                                                    // Processes are indexed first, so a shortcut whose
                                                    // target is already running adds nothing new here.
                                                    detectionList.Add(shellInfo.TargetPath + "<&>" + fileSHA);
                                                }
                                            
                                                report = new Tuple<int, int, string, string, string, string, string>(0, detectionList.Count, "-", "-", "-", "indexing startup folders", "-");
                                                WorkerScan.ReportProgress(60, report);


                                            } 

                                        }
                                    }
                                    else
                                    {
                                        string fileSHA = "";
                                        try { fileSHA = Get_SHA256(fPath) ?? ""; } catch { fileSHA = ""; }
                                        if (fileSHA != "") 
                                        {
                                            //root is same as Bratalix App
                                            if (!string.IsNullOrEmpty(appSHARoot) && fileSHA == appSHARoot)
                                            {
                                                //skip to avoid Warning: Infinite loop!
                                                continue;
                                            }

                                            bool alreadyListed = detectionList.Any(entry => entry.EndsWith("<&>" + fileSHA));
                                            if (alreadyListed == false) 
                                            {
                                                detectionList.Add(fPath + "<&>" + fileSHA);
                                            }
                                            
                                            report = new Tuple<int, int, string, string, string, string, string>(0, detectionList.Count, "-", "-", "-", "indexing startup folders", "-");
                                            WorkerScan.ReportProgress(60, report);
                                            
                                        }

                                    }
                                }
                            }
                        }
                        catch { }
                    }

                    //start index temp/roam folder
                    if (Settings.Default.alsoScanTempRoaming == true)
                    {
                        foreach (string drctPath in tempFolderPaths)
                        {
                            if (WorkerScan.CancellationPending == true) { e.Cancel = true; return; }

                            try
                            {
                                // Only files matching *.exe are gathered here, at any depth, so
                                // other file types in these folders are never looked up.
                                foreach (string fPath in System.IO.Directory.GetFiles(drctPath, "*.exe", SearchOption.AllDirectories))
                                {
                                    if (WorkerScan.CancellationPending == true) { e.Cancel = true; return; }

                                    if (System.IO.File.Exists(fPath) && Path.GetFileName(fPath).ToLower() != "desktop.ini")
                                    {
                                        string fileSHA = "";
                                        try { fileSHA = Get_SHA256(fPath) ?? ""; } catch { fileSHA = ""; }
                                        if (fileSHA != "") 
                                        {
                                            //root is same as Bratalix App
                                            if (!string.IsNullOrEmpty(appSHARoot) && fileSHA == appSHARoot)
                                            {
                                                //skip to avoid Warning: Infinite loop!
                                                continue;
                                            }

                                            bool alreadyListed = detectionList.Any(entry => entry.EndsWith("<&>" + fileSHA));
                                            if (alreadyListed == false)
                                            {
                                                detectionList.Add(fPath + "<&>" + fileSHA);
                                            }
                                            
                                            report = new Tuple<int, int, string, string, string, string, string>(0, detectionList.Count, "-", "-", "-", "indexing temp/roaming", "-");
                                            WorkerScan.ReportProgress(60, report);
                                    

                                        }

                                    }
                                }
                            }
                            catch { }
                        }
                    }

                    //Index startup registry
                    string hkmSR = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Run"; //local machine startup registry
                    string hkmRO = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce"; //local machine runonce registry
                    string hkcSR = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run"; //current user startup registry
                    string hkcRO = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\RunOnce"; //current user runonce registry for current user
                    // The four Run and RunOnce keys, for the machine and for the user, are read in
                    // one call. The returned values are handled as command lines, and a null
                    // result means the registry step adds nothing.
                    List<string>? filePaths = FindRegistryKeys(new List<string> { hkmSR, hkmRO, hkcSR, hkcRO });
                    if (filePaths != null)
                    {
                        foreach (string filePath in filePaths)
                        {
                            if (WorkerScan.CancellationPending == true) { e.Cancel = true; return; }

                            string cleanedFilePath = filePath;
                            // A quoted command keeps only the text inside its first pair of
                            // quotes, which drops any arguments: "\"C:\\App\\a.exe\" --min"
                            // becomes C:\App\a.exe. An unquoted value, or one with no closing
                            // quote, is hashed exactly as written, arguments included.
                            if (cleanedFilePath[0] == '"')
                            {
                                Match match = Regex.Match(cleanedFilePath, "^\"([^\"]+)\"");
                                if (match.Success)
                                {   
                                    cleanedFilePath = match.Groups[1].Value; 
                                }
                            }

                            string fileSHA = "";
                            try { fileSHA = Get_SHA256(cleanedFilePath) ?? ""; } catch { fileSHA = ""; }
                            if (fileSHA != "") 
                            {
                                //root is same as Bratalix App
                                if (!string.IsNullOrEmpty(appSHARoot) && fileSHA == appSHARoot)
                                {
                                    //skip to avoid Warning: Infinite loop!
                                    continue;
                                }

                                bool alreadyListed = detectionList.Any(entry => entry.EndsWith("<&>" + fileSHA));
                                if (alreadyListed == false)
                                {
                                    detectionList.Add(cleanedFilePath + "<&>" + fileSHA);
                                }
                                
                                report = new Tuple<int, int, string, string, string, string, string>(0, detectionList.Count, "-", "-", "-", "indexing registry", "-");
                                WorkerScan.ReportProgress(60, report);


                            }
                        }
                    }

                    //Index tasks
                    List<string>? taskEntries = FindScheduledTasks();
                    if (taskEntries != null)
                    {
                        foreach (string taskEntry in taskEntries)
                        {
                            if (WorkerScan.CancellationPending == true) { e.Cancel = true; return; }

                            // Everything is cut at the first space after the first '.' that
                            // follows the last backslash. For example, "%windir%\\sys\\a.exe /x"
                            // becomes %windir%\sys\a.exe, and then environment variables are
                            // expanded. Without a '.' after the last backslash the walk stops
                            // at the last character and the whole text is kept.
                            string cleanedTaskEntry = taskEntry.Replace("\"", "");
                            int extensionDot = cleanedTaskEntry.LastIndexOf(@"\"); // the last backslash, then the '.' after it
                            // For "C:\\Tools\\run.exe -a", the last backslash is at index 8. This
                            // loop stops on the '.' at index 12, and the next loop stops on the
                            // space at index 16, so Substring(0, 16) gives C:\Tools\run.exe.
                            do { extensionDot = extensionDot + 1; } while (extensionDot < cleanedTaskEntry.Length - 1 && cleanedTaskEntry[extensionDot].ToString() != ".");
                            int commandEnd = extensionDot; // end of the command, before its arguments
                            do
                            {
                                commandEnd = commandEnd + 1;
                                // The length check ends the walk for a command with no arguments,
                                // so the whole remaining text is kept.
                                if (commandEnd == cleanedTaskEntry.Length) { break; }

                            } while (cleanedTaskEntry[commandEnd].ToString() != " ");

                            cleanedTaskEntry = cleanedTaskEntry.Substring(0, commandEnd);
                            // Variables are expanded only after the cut, so a variable whose value
                            // contains spaces cannot shorten the path.
                            cleanedTaskEntry = Environment.ExpandEnvironmentVariables(cleanedTaskEntry);

                            string fileSHA = "";
                            try { fileSHA = Get_SHA256(cleanedTaskEntry) ?? ""; } catch { fileSHA = ""; }
                            if (fileSHA != "") 
                            {
                                //root is same as Bratalix App
                                if (!string.IsNullOrEmpty(appSHARoot) && fileSHA == appSHARoot)
                                {
                                    //skip to avoid Warning: Infinite loop!
                                    continue;
                                }

                                bool alreadyListed = detectionList.Any(entry => entry.EndsWith("<&>" + fileSHA));
                                if (alreadyListed == false)
                                {
                                    detectionList.Add(cleanedTaskEntry + "<&>" + fileSHA);
                                }
                                
                                report = new Tuple<int, int, string, string, string, string, string>(0, detectionList.Count, "-", "-", "-", "indexing task scheduler", "-");
                                WorkerScan.ReportProgress(60, report);

                            }
                        }
                    }
                
                }
            }
            else if (scanSelected == 2) //Custom scan (2)
            {
                // Each path in customFileList is hashed as given, and the scanner's own executable
                // is not excluded here.
                foreach (string fPath in customFileList)
                {
                    if (WorkerScan.CancellationPending == true) { e.Cancel = true; return; }

                    string fileSHA = "";
                    try { fileSHA = Get_SHA256(fPath) ?? ""; } catch { fileSHA = ""; }
                    if (fileSHA != "") 
                    {
                        bool alreadyListed = detectionList.Any(entry => entry.EndsWith("<&>" + fileSHA));
                        if (alreadyListed == false)
                        {
                            detectionList.Add(fPath + "<&>" + fileSHA);
                        }
                        
                        report = new Tuple<int, int, string, string, string, string, string>(0, detectionList.Count, "-", "-", "-", "indexing custom file(s)", "-");
                        WorkerScan.ReportProgress(60, report);
                    }
                }

            }
            else if (scanSelected == 3) //Review scan (3)
            {
                // A review scan looks up exactly one entry. procReviewFile already holds
                // path<&>hash, so nothing is hashed here and no indexing progress is sent.
                if (WorkerScan.CancellationPending == true) { e.Cancel = true; return; }

                // A split count of 2 cuts only at the first "<&>", so everything after that first
                // separator is taken as the hash.
                string ePath = procReviewFile.Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[0];
                string newPRSHA = procReviewFile.Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[1];

                bool alreadyListed = detectionList.Any(entry => entry.EndsWith("<&>" + newPRSHA));
                if (alreadyListed == false)
                {
                    detectionList.Add(ePath + "<&>" + newPRSHA);
                }
                
            }

            // The time is read once, so the age of every report in this scan is measured against
            // the same moment.
            DateTime dayCompare = DateTime.Now;
            // Starting at -1 makes the first entry report index 0.
            int resultCounter = -1;
            foreach (string evalResult in detectionList)
            {
                if (WorkerScan.CancellationPending == true) { e.Cancel = true; return; }

                string eFile = evalResult.Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[0];
                string fileSHA = evalResult.Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[1];
                resultCounter = resultCounter + 1;
                int scanDays = 0;
                report = new Tuple<int, int, string, string, string, string, string>(resultCounter, detectionList.Count, eFile, "-", "-", "scanning", "-");
                WorkerScan.ReportProgress(80, report);

                //perform the API call
                int totalDet = 0;
                string allDet = "";
                int numUndec = 0;
                int apiCounter = 0;
                // Each file starts with the first key in tempAPIList and apiCounter at 0. A key
                // removed from that shared list for being rejected stays removed for all the
                // following files.
                string APIkey = tempAPIList[0];

                try
                {
                    // The request repeats until the counted engines give at least one detected or
                    // undetected verdict. Branches that leave both counts at zero fall through to
                    // another request: a retry, a rate-limit wait, a lost connection, or a
                    // finished upload or re-analysis. Only a break, a return or an exception
                    // leaves early. An "oversize" upload breaks out with both counts at zero, so
                    // the result reads "0 / 0".
                    while (totalDet + numUndec == 0)
                    {
                        if (WorkerScan.CancellationPending == true) { e.Cancel = true; return; }

                        // A new client is built for each attempt, with the hash appended to the
                        // configured URL. The using declaration disposes it at the end of that
                        // iteration.
                        using var client = new RestClient(Settings.Default.API_URL + "/" + fileSHA);
                        var request = new RestRequest("", Method.Get);

                        // Header names and values, JSON property names and the status names
                        // compared below all come from Settings.Default.
                        request.AddHeader(Settings.Default.Config_API_Header_Format_1, Settings.Default.Config_API_Header_Format_2);
                        request.AddHeader(Settings.Default.Config_API_Header_Key, APIkey);
                        RestResponse response = client.Execute(request);

                        // A successful status with a body is parsed as JSON. A body that is not
                        // valid JSON makes Parse throw, and the catch at the end then stops the
                        // scan.
                        if (response.IsSuccessStatusCode == true && response.Content != null)
                        {
                            JsonElement jsonReport = JsonDocument.Parse(response.Content).RootElement;
                            // The report must hold three nested properties, the last being the
                            // results object with one entry per engine. If any of them is missing,
                            // the attempt is reported as re-trying and the request is sent again.
                            if (jsonReport.TryGetProperty(Settings.Default.Config_API_Response_1, out JsonElement dataProperty) && dataProperty.TryGetProperty(Settings.Default.Config_API_Response_2, out JsonElement attProperty) && attProperty.TryGetProperty(Settings.Default.Config_API_Response_Results, out JsonElement resultsProperty))
                            {
                                bool updateFile = true;
                                // The date is read as Unix seconds and converted to local time.
                                // scanDays counts calendar days, not 24-hour periods: a report
                                // made at 23:00 yesterday and read at 01:00 today gives 1.
                                if (attProperty.TryGetProperty(Settings.Default.Config_API_Response_Date, out JsonElement dateProperty) == true)
                                {
                                    int utcTime = dateProperty.GetInt32();
                                    DateTime time = DateTimeOffset.FromUnixTimeSeconds(utcTime).LocalDateTime;
                                    scanDays = (dayCompare.Date - time.Date).Days;

                                    // With fetchOldReports on, the report is used whatever its
                                    // age. With it off, a report 24 hours old or older is first
                                    // sent for re-analysis.
                                    if (Settings.Default.fetchOldReports == false)
                                    {
                                        //re-scan and check results every 24h
                                        DateTime time24Hplus = time.AddHours(24);
                                        // For a report made at 10:00 yesterday, time24Hplus is
                                        // 10:00 today. A check at 10:00 or later triggers
                                        // re-analysis, while one at 09:59 uses the report as it
                                        // stands.
                                        if (dayCompare >= time24Hplus)
                                        {
                                            report = new Tuple<int, int, string, string, string, string, string>(resultCounter, detectionList.Count, eFile, "-", "-", "re-analyzing", "-");
                                            WorkerScan.ReportProgress(80, report);
                                            // "Complete" waits and then polls again, and an empty
                                            // or null result ends the scan. Any other value leaves
                                            // updateFile true, so the existing results are
                                            // counted.
                                            string retryRescan = RescanFile(fileSHA, APIkey);
                                            if (retryRescan == "Complete")
                                            {
                                                // The wait is uploadTimeOut steps of 100 ms, so a
                                                // value of 300 waits about 30 seconds. Cancelling
                                                // only cuts the wait short; the scan then stops at
                                                // the cancellation check when the loop repeats.
                                                int countdown = Settings.Default.uploadTimeOut;
                                                while (countdown > 0)
                                                {
                                                    if (WorkerScan.CancellationPending == true) { break; }
                                                    countdown--;
                                                    System.Threading.Thread.Sleep(100);
                                                }

                                                // Nothing is counted, so both counts stay at zero
                                                // and the report is requested again. If its date is
                                                // still 24 hours or more in the past, re-analysis is
                                                // requested once more.
                                                updateFile = false;//Act here; no need to proceed downstream
                                            }
                                            else if (string.IsNullOrEmpty(retryRescan)) // null or empty
                                            {
                                                MessageBox.Show("Could not re-analyze this file", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                                e.Cancel = true;
                                                return;
                                            }

                                        }
                                        else if (dayCompare < time24Hplus) //under 24h
                                        {

                                            updateFile = true;
                                        }

                                    }
                                }
                                else
                                {
                                    // Without a date the report's age cannot be judged. Its
                                    // results are skipped, which leads to another request.
                                    report = new Tuple<int, int, string, string, string, string, string>(resultCounter, detectionList.Count, eFile, "-", "-", "re-trying", "-");
                                    WorkerScan.ReportProgress(80, report);
                                    updateFile = false; //Act here; no need to proceed downstream
                                }

                                if (updateFile == true)
                                {
                                    // Each property of the results object is one engine: the
                                    // property name is the engine name, and its value carries a
                                    // category string.
                                    foreach (JsonProperty engineProperties in resultsProperty.EnumerateObject())
                                    {
                                        if (WorkerScan.CancellationPending == true) { e.Cancel = true; return; }

                                        // A null category string becomes empty, which counts
                                        // toward neither total.
                                        string category = engineProperties.Value.GetProperty(Settings.Default.Config_API_Response_Category).GetString()?? "";
                                        // When eminentSelection is on, only engines named in the
                                        // semicolon-separated API_SOLUTIONSELECTION setting are
                                        // counted. Both sides are lowercased and list items are
                                        // trimmed, so "EngineA; engineB" admits an engine reported
                                        // as "ENGINEB". All other engines fall into the empty
                                        // branch.
                                        if (Settings.Default.eminentSelection == true && Array.Exists(Settings.Default.API_SOLUTIONSELECTION.ToLower().Split(";"), s => s.Trim() == engineProperties.Name.ToLower()) == false) { }
                                        else
                                        {
                                            // The category is lowercased but the configured values
                                            // are not, so they match only if stored in lower case.
                                            // With engines A and B detected and C undetected, this
                                            // gives totalDet 2, numUndec 1 and allDet "A, B".
                                            if (category.ToLower() == Settings.Default.Config_API_Response_Category_DET) //detected
                                            {
                                                totalDet++;
                                                if (allDet.Length > 0) { allDet = allDet + ", " + engineProperties.Name; } else { allDet = engineProperties.Name; }
                                            }
                                            else if (category.ToLower() == Settings.Default.Config_API_Response_Category_UDET) { numUndec++; } //undetected
                                        }
                                    }
                                }
                            }
                            else
                            {
                                //Server issue, expected data missing from JSON; retry this trying to get report
                                report = new Tuple<int, int, string, string, string, string, string>(resultCounter, detectionList.Count, eFile, "-", "-", "re-trying", "-");
                                WorkerScan.ReportProgress(80, report);
                            }
                        }
                        else
                        {
                            //No report? Upload the file then
                            if (response.StatusCode.ToString().ToLower() == Settings.Default.Config_API_No_Report_Yet)
                            {
                                report = new Tuple<int, int, string, string, string, string, string>(resultCounter, detectionList.Count, eFile, "-", "-", "uploading", "-");
                                WorkerScan.ReportProgress(80, report);
                                // Uploads use the path stored in the entry. For a startup .lnk
                                // that is the target, whose hash is the one polled.
                                string retryFupload = UploadFile(eFile, APIkey);
                                // "Complete" waits uploadTimeOut times 100 ms and then polls
                                // again, and "oversize" leaves the loop with no verdicts.
                                // "lockedfile" ends the scan with no message here, and an empty or
                                // null result warns and ends the scan. Any other value polls again
                                // at once.
                                if (retryFupload == "Complete")
                                {
                                    int countdown = Settings.Default.uploadTimeOut;
                                    while (countdown > 0)
                                    {
                                        if (WorkerScan.CancellationPending == true) { break; }
                                        countdown--;
                                        System.Threading.Thread.Sleep(100);
                                    }
                                    //Continue in "while" loop to get report
                                }
                                else if (retryFupload == "oversize")
                                {
                                    break; //break while
                                }
                                else if (retryFupload == "lockedfile")
                                {
                                    e.Cancel = true;
                                    return;
                                }
                                else if (string.IsNullOrEmpty(retryFupload)) // null or empty
                                {
                                    MessageBox.Show("Are your API settings still correct? Could not upload this file.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                                    e.Cancel = true;
                                    return;
                                }

                            }
                            else if (response.StatusCode.ToString().ToLower() == Settings.Default.Config_API_Wait)
                            {
                                //Too Many Requests

                                report = new Tuple<int, int, string, string, string, string, string>(resultCounter, detectionList.Count, eFile, "-", "-", "waiting (too many requests)", "-");
                                WorkerScan.ReportProgress(80, report);
                                // With more than one key, each rate limit moves to the next key:
                                // for keys [A, B, C], successive limits move from A to B to C, and
                                // a limit hit on C ends the scan. With a single key nothing
                                // changes and the request repeats immediately.
                                if (tempAPIList.Count > 1)
                                {
                                    if (apiCounter == tempAPIList.Count - 1)
                                    {
                                        apiCounter = 0;
                                        MessageBox.Show("It seems like you reached the API limit for today. Try again another time.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                        e.Cancel = true;
                                        return;
                                    }
                                    apiCounter++;
                                    APIkey = tempAPIList[apiCounter];
                                }
                                
                            }
                            else if (response.StatusCode.ToString().ToLower() == Settings.Default.Config_API_No_Internet)
                            {
                                //Internet connection
                                report = new Tuple<int, int, string, string, string, string, string>(resultCounter, detectionList.Count, eFile, "-", "-", "check internet connection", "-");
                                // A lost connection is only reported. The loop retries straight
                                // away, with no pause, until a response arrives or the scan is
                                // cancelled.
                                WorkerScan.ReportProgress(80, report);
                            }
                            else if (response.StatusCode.ToString().ToLower() == Settings.Default.Config_API_Incorrect_Key)
                            {
                                //Incorrect key

                                //Last key?
                                if (tempAPIList.Count <= 1)
                                {
                                    MessageBox.Show("Your API key(s) are not valid. Please update the key(s) from the Settings menu.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                    e.Cancel = true;
                                    return;
                                }
                                else if (tempAPIList.Count > 1)
                                {
                                    // The rejected key is removed, and the key that moves into
                                    // its place (or the first, after the last) is used next.
                                    tempAPIList.RemoveAt(apiCounter);
                                    // Removing a key shifts the next one into its index. With [A,
                                    // B, C] and C rejected at index 2, the list becomes [A, B];
                                    // apiCounter then equals Count and wraps to 0, so A is tried
                                    // next.
                                    if (apiCounter == tempAPIList.Count)
                                    {
                                        apiCounter = 0;
                                    }
                                    APIkey = tempAPIList[apiCounter];
                                }

                            }
                            else
                            {
                                //Not an expected response
                                MessageBox.Show("Are your API settings still correct? API bad request statuscode: " + response.StatusCode.ToString(), "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                // Any other status ends the whole scan after showing the status
                                // name.
                                e.Cancel = true;
                                return;
                            }
                        }
                    }

                    // Totals grow once per finished entry, including an "oversize" one.
                    // totalDetections rises only for entries with at least one detection, and both
                    // are saved after every file, so a later cancel keeps them.
                    Settings.Default.totalScanned = Settings.Default.totalScanned + 1;
                    if (totalDet > 0) { Settings.Default.totalDetections = Settings.Default.totalDetections + 1; }
                    Settings.Default.Save();

                    // The final tuple carries the ratio as "detected / counted", for example "2 /
                    // 3", and the hash, scanDays and answering key joined by "(&)". It also
                    // carries the engine names, with indexes 0, 0 and status "-", sent at 90.
                    report = new Tuple<int, int, string, string, string, string, string>(0, 0, eFile, totalDet.ToString() + " / " + (totalDet + numUndec).ToString(), fileSHA + "(&)" + scanDays.ToString() + "(&)" + APIkey, "-" , allDet);
                    WorkerScan.ReportProgress(90, report);
                }
                catch (Exception ex)
                {
                    //mostly because of connection error with the API, API limit or there is no report at all and failed to upload
                    MessageBox.Show("Are your API settings still correct? Error while downloading file report: " + ex.ToString(), "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The whole scan stops here rather than moving on to the next entry; the
                    // message includes the exception text.
                    e.Cancel = true;
                    return;
                }

            }//end of foreach evalResult
        }
    }
}
