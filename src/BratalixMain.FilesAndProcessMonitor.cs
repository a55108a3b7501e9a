/*
 * Shows and hides the trusted-files and history panels, keeps the trusted, history and API lists
 * on disk as tab-separated text in the per-user app-data folder, and runs a background check of
 * running processes. The process worker hashes each running executable with SHA-256 and matches
 * the hash against tempTrustedProcessesList and tempHistoryScannedList. It reports counts and
 * comma-joined names to the UI through ReportProgress on the first run and through its result at
 * the end. Executables that match neither list are queued in procReviewNewBG as "path<&>hash"
 * strings, and the completion handler copies them into procReviewNew. Edits made here to the
 * trusted and history lists are written straight back with SaveFileData.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Security;
using System.Security.Cryptography;
using System.Diagnostics;
using RestSharp;
using RestSharp.Authenticators;


namespace GarteNix
{
    public partial class BratalixMain : Form
    {

        // VIEW HISTORY 
        private void buttonViewHistory_Click(object sender, EventArgs e)
        {
            // The label text doubles as the panel state: any text other than "close" means the
            // history panel is shut, so this branch opens it, marks the label "close" and resets
            // the other two panel labels to their idle captions.
            if (labelButtonViewHistory.Text != "close")
            {
                labelButtonViewHistory.Text = "close";
                labelButtonViewTrustedFiles.Text = "trusted";
                labelButtonAPI.Text = "configure API";
                listViewAPIKey.Visible = false;
                listViewTrustedFiles.Visible = false;
                listViewHistory.Visible = true;
                listViewHistory.BringToFront();

                // View history list - color items with detections
                foreach (ListViewItem lvi in listViewHistory.Items)
                {
                    // Column 2 holds the detection result and only its first character is tested:
                    // a value starting with '0' keeps the row black, while one starting with '3'
                    // turns it red. Text[0] throws on an empty column, so every history row needs
                    // text in that column.
                    if (lvi.SubItems[2].Text[0].ToString() != "0")
                    {
                        // This is the same red that panelDetection_Paint uses for its fill, so
                        // flagged rows match the detection panel.
                        lvi.ForeColor = Color.FromArgb(230, 57, 70);
                    }
                    else
                    {
                        lvi.ForeColor = Color.Black;
                    }
                }
            }
            else
            {
                // Closing collapses the whole side menu rather than only the history panel. Just
                // the view-files button and its label stay visible, while all three lists and the
                // trusted and history buttons are hidden.
                buttonViewFiles.Visible = true;
                labelButtonViewFiles.Visible = true;
                buttonViewTrustedFiles.Visible = false;
                labelButtonViewTrustedFiles.Visible = false;
                buttonViewHistory.Visible = false;
                labelButtonViewHistory.Visible = false;
                listViewTrustedFiles.Visible = false;
                listViewHistory.Visible = false;
                listViewAPIKey.Visible = false;
            }
        }

        // SAVE AND LOAD FILES
        private void SaveFileData(ListView lvName, string storedFile)
        {
            // Each list has its own file, named by storedFile plus a fixed extension in the
            // per-user app-data folder. LoadFileData builds the same path, so the two methods read
            // and write the same file.
            string filePath = Application.UserAppDataPath + "\\" + storedFile + ".Bratalix";
            try
            {
                // StreamWriter opened with only a path overwrites the file, so the whole file is
                // rebuilt from the current list on every save, and an empty list leaves an empty
                // file.
                using (StreamWriter writer = new StreamWriter(filePath))
                {
                    foreach (ListViewItem item in lvName.Items)
                    {
                        // storedFile chooses the column layout. "Data_Trusted" writes 4
                        // tab-separated columns (name, path, date, hash), "Data_History" writes 5
                        // and "Data_API" writes 2. A row with fewer sub-items than its layout
                        // throws, and that lands in the catch below.
                        if (storedFile == "Data_Trusted")
                        {
                            writer.WriteLine($"{item.SubItems[0].Text}\t{item.SubItems[1].Text}\t{item.SubItems[2].Text}\t{item.SubItems[3].Text}");
                        }
                        else if (storedFile == "Data_History")
                        {
                            writer.WriteLine($"{item.SubItems[0].Text}\t{item.SubItems[1].Text}\t{item.SubItems[2].Text}\t{item.SubItems[3].Text}\t{item.SubItems[4].Text}");
                        }
                        else if (storedFile == "Data_API")
                        {
                            writer.WriteLine(item.SubItems[0].Text + "\t" + item.SubItems[1].Text);
                        }
                    }
                }
            }
            catch
            {
                // I/O errors and missing sub-items both end here. Rows written before the failure
                // stay in the file, because disposing the writer flushes them.
                MessageBox.Show($"Can't save files to disk.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

        }

        // LOAD FILES ON STARTUP
        private void LoadFileData(ListView lvName, string storedFile)
        {
            string filePath = Application.UserAppDataPath + "\\" + storedFile + ".Bratalix";
            try
            {
                // A missing file leaves the list exactly as it was, so the first start needs no
                // data file.
                if (File.Exists(filePath))
                {
                    // Clear runs before BeginUpdate, and the adds between BeginUpdate and
                    // EndUpdate are batched so the list redraws once rather than once per row.
                    lvName.Items.Clear();
                    lvName.BeginUpdate();
                    using (StreamReader reader = new StreamReader(filePath))
                    {
                        {

                            string line;
                            while ((line = reader.ReadLine()) != null)
                            {
                                // A line is kept only when its field count matches the layout
                                // SaveFileData writes for that file. For example, a 3-field line
                                // in Data_Trusted is skipped without any message.
                                string[] data = line.Split('\t');

                                if (data.Length == 4 && storedFile == "Data_Trusted")
                                {
                                    // The string-array constructor makes data[0] the item text and
                                    // the remaining fields its sub-items, which rebuilds the same
                                    // column order that was saved.
                                    ListViewItem newItem = new ListViewItem(data);
                                    lvName.Items.Add(newItem);
                                }
                                else if (data.Length == 5 && storedFile == "Data_History")
                                {
                                    ListViewItem newItem = new ListViewItem(data);
                                    lvName.Items.Add(newItem);
                                }
                                else if (data.Length == 2 && storedFile == "Data_API")
                                {
                                    ListViewItem newItem = new ListViewItem(data);
                                    lvName.Items.Add(newItem);
                                }
                            }
                        }
                    }
                    lvName.EndUpdate();
                }
            }
            catch
            {
                // Read errors only show a message, and rows added before the error stay in the
                // list.
                MessageBox.Show($"Can't load files to disk.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // ON CLOSE
        private void BratalixMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // PFC_CA and PFC_QD are disposed first. The workers are then only asked to stop:
            // CancelAsync sets CancellationPending and does not wait, so WorkerProcMon stops at
            // its next per-process check.
            PFC_CA.Dispose();
            PFC_QD.Dispose();
            if (WorkerProcMon.IsBusy)
            {
                WorkerProcMon.CancelAsync();
            }
            if (WorkerScan.IsBusy)
            {
                WorkerScan.CancelAsync();
            }

        }

        // COPY NAME TO CLIPBOARD CONTEXT
        private void nameToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // A copy happens only when exactly one of the two lists is visible; with both or
            // neither shown the click does nothing. The item text is column 0, the file name.
            if (listViewTrustedFiles.Visible && !listViewHistory.Visible)
            {
                Clipboard.SetText(listViewTrustedFiles.Items[listViewTrustedFiles.FocusedItem.Index].Text);
            }
            else if (!listViewTrustedFiles.Visible && listViewHistory.Visible)
            {
                Clipboard.SetText(listViewHistory.Items[listViewHistory.FocusedItem.Index].Text);
            }
        }

        // COPY FILE PATH TO CLIPBOARD CONTEXT
        private void pathToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Column 1 holds the full path in both the trusted and the history layout.
            if (listViewTrustedFiles.Visible && !listViewHistory.Visible)
            {
                Clipboard.SetText(listViewTrustedFiles.Items[listViewTrustedFiles.FocusedItem.Index].SubItems[1].Text);
            }
            else if (!listViewTrustedFiles.Visible && listViewHistory.Visible)
            {
                Clipboard.SetText(listViewHistory.Items[listViewHistory.FocusedItem.Index].SubItems[1].Text);
            }
        }

        // COPY IDENTIFIER TO CLIPBOARD CONTEXT
        private void identifierToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // The identifier sits in a different column in each list: column 3 (the SHA-256 hash)
            // in trusted rows and column 4 in history rows. This handler also requires the API
            // list to be hidden.
            if (listViewTrustedFiles.Visible && !listViewHistory.Visible && !listViewAPIKey.Visible)
            {
                Clipboard.SetText(listViewTrustedFiles.Items[listViewTrustedFiles.FocusedItem.Index].SubItems[3].Text);
            }
            else if (!listViewTrustedFiles.Visible && listViewHistory.Visible && !listViewAPIKey.Visible)
            {
                Clipboard.SetText(listViewHistory.Items[listViewHistory.FocusedItem.Index].SubItems[4].Text);
            }
        }

        // ADD FILE TO TRUSTED FILES
        private void addFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Each file picked in the dialog is checked against the trusted list and handled on
            // its own.
            OpenCustomFileDialog.Title = "Choose file(s) to trust";
            DialogResult dialogResult = OpenCustomFileDialog.ShowDialog();
            if (dialogResult == DialogResult.OK)
            {
                foreach (string file in OpenCustomFileDialog.FileNames)
                {
                    bool hashFound = false, nameFound = false;
#pragma warning disable CS8600, CS8602
                    string newSHA2Key = Get_SHA256(Path.GetFullPath(file));
#pragma warning restore CS8600, CS8602
                    // A failed hash returns from the whole handler, so later files in the same
                    // selection are skipped. Files handled before it have already been added and
                    // saved.
                    if (newSHA2Key == "" | newSHA2Key == null)
                    {

                        MessageBox.Show("Could not get the SHA256 hash from this file. Cancelling.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Every row is tested for two separate matches. hashFound is set when column 3
                    // equals the new hash, ignoring case, and nameFound when column 1 equals the
                    // chosen path exactly. The four combinations choose the branch below.
                    foreach (ListViewItem currentItem in listViewTrustedFiles.Items)
                    {
                        string oldPath = currentItem.SubItems[1].Text;
                        string oldSHA2Key = currentItem.SubItems[3].Text;
                        if (oldSHA2Key != "" && (newSHA2Key != "" && oldSHA2Key.ToLower() == newSHA2Key.ToLower()))
                        {
                            hashFound = true;
                        }
                        if (oldPath == file)
                        {
                            nameFound = true;
                        }
                    }
                    // Neither matched, so a new row of name, path, today's date as yyyy-MM-dd and
                    // hash is inserted at the top, and the list is saved at once.
                    if (!hashFound && !nameFound)
                    {
                        // RESTORE EVERYTHING AS PER USUAL
                        ListViewItem newItem = new ListViewItem();
                        newItem.Text = Path.GetFileNameWithoutExtension(file);
                        newItem.SubItems.Add(file);
                        newItem.SubItems.Add(DateTime.Today.ToString("yyyy-MM-dd"));
                        newItem.SubItems.Add(Get_SHA256(file));
                        listViewTrustedFiles.Items.Insert(0, newItem);
                        SaveFileData(listViewTrustedFiles, "Data_Trusted");
                    }
                    else if (hashFound & nameFound)
                    {
                        // The same content already exists at the same path, so only a message is
                        // shown and the list is left unchanged.
                        MessageBox.Show("This file already exists", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }

                    else if (hashFound && !nameFound)
                    {
                        // Same content at a new path. Example: the list holds C:\A\app.exe with
                        // hash H, and the user picks D:\B\app.exe, which also hashes to H. On Yes,
                        // rows whose column 3 equals H are removed, and a new row for D:\B\app.exe
                        // is inserted at index 0 and saved. No leaves the list unchanged.
                        DialogResult answer = MessageBox.Show("It seems like this application changed its location since you added it last time. Do you want to update the path?", "Bratalix", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (answer == DialogResult.Yes)
                        {
                            foreach (ListViewItem currentItem in listViewTrustedFiles.Items)
                            {
                                if (currentItem.SubItems[3].Text == newSHA2Key)
                                {
                                    listViewTrustedFiles.Items.Remove(currentItem);
                                }
                            }

                            // RESTORE EVERYTHING AS PER USUAL
                            ListViewItem newItem = new ListViewItem();
                            newItem.Text = Path.GetFileNameWithoutExtension(file);
                            newItem.SubItems.Add(file);
                            newItem.SubItems.Add(DateTime.Today.ToString("yyyy-MM-dd"));
                            newItem.SubItems.Add(Get_SHA256(file));
                            listViewTrustedFiles.Items.Insert(0, newItem);
                            SaveFileData(listViewTrustedFiles, "Data_Trusted");
                        }


                    }

                    else if (!hashFound & nameFound)
                    {
                        // Same path but a different hash, meaning the file's content changed since
                        // it was trusted. On Yes, rows with that exact path are dropped and the
                        // row is added again with the new hash and today's date.
                        DialogResult answer = MessageBox.Show("It seems like this application changed or updated since you added it last time. Do you want to update the identifier?", "Bratalix", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                        if (answer == DialogResult.Yes)
                        {
                            foreach (ListViewItem currentItem in listViewTrustedFiles.Items)
                            {
                                if (currentItem.SubItems[1].Text == file)
                                {
                                    listViewTrustedFiles.Items.Remove(currentItem);
                                }
                            }

                            // RESTORE EVERYTHING AS PER USUAL
                            ListViewItem newItem = new ListViewItem();
                            newItem.Text = Path.GetFileNameWithoutExtension(file);
                            newItem.SubItems.Add(file);
                            newItem.SubItems.Add(DateTime.Today.ToString("yyyy-MM-dd"));
                            newItem.SubItems.Add(Get_SHA256(file));
                            listViewTrustedFiles.Items.Insert(0, newItem);
                            SaveFileData(listViewTrustedFiles, "Data_Trusted");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Hashes the whole file stream. BitConverter gives uppercase pairs such as "AB-CD-…", and
        /// removing the dashes leaves 64 hex characters. Any exception, such as a missing, locked
        /// or unreadable file, returns null, which callers treat as no hash.
        /// </summary>
        private static string Get_SHA256(string fullPath)
        {
            try
            {
                using (SHA256 sha256 = SHA256.Create())
                {
                    using (var stream = File.OpenRead(fullPath))
                    {
                        return BitConverter.ToString(sha256.ComputeHash(stream)).Replace("-", "");
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        // REMOVE ITEM FROM LIST
        private void RemoveFileToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // ModifierKeys must equal Keys.Control exactly, so Ctrl+Shift falls through to the
            // single-row branch. With Ctrl held and the prompt confirmed, the whole visible list
            // is cleared; otherwise only the focused row is removed. In both cases the matching
            // file is rewritten at once.
            if (ModifierKeys == Keys.Control)
            {
                if (MessageBox.Show("Are you sure you want to remove all files from this list?", "Bratalix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    // When both lists or neither are visible, the confirmed clear changes nothing.
                    if (listViewTrustedFiles.Visible && !listViewHistory.Visible)
                    {
                        // REMOVE ALL FROM TRUSTEDLIST 
                        listViewTrustedFiles.Items.Clear();
                        SaveFileData(listViewTrustedFiles, "Data_Trusted");
                    }
                    else if (!listViewTrustedFiles.Visible && listViewHistory.Visible)
                    {
                        // REMOVE ALL FROM HISTORY
                        listViewHistory.Items.Clear();
                        SaveFileData(listViewHistory, "Data_History");
                    }
                }
            }
            else
            {
                // Removal uses FocusedItem, the row that last had focus, which may differ from the
                // row under the pointer.
                if (listViewTrustedFiles.Visible && !listViewHistory.Visible)
                {
                    // REMOVE SELECTED FROM TRUSTEDLIST 
                    listViewTrustedFiles.Items[listViewTrustedFiles.FocusedItem.Index].Remove();
                    SaveFileData(listViewTrustedFiles, "Data_Trusted");
                }
                else if (!listViewTrustedFiles.Visible && listViewHistory.Visible)
                {
                    // REMOVE SELECTED FROM HISTORY
                    listViewHistory.Items[listViewHistory.FocusedItem.Index].Remove();
                    SaveFileData(listViewHistory, "Data_History");
                }
            }
        }

        // OPEN MENU STRIP - HISTORY 
        private void listViewHistory_MouseUp(object sender, MouseEventArgs e)
        {
            // ContextMenuLV is shared by both lists, and each MouseUp handler sets the visibility
            // of items 0 to 7 by index. The menu's item order must therefore match these indexes,
            // or the wrong entries appear.
            if (e.Button == MouseButtons.Right)
            {
                // A right click on empty space in the history list hides items 0 to 7 and returns
                // before Show, so no menu opens.
                if (listViewHistory.GetItemAt(e.X, e.Y) == null)
                {
                    // NOTHING SELECTED, SO HIDE EVERYTHING AND SHOW NO MENU
                    ContextMenuLV.Items[0].Visible = false; // OPEN IN FOLDER
                    ContextMenuLV.Items[1].Visible = false; // SEPARATOR
                    ContextMenuLV.Items[2].Visible = false; // COPY NAME
                    ContextMenuLV.Items[3].Visible = false; // SEPARATOR
                    ContextMenuLV.Items[4].Visible = false; // COPY FILE PATH
                    ContextMenuLV.Items[5].Visible = false; // SEPARATOR
                    ContextMenuLV.Items[6].Visible = false; // COPY IDENTIFIER
                    ContextMenuLV.Items[7].Visible = false; // REMOVE FILE
                    return;
                }
                else
                {
                    // On a history row, only separator 1, copy name and copy path are shown.
                    ContextMenuLV.Items[0].Visible = false; // OPEN IN FOLDER
                    ContextMenuLV.Items[1].Visible = true; // SEPARATOR
                    ContextMenuLV.Items[2].Visible = true; // COPY NAME
                    ContextMenuLV.Items[3].Visible = false; // SEPARATOR
                    ContextMenuLV.Items[4].Visible = true; // COPY FILE PATH
                    ContextMenuLV.Items[5].Visible = false; // SEPARATOR
                    ContextMenuLV.Items[6].Visible = false; // COPY IDENTIFIER
                    ContextMenuLV.Items[7].Visible = false; // REMOVE FILE
                }
                // Cursor.Position is in screen coordinates, which is what
                // ContextMenuStrip.Show(Point) expects, so the menu opens at the pointer.
                ContextMenuLV.Show(Cursor.Position);
            }
        }

        private void listViewTrustedFiles_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Right)
            {
                // Unlike the history handler, empty space in the trusted list still opens the
                // menu, with separator 3 as the only one of items 0 to 7 left visible.
                if (listViewTrustedFiles.GetItemAt(e.X, e.Y) == null)
                {

                    // NOTHING SELECTED, SO DISABLE REMOVE, COPY, AND OPEN PATH
                    ContextMenuLV.Items[0].Visible = false; // OPEN IN FOLDER
                    ContextMenuLV.Items[1].Visible = false; // SEPARATOR
                    ContextMenuLV.Items[2].Visible = false; // COPY NAME
                    ContextMenuLV.Items[3].Visible = true; // SEPARATOR
                    ContextMenuLV.Items[4].Visible = false; // COPY FILE PATH
                    ContextMenuLV.Items[5].Visible = false; // SEPARATOR
                    ContextMenuLV.Items[6].Visible = false; // COPY IDENTIFIER
                    ContextMenuLV.Items[7].Visible = false; // REMOVE FILE
                }
                else
                {
                    // On a trusted row, open-in-folder, copy name, separator 3 and copy path are
                    // shown. Copy identifier and remove stay hidden here as well.
                    ContextMenuLV.Items[0].Visible = true; // OPEN IN FOLDER
                    ContextMenuLV.Items[1].Visible = false; // SEPARATOR
                    ContextMenuLV.Items[2].Visible = true; // COPY NAME
                    ContextMenuLV.Items[3].Visible = true; // SEPARATOR
                    ContextMenuLV.Items[4].Visible = true; // COPY FILE PATH
                    ContextMenuLV.Items[5].Visible = false; // SEPARATOR
                    ContextMenuLV.Items[6].Visible = false; // COPY IDENTIFIER
                    ContextMenuLV.Items[7].Visible = false; // REMOVE FILE
                }
                ContextMenuLV.Show(Cursor.Position);
            }
        }

        // BACKGROUND WORKER - PROCESS MONITORING
        private void WorkerProcMon_DoWork(object sender, DoWorkEventArgs e)
        {

            // Takes one snapshot of the running processes, so a process started after this call is
            // only seen on the next run. The counts and name strings are locals that reach the UI
            // only through ReportProgress and e.Result.
            Process[] procList = Process.GetProcesses();

            int localProcCount = 0;
            int localSafeCount = 0;
            int localDangCount = 0;
            string dangerousNames = "";
            string safeNames = "";

            // procReviewNewBG is the list shared with WorkerProcMon_RunWorkerCompleted. It is
            // emptied at the start of each run and copied out only when a run finishes without
            // error or cancel.
            procReviewNewBG.Clear();
            // localHash removes duplicates by content. Three instances of one executable count
            // once, and two paths with identical bytes also count once, under whichever process
            // comes first.
            List<string> localHash = new List<string>();
            foreach (Process process in procList)
            {
                // The idle process is skipped by name, ignoring case.
                if (process.ProcessName.ToLower() != "idle") // NOT IDLE PROCESS
                {
                    string tempFilePath = "";
                    try
                    {
                        // MainModule throws for processes that cannot be inspected, such as
                        // protected or other-user processes. The catch turns these into an empty
                        // path, so such processes are skipped and never counted.
                        tempFilePath = process.MainModule?.FileName ?? "";
                    }
                    catch
                    {
                        tempFilePath = "";
                    }
                    if (tempFilePath != "" && tempFilePath != null)
                    {
                        // An executable that cannot be read is skipped as well, so localProcCount
                        // only counts distinct hashes that were actually computed.
                        string checksum = Get_SHA256(tempFilePath) ?? "";
                        if (checksum != "" && checksum != null)
                        {
                            if (!localHash.Contains(checksum))
                            {
                                // localProcCount is the total of distinct readable hashes, and the
                                // new count shown in the UI is this total minus the safe and
                                // dangerous counts.
                                localProcCount++;
                                localHash.Add(checksum);

                                bool procFound = false;
                                bool histFound = false;

                                // TRUSTED FILES 
                                if (tempTrustedProcessesList.Count > 0)
                                {

                                    // This is a linear, case-insensitive scan of the trusted
                                    // hashes. The first match counts the process as safe and
                                    // appends its file name, so three matches produce "a, b, c".
                                    // The break stops at the first match.
                                    foreach (string TrustedProcess in tempTrustedProcessesList)
                                    {
                                        if (TrustedProcess.ToLower() == checksum.ToLower())
                                        {
                                            localSafeCount++;
                                            procFound = true;
                                            // safeNames TOOLTIP
                                            if (safeNames.Length == 0)
                                            {
                                                safeNames = Path.GetFileNameWithoutExtension(tempFilePath);
                                                break;
                                            }
                                            else
                                            {
                                                if (safeNames.Length < 1)
                                                    break;
                                                else
                                                {
                                                    // WITH COMMA
                                                    safeNames += ", " + Path.GetFileNameWithoutExtension(tempFilePath);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }


                                // HISTORY SCAN RESULT 
                                if (tempHistoryScannedList.Count > 0 && !procFound)
                                {
                                    foreach (string HistoryItem in tempHistoryScannedList)
                                    {
                                        string[] HistoryItemSplit = HistoryItem.Split("{&}", StringSplitOptions.None);
                                        // History entries are "hash{&}flag". A hash counts here
                                        // only when the flag is "true", and the match goes into
                                        // the third count and the dangerousNames tooltip. An entry with
                                        // no "{&}" gives a one-element array, so reading index 1
                                        // throws and ends the worker with an error.
                                        if (HistoryItemSplit[0].ToLower() == checksum.ToLower() && HistoryItemSplit[1].ToLower() == "true") // HISTORYLIST HAS DETECTED AND GIVEN HASH
                                        {
                                            localDangCount++;
                                            histFound = true;
                                            // dangerousNames TOOLTIP
                                            if (dangerousNames.Length == 0)
                                            {
                                                dangerousNames = Path.GetFileNameWithoutExtension(tempFilePath);
                                                break;
                                            }
                                            else
                                            {
                                                if (dangerousNames.Length < 1)
                                                    break;
                                                else
                                                {
                                                    // WITH COMMA
                                                    dangerousNames += ", " + Path.GetFileNameWithoutExtension(tempFilePath);
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }

                                // A process is queued for review when it matched neither list.
                                // This includes a hash whose history entry has a flag other than
                                // "true": "H{&}false" leaves it queued as "C:\x\y.exe<&>H".
                                if (!procFound && !histFound)
                                {
                                    // The "<&>" separator is what the review buttons split on,
                                    // with a limit of 2, to get the path back as part 0 and the
                                    // hash as part 1.
                                    procReviewNewBG.Add(tempFilePath + "<&>" + checksum);
                                }
                            }
                        }
                    }
                }

                // Each Process object is disposed once it has been checked, which releases its
                // handle before the loop moves on.
                process.Dispose();

                // PROCMON FIRST RUN - BETTER RESPONSIVENESS 
                if (firstRun == true)
                {
                    // REPORT 
                    Tuple<int, int, int, string, string> procMonResults = new Tuple<int, int, int, string, string>(localProcCount, localSafeCount, localDangCount, dangerousNames, safeNames);
                    // The tuple carries the distinct total, the safe count, the dangerous count,
                    // the dangerous names and the safe names, in that order. The percentage 60 is
                    // not read by WorkerProcMon_ProgressChanged.
                    WorkerProcMon.ReportProgress(60, procMonResults);
                }

                // Cancellation is checked once per process. Setting e.Cancel makes the completion
                // handler see Cancelled, and in that case no result is produced.
                if (WorkerProcMon.CancellationPending)
                {
                    e.Cancel = true;
                    return;
                }
                // END THE RESULT LOOP    
            }
            // END THE PROCESS LOOP    

            // REPORT - END    
            e.Result = new Tuple<int, int, int, string, string>(localProcCount, localSafeCount, localDangCount, dangerousNames, safeNames);
        }

        private void WorkerProcMon_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The as-cast leaves UserState null for any other payload, which skips the update. The
            // new count is derived from the totals: 40 distinct hashes with 30 trusted and 2
            // flagged shows 8.
            Tuple<int, int, int, string, string> UserState = e.UserState as Tuple<int, int, int, string, string>;
            if (UserState != null)
            {
                // UPDATE TEXT
                labelNewProcCount.Text = (UserState.Item1 - UserState.Item2 - UserState.Item3).ToString();
                labelSafeProcCount.Text = (UserState.Item2).ToString();
                labelDangerousProcCount.Text = (UserState.Item3).ToString();
                ToolTipInformation.SetToolTip(labelDangerousProcCount, UserState.Item4);
                ToolTipInformation.SetToolTip(labelSafeProcCount, UserState.Item5);
            }
        }

        private void WorkerProcMon_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // firstRun is cleared on every completion, including errors and cancels, so only the
            // very first run reports progress per process.
            firstRun = false;

            // After an error or a cancel, the counts and procReviewNew keep their previous values.
            // Unless the app is quitting, the status switches to waiting and the review buttons
            // are turned off.
            if (e.Error != null || e.Cancelled)
            {
                // VIEW CHANGE
                if (!quitWholeApplication)
                {
                    labelLive.Text = "W A I T I N G";
                    // The label is centred horizontally and placed at 14% of the picture's height.
                    // For a width of 400 and a label 120 wide, x = 200 − 60 = 140. The position is
                    // computed after Text is set, so the current label width is used.
                    labelLive.Location = new Point((pictureBoxStartRight.Width / 2) - (labelLive.Width / 2), (int)(pictureBoxStartRight.Height * 0.14));
                    ToggleNewButtons(false);
                }
            }
            else
            {
                // Update intelligence info

                procReviewNew.Clear();
                // The worker's list is copied into procReviewNew only here, after a run that ended
                // without error or cancel.
                procReviewNew.AddRange(procReviewNewBG);

                Tuple<int, int, int, string, string> UserState = e.Result as Tuple<int, int, int, string, string>;
                if (UserState != null)
                {
                    // UPDATE TEXT
                    int proccount = UserState.Item1 - UserState.Item2 - UserState.Item3;
                    // Zero new processes turns the review buttons off; any positive count turns
                    // them on.
                    if (proccount == 0) // NO NEW PRIORITIES, DISABLE REVIEW BUTTON
                        ToggleNewButtons(false);
                    else // YOU HAVE PRIORITIES 
                        ToggleNewButtons(true);

                    labelNewProcCount.Text = proccount.ToString();
                    labelSafeProcCount.Text = (UserState.Item2).ToString();
                    labelDangerousProcCount.Text = (UserState.Item3).ToString();
                    ToolTipInformation.SetToolTip(labelDangerousProcCount, UserState.Item4);
                    ToolTipInformation.SetToolTip(labelSafeProcCount, UserState.Item5);
                }
                // The text and position are reset only when the label is not already live, so
                // normal runs leave the layout untouched.
                if (labelLive.Text != "L I V E")
                {
                    labelLive.Text = "L I V E";
                    labelLive.Location = new Point((pictureBoxStartRight.Width / 2) - (labelLive.Width / 2), (int)(pictureBoxStartRight.Height * 0.14));
                }
            }
        }

        private void panelDetection_Paint(object sender, PaintEventArgs e)
        {
            int width = panelDetection.Width;
            // Only the top 85% of the panel is filled: a panel 200 pixels high gets a 170-pixel
            // band. The using declaration disposes the brush when the method returns.
            int height = (int)(panelDetection.Height * 0.85);
            using Brush fillBrush = new SolidBrush(Color.FromArgb(230, 57, 70));
            e.Graphics.FillRectangle(fillBrush, 0, 0, width, height);
        }

        private void buttonDismissFile_MouseEnter(object sender, EventArgs e)
        {
            // Every Properties.Resources image property returns a new Bitmap each time it is read.
            // Disposing the image being replaced stops repeated hover in and out from piling up
            // bitmaps. The same pattern repeats for each hover button below.
            if (buttonDismissFile.Image != null)
            {
                buttonDismissFile.Image.Dispose();
            }

            buttonDismissFile.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonDismissFile_MouseLeave(object sender, EventArgs e)
        {
            if (buttonDismissFile.Image != null)
            {
                buttonDismissFile.Image.Dispose();
            }

            // Leaving the button puts back the unpressed image, after disposing the pressed one.
            buttonDismissFile.Image = Properties.Resources.Dashboard_Button_White;

        }

        private void buttonShowFile_MouseEnter(object sender, EventArgs e)
        {
            if (buttonShowFile.Image != null)
            {
                buttonShowFile.Image.Dispose();
            }

            // This has the same hover swap as buttonDismissFile: the old image is disposed and a
            // fresh pressed bitmap is assigned.
            buttonShowFile.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonShowFile_MouseLeave(object sender, EventArgs e)
        {
            if (buttonShowFile.Image != null)
            {
                buttonShowFile.Image.Dispose();
            }
            buttonShowFile.Image = Properties.Resources.Dashboard_Button_White;
        }

        private void buttonTrustFile_MouseEnter(object sender, EventArgs e)
        {
            // This has the same dispose-then-assign hover swap as the other dashboard buttons.
            if (buttonTrustFile.Image != null)
            {
                buttonTrustFile.Image.Dispose();
            }

            buttonTrustFile.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonTrustFile_MouseLeave(object sender, EventArgs e)
        {
            if (buttonTrustFile.Image != null)
            {
                buttonTrustFile.Image.Dispose();
            }
            buttonTrustFile.Image = Properties.Resources.Dashboard_Button_White;
        }

        private void panelProcCheck_Paint(object sender, PaintEventArgs e)
        {
            int width = panelProcCheck.Width;
            // This uses the same 85% fill as panelDetection, in light blue.
            int height = (int)(panelProcCheck.Height * 0.85);
            using Brush fillBrush = new SolidBrush(Color.FromArgb(170, 220, 230));
            e.Graphics.FillRectangle(fillBrush, 0, 0, width, height);
        }

        private void buttonTrustProc_MouseEnter(object sender, EventArgs e)
        {
            // This has the same dispose-then-assign hover swap as the other dashboard buttons.
            if (buttonTrustProc.Image != null)
            {
                buttonTrustProc.Image.Dispose();
            }

            buttonTrustProc.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonTrustProc_MouseLeave(object sender, EventArgs e)
        {
            if (buttonTrustProc.Image != null)
            {
                buttonTrustProc.Image.Dispose();
            }
            buttonTrustProc.Image = Properties.Resources.Dashboard_Button_White;
        }

        private void buttonDismissProc_MouseEnter(object sender, EventArgs e)
        {
            if (buttonDismissProc.Image != null)
            {
                buttonDismissProc.Image.Dispose();
            }

            buttonDismissProc.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonDismissProc_MouseLeave(object sender, EventArgs e)
        {
            if (buttonDismissProc.Image != null)
            {
                buttonDismissProc.Image.Dispose();
            }
            buttonDismissProc.Image = Properties.Resources.Dashboard_Button_White;
        }

        private void buttonShowProcPath_MouseEnter(object sender, EventArgs e)
        {
            // This has the same dispose-then-assign hover swap as the other dashboard buttons.
            if (buttonShowProcPath.Image != null)
            {
                buttonShowProcPath.Image.Dispose();
            }

            buttonShowProcPath.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonShowProcPath_MouseLeave(object sender, EventArgs e)
        {
            if (buttonShowProcPath.Image != null)
            {
                buttonShowProcPath.Image.Dispose();
            }
            buttonShowProcPath.Image = Properties.Resources.Dashboard_Button_White;
        }

        private void panelNoDetections_Paint(object sender, PaintEventArgs e)
        {
            int width = panelNoDetections.Width;
            // This has the same 85% light-blue fill as panelProcCheck.
            int height = (int)(panelNoDetections.Height * 0.85);
            using Brush fillBrush = new SolidBrush(Color.FromArgb(170, 220, 230));
            e.Graphics.FillRectangle(fillBrush, 0, 0, width, height);
        }


        private void buttonScanProcMon_MouseEnter(object sender, EventArgs e)
        {
            // This has the same dispose-then-assign hover swap as the other dashboard buttons.
            if (buttonScanProcMon.Image != null)
            {
                buttonScanProcMon.Image.Dispose();
            }

            buttonScanProcMon.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonScanProcMon_MouseLeave(object sender, EventArgs e)
        {
            if (buttonScanProcMon.Image != null)
            {
                buttonScanProcMon.Image.Dispose();
            }

            buttonScanProcMon.Image = Properties.Resources.Dashboard_Button_White;
        }

        private void buttonShowProcPath_Click(object sender, EventArgs e)
        {
            // Only the first pending entry, tempProcReviewNew[0], is shown. With a split limit of
            // 2, part 0 is the path even if the hash part holds another "<&>". The list must hold
            // at least one entry.
            string firstPath = tempProcReviewNew[0].Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[0];
            ShowFileInExplorer(firstPath);
        }

        private void ShowFileInExplorer(string filePath)
        {
            // The existence check runs first, so a file removed since the scan gets a message
            // instead of an Explorer window.
            if (!File.Exists(filePath))
            {
                MessageBox.Show("File does not exist anymore.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Explorer's /select argument opens the containing folder with the file
                // highlighted. The quotes keep a path with spaces as one argument.
                Process.Start("explorer.exe", $"/select, \"{filePath}\"");
            }
            catch
            {
                MessageBox.Show("File does not exist anymore.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // PROC DISMISS
        private void buttonDismissProc_Click(object sender, EventArgs e)
        {
            // Dismiss only calls UpdateProcReview(false); nothing is added to the trusted list or
            // saved.
            UpdateProcReview(false);
        }

        // PROC TRUST
        private void buttonTrustProc_Click(object sender, EventArgs e)
        {
            // The entry is split the same way as in buttonShowProcPath_Click: part 0 is the path
            // and part 1 is the hash.
            string firstPath = tempProcReviewNew[0].Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[0];
            string firstHash = tempProcReviewNew[0].Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[1];

            // CHECK IF EXISTS FIRST
            bool foundItem = false;
            // Rows with fewer than 4 sub-items are skipped rather than indexed. The hash match
            // ignores case, so a hash already trusted under any path is not added a second time.
            foreach (ListViewItem currentItem in listViewTrustedFiles.Items)
            {
                if (currentItem.SubItems.Count >= 4)
                {
                    if (currentItem.SubItems[3].Text.ToLower() == firstHash.ToLower())
                    {
                        // FOUND ID -- SKIP
                        foundItem = true;
                        break;
                    }
                }
            }

            // The row uses the same name, path, date and hash layout as the trusted-file dialog,
            // goes to the top of the list and is saved straight away.
            if (!foundItem)
            {
                // ADD 
                // NAME = PATH = DATE = SHA2KEY
                ListViewItem newItem = new ListViewItem(Path.GetFileNameWithoutExtension(firstPath));
                newItem.SubItems.Add(firstPath);
                newItem.SubItems.Add(DateTime.Today.ToString("yyyy-MM-dd"));
                newItem.SubItems.Add(firstHash);
                listViewTrustedFiles.Items.Insert(0, newItem);
                SaveFileData(listViewTrustedFiles, "Data_Trusted");
            }

            // CALL UPDATE
            UpdateProcReview(false);
        }
    }
}
