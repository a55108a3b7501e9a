/*
 * Resets the window after a scan ends, keeps the scan report on disk between runs, and handles the
 * settings and dashboard panel clicks. When a scan stops, StoppedScan re-enables the settings
 * labels and resets the scan box that ran. It then calls ShowPotentialReviewButtons, may open a
 * BratalixNotify window with a summary placed in notifyText, and only then clears scanInProgress
 * and scanQuietly. ShowPotentialReviewButtons writes scanFinalReport to DetectionReport.Bratalix
 * in the user app data folder when there are detections, and deletes that file when the report is
 * empty; LoadDetectionReportIfRequired reads the file back at start and recounts the detections.
 * Each settings label flips one value in Properties.Settings.Default, applies any side effect,
 * recolours its labels white for on and red for off, and saves, except where the startup toggle
 * returns early.
 */
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System.Media;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Principal;

namespace GarteNix
{
    /// <summary>
    /// BratalixMain class that inherits Form. Presents the main user interface through which most functionalities are executed.
    /// </summary>
    public partial class BratalixMain : Form
    {
        /// <summary>
        /// Prepare GUI for after scan has stopped. 
        /// </summary>
        private void StoppedScan()
        {
            // TimerDuration is stopped before the rest of the reset so it no longer fires for the
            // scan that just ended.
            TimerDuration.Stop();
            // The third to fifth labels of all three scan boxes are hidden, not only those of the
            // box that ran, so none of them keeps text from the finished scan.
            labelScanRecommended3.Visible = false;
            labelScanRecommended4.Visible = false;
            labelScanRecommended5.Visible = false;
            labelScanProcesses3.Visible = false;
            labelScanProcesses4.Visible = false;
            labelScanProcesses5.Visible = false;
            labelScanCustom3.Visible = false;
            labelScanCustom4.Visible = false;
            labelScanCustom5.Visible = false;

            // All four settings groups come back together, and each group has three labels that
            // are enabled as one unit.
            labelSetMenu.Enabled = true;
            labelSetMenu2.Enabled = true;
            labelSetMenu3.Enabled = true;
            labelSetStartup.Enabled = true;
            labelSetStartup2.Enabled = true;
            labelSetStartup3.Enabled = true;
            labelSetSelection.Enabled = true;
            labelSetSelection2.Enabled = true;
            labelSetSelection3.Enabled = true;
            labelFetchOldReport.Enabled = true;
            labelFetchOldReport2.Enabled = true;
            labelFetchOldReport3.Enabled = true;

            // scanSelected picks the box whose caption goes back to "start": 0 is the left box, 1
            // the middle and 2 the right. Any other value leaves every caption unchanged.
            if (scanSelected == 0)
            {
                labelButtonScanLeft.Text = "start";
                // The orange box image is restored only when the box already shows an image, so a
                // box whose image was cleared stays without one.
                if (pictureBoxScanLeft.Image != null)
                {
                    pictureBoxScanLeft.Image = Properties.Resources.Box_Orange_1;
                }
            }
            else if (scanSelected == 1)
            {
                labelButtonScanMiddle.Text = "start";
                if (pictureBoxScanMiddle.Image != null)
                {
                    pictureBoxScanMiddle.Image = Properties.Resources.Box_Orange_2;
                }
            }
            else if (scanSelected == 2)
            {
                labelButtonScanRight.Text = "start";
                if (pictureBoxScanRight.Image != null)
                {
                    pictureBoxScanRight.Image = Properties.Resources.Box_Orange_3;
                }
            }

            // All three scan buttons are re-enabled whichever scan ran, so any box can start the
            // next scan.
            buttonScanLeft.Enabled = true;
            buttonScanMiddle.Enabled = true;
            buttonScanRight.Enabled = true;

            // Each second label gets its idle description back and is re-centred in its box. Text
            // is set before Location, so the centring reads Width after the text change. x is half
            // the box width minus half the label width, and y is 19% of the box height. For a box
            // 300 px wide and 200 px high with a 120 px label, the label goes to (150 - 60,
            // (int)38.0) = (90, 38).
            labelScanRecommended2.Text = "processes + startup apps";
            labelScanRecommended2.Location = new Point(pictureBoxScanLeft.Width / 2 - labelScanRecommended2.Width / 2,
                                                       (int)(pictureBoxScanLeft.Height * 0.19));
            labelScanProcesses2.Text = "all active processes";
            labelScanProcesses2.Location = new Point(pictureBoxScanMiddle.Width / 2 - labelScanProcesses2.Width / 2,
                                                     (int)(pictureBoxScanMiddle.Height * 0.19));
            labelScanCustom2.Text = "choose any file(s) manually";
            labelScanCustom2.Location = new Point(pictureBoxScanRight.Width / 2 - labelScanCustom2.Width / 2,
                                                  (int)(pictureBoxScanRight.Height * 0.19));

            // Review buttons are refreshed before the notice is built and while scanQuietly still
            // holds its value. The call also saves or deletes the report file, depending on the
            // report's contents.
            ShowPotentialReviewButtons();

            // The tray notice only appears while the main window is hidden and at least one file
            // was reported, and for a quiet scan only when it found detections. With an empty
            // report no notice is built.
            if (!Visible && scanFinalReport.Count >= 1 && (!scanQuietly || scanFinalReportDetections > 0)) // Only show when main form is not visible
            {
                // A scan that is not quiet always gets a message here, because the outer condition
                // already guarantees at least one file. For example, 5 files with 2 detections
                // give "A total of 5 files finished scanning, of which 2 are deemed malicious."
                if (!scanQuietly)
                {
                    if (scanFinalReportDetections == 0)
                    {
                        if (scanFinalReport.Count == 1)
                        {
                            notifyText = $"A total of {scanFinalReport.Count} file finished scanning. The file is deemed safe.";
                        }
                        else if (scanFinalReport.Count > 1)
                        {
                            notifyText = $"A total of {scanFinalReport.Count} files finished scanning. All files are deemed safe.";
                        }
                    }
                    else if (scanFinalReportDetections > 0)
                    {
                        if (scanFinalReport.Count == 1)
                        {
                            notifyText = $"A total of {scanFinalReport.Count} file finished scanning. The file is deemed malicious.";
                        }
                        else if (scanFinalReport.Count > 1)
                        {
                            if (scanFinalReportDetections == 1)
                            {
                                notifyText = $"A total of {scanFinalReport.Count} files finished scanning, of which {scanFinalReportDetections} is deemed malicious.";
                            }
                            else if (scanFinalReportDetections > 1)
                            {
                                notifyText = $"A total of {scanFinalReport.Count} files finished scanning, of which {scanFinalReportDetections} are deemed malicious.";
                            }
                        }
                    }
                }
                else if (scanQuietly && scanFinalReportDetections > 0) // Quiet scans only update the text when there are detections
                {
                    // A quiet scan only reaches this point with detections, so its messages match
                    // the detection wording of the non-quiet branch, singular or plural by file
                    // count and detection count.
                    if (scanFinalReport.Count == 1)
                    {
                        notifyText = $"A total of {scanFinalReport.Count} file finished scanning. The file is deemed malicious.";
                    }
                    else if (scanFinalReport.Count > 1)
                    {
                        if (scanFinalReportDetections == 1)
                        {
                            notifyText = $"A total of {scanFinalReport.Count} files finished scanning, of which {scanFinalReportDetections} is deemed malicious.";
                        }
                        else if (scanFinalReportDetections > 1)
                        {
                            notifyText = $"A total of {scanFinalReport.Count} files finished scanning, of which {scanFinalReportDetections} are deemed malicious.";
                        }
                    }
                }

                // An already open BratalixNotify form, found by name in Application.OpenForms, is
                // closed first so the new notice replaces it instead of stacking on it.
                if (Application.OpenForms["BratalixNotify"] != null)
                {
                    Application.OpenForms["BratalixNotify"].Close();
                }
                // notifyText has been set above before the form is created, and it is not passed
                // to the constructor; only this form, PFC_CA and PFC_QD are.
                BratalixNotify bratalixNotify = new(this, PFC_CA, PFC_QD);
                bratalixNotify.Show();
            }

            // The flags are cleared only after the notice, because the notice conditions above
            // read scanQuietly and the notice is part of the stop sequence.
            scanInProgress = false;
            scanQuietly = false;
            // The tray icon tooltip goes back to the bare application name once no scan is
            // running.
            NotifyIconBratalix.Text = "Bratalix";

            // When the process check panel is visible, its review is refreshed in place with
            // UpdateProcReview(true); otherwise StartProcMonUpdate runs instead.
            if (panelProcCheck.Visible) // If process monitor is running, update its UI
            {
                UpdateProcReview(true);
            }
            else
            {
                StartProcMonUpdate();
            }
        }

        /// <summary>
        /// Writes the scan index as the first line, then one line for each report entry. Joining
        /// the entries with NewLine inside a single array element gives the same line layout that
        /// LoadDetectionReportIfRequired reads back with ReadAllLines. For example, scanSelected 1
        /// with two entries produces three lines: "1", the first entry and the second entry. Any
        /// write error is caught and only reported in a message box.
        /// </summary>
        private void SaveDetectionReport()
        {
            try
            {
                File.WriteAllLines(Application.UserAppDataPath + @"\DetectionReport.Bratalix",
                    new string[] { scanSelected.ToString(), string.Join(Environment.NewLine, scanFinalReport) });
            }
            catch
            {
                MessageBox.Show("Could not save the detection report to disk",
                                "Bratalix",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// If there is a scan log that has at least 1 entry, show the main review button and make its text red.
        /// </summary>
        private void ShowPotentialReviewButtons()
        {
            // A non-empty report shows the review button of the box in scanSelected. An empty
            // report hides all review buttons and removes the stored report file.
            if (scanFinalReport.Count > 0)
            {
                reviewButtonShown = true;
                if (scanFinalReportDetections > 0) // Red label is only shown when there are detections that require immediate attention
                {
                    // The main label turns red, and the report is written to disk, only when there
                    // are detections and scanSelected is below 3. A report without detections is
                    // never written here.
                    if (scanSelected < 3)
                    {
                        labelScan.ForeColor = Color.FromArgb(230, 57, 70);
                        SaveDetectionReport();
                    }
                }
                else
                {
                    // Without detections the main scan label takes the colour that fits where it
                    // is shown: light blue while the scan panel is visible, white otherwise.
                    if (panelScan.Visible)
                    {
                        labelScan.ForeColor = Color.FromArgb(170, 220, 230); // default light blue
                    }
                    else if (!panelScan.Visible)
                    {
                        labelScan.ForeColor = Color.FromArgb(245, 250, 245); // default white
                    }
                }

                // Only the review button of the selected box is made visible, and the others keep
                // their current visibility. A scanSelected outside 0 to 2 changes no review
                // button.
                switch (scanSelected)
                {
                    case 0:
                        buttonScanLeftReview.Visible = true;
                        labelButtonScanLeftReview.Visible = true;
                        if (scanFinalReportDetections > 0) // Red label also applies to the quick review button
                        {
                            labelButtonScanLeftReview.ForeColor = Color.FromArgb(230, 57, 70);
                        }
                        else if (scanFinalReportDetections == 0)
                        {
                            // Dark blue (29, 52, 97) is the same neutral colour the settings
                            // labels get back on mouse leave.
                            labelButtonScanLeftReview.ForeColor = Color.FromArgb(29, 52, 97);
                        }
                        break;
                    case 1:
                        buttonScanMiddleReview.Visible = true;
                        labelButtonScanMiddleReview.Visible = true;
                        if (scanFinalReportDetections > 0) // Red label also applies to the quick review button
                        {
                            labelButtonScanMiddleReview.ForeColor = Color.FromArgb(230, 57, 70);
                        }
                        else if (scanFinalReportDetections == 0)
                        {
                            labelButtonScanMiddleReview.ForeColor = Color.FromArgb(29, 52, 97);
                        }
                        break;
                    case 2:
                        buttonScanRightReview.Visible = true;
                        labelButtonScanRightReview.Visible = true;
                        if (scanFinalReportDetections > 0) // Red label also applies to the quick review button
                        {
                            labelButtonScanRightReview.ForeColor = Color.FromArgb(230, 57, 70);
                        }
                        else if (scanFinalReportDetections == 0)
                        {
                            labelButtonScanRightReview.ForeColor = Color.FromArgb(29, 52, 97);
                        }
                        break;
                }
            }
            else
            {
                reviewButtonShown = false;
                buttonScanLeftReview.Visible = false;
                labelButtonScanLeftReview.Visible = false;
                buttonScanMiddleReview.Visible = false;
                labelButtonScanMiddleReview.Visible = false;
                buttonScanRightReview.Visible = false;
                labelButtonScanRightReview.Visible = false;

                // Removing the stored file means LoadDetectionReportIfRequired finds nothing at
                // the next start, so an emptied report is not restored.
                if (File.Exists(Application.UserAppDataPath + @"\DetectionReport.Bratalix"))
                {
                    File.Delete(Application.UserAppDataPath + @"\DetectionReport.Bratalix");
                }
            }
        }

        /// <summary>
        /// Load the detection report (if any) from disk on application start.
        /// </summary>
        private void LoadDetectionReportIfRequired()
        {
            try
            {
                // The path is built the same way as in SaveDetectionReport and
                // ShowPotentialReviewButtons, so all three work on one file.
                string fileLoc = Application.UserAppDataPath + @"\DetectionReport.Bratalix";
                if (File.Exists(fileLoc))
                {
                    string[] fileEntries = File.ReadAllLines(fileLoc);
                    // At least two lines are needed, the scan index and one entry; a file holding
                    // only the index line is ignored without a message.
                    if (fileEntries.Length >= 2)
                    {
                        // A first line that does not parse as an integer keeps the current
                        // scanSelected instead of failing. All remaining lines become the report,
                        // in file order.
                        scanSelected = int.TryParse(fileEntries[0], out int candidateScanSelected) ? candidateScanSelected : scanSelected;
                        scanFinalReport = fileEntries.Skip(1).ToList();
                        // The report also holds the clean files of the scan, so only entries whose
                        // result does not start with "0" count as detections, as when they were
                        // scanned.
                        scanFinalReportDetections = scanFinalReport.Count(s => s.Split("[&]", StringSplitOptions.None)[1][0].ToString() != "0");
                        // The review buttons and label colour are restored exactly as after a
                        // scan. With detections, this call also writes the same file again from
                        // the loaded values.
                        ShowPotentialReviewButtons();
                    }
                }
            }
            catch
            {
                MessageBox.Show("Could not load the detection report from disk",
                                "Bratalix",
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        // Click events

        private void buttonScanLeft_Click(object sender, EventArgs e)
        {
            // With no scan running, the left button selects and starts scan 0. While any scan
            // runs, a click on any of the three buttons stops that scan.
            if (!scanInProgress) // Start scan
            {
                SelectScan(0);
            }
            else if (scanInProgress) // Stop scan
            {
                StopScan();
            }
        }

        /// <summary>
        /// Same start-or-stop rule as the left button, but it starts scan index 1.
        /// </summary>
        private void buttonScanMiddle_Click(object sender, EventArgs e)
        {
            if (!scanInProgress) // Start scan
            {
                SelectScan(1);
            }
            else if (scanInProgress) // Stop scan
            {
                StopScan();
            }
        }

        /// <summary>
        /// Same start-or-stop rule as the left button, but it starts scan index 2.
        /// </summary>
        private void buttonScanRight_Click(object sender, EventArgs e)
        {
            if (!scanInProgress) // Start scan
            {
                SelectScan(2);
            }
            else if (scanInProgress) // Stop scan
            {
                StopScan();
            }
        }

        /// <summary>
        /// Switches to the settings view through SelectMenu, which takes the menu name as a string.
        /// </summary>
        private void labelSettings_Click(object sender, EventArgs e)
        {
            SelectMenu("Settings");
        }

        private void panelSettings_Paint(object sender, PaintEventArgs e)
        {
            int fullWidth = panelSettings.Width;
            // The header band covers the full panel width and the top 71% of its height. For
            // example, a panel 400 px high gets a band (int)(400 * 0.71) = 284 px tall.
            int headerHeight = (int)(panelSettings.Height * 0.71);

            using Brush headerBrush = new SolidBrush(Color.FromArgb(170, 220, 230));
            e.Graphics.FillRectangle(headerBrush, 0, 0, fullWidth, headerHeight);
        }

        private void buttonAPI_MouseEnter(object sender, EventArgs e)
        {
            // The image being replaced is disposed before the pressed image is assigned, so every
            // hover swap releases the bitmap it replaces. The donate, view-files, trusted and
            // history buttons below repeat this same pattern.
            if (buttonAPI.Image != null)
            {
                buttonAPI.Image.Dispose();
            }
            buttonAPI.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonAPI_MouseLeave(object sender, EventArgs e)
        {
            if (buttonAPI.Image != null)
            {
                buttonAPI.Image.Dispose();
            }
            buttonAPI.Image = Properties.Resources.Dashboard_Button_White;
        }

        private void buttonDonate_MouseEnter(object sender, EventArgs e)
        {
            if (buttonDonate.Image != null)
            {
                buttonDonate.Image.Dispose();
            }
            buttonDonate.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonDonate_MouseLeave(object sender, EventArgs e)
        {
            if (buttonDonate.Image != null)
            {
                buttonDonate.Image.Dispose();
            }
            buttonDonate.Image = Properties.Resources.Dashboard_Button_White;
        }

        private void buttonViewFiles_MouseEnter(object sender, EventArgs e)
        {
            if (buttonViewFiles.Image != null)
            {
                buttonViewFiles.Image.Dispose();
            }
            buttonViewFiles.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonViewFiles_MouseLeave(object sender, EventArgs e)
        {
            if (buttonViewFiles.Image != null)
            {
                buttonViewFiles.Image.Dispose();
            }
            buttonViewFiles.Image = Properties.Resources.Dashboard_Button_White;
        }

        private void labelSetMenu_MouseEnter(object sender, EventArgs e)
        {
            // The hover colour previews the current state of rightClickMenu: white when it is on
            // and red when it is off. Only the first two labels change, and the third keeps its
            // state colour.
            if (Properties.Settings.Default.rightClickMenu)
            {
                labelSetMenu.ForeColor = Color.FromArgb(245, 250, 245);
                labelSetMenu2.ForeColor = Color.FromArgb(245, 250, 245);
            }
            else if (!Properties.Settings.Default.rightClickMenu)
            {
                labelSetMenu.ForeColor = Color.FromArgb(230, 57, 70);
                labelSetMenu2.ForeColor = Color.FromArgb(230, 57, 70);
            }
        }

        private void labelSetMenu_MouseLeave(object sender, EventArgs e)
        {
            // Leaving restores dark blue on the two hovered labels whatever the setting is.
            labelSetMenu.ForeColor = Color.FromArgb(29, 52, 97);
            labelSetMenu2.ForeColor = Color.FromArgb(29, 52, 97);
        }

        private void labelSetStartup_MouseEnter(object sender, EventArgs e)
        {
            // Same hover preview, driven by realtimeProtection, which is the value the startup
            // toggle switches.
            if (Properties.Settings.Default.realtimeProtection)
            {
                labelSetStartup.ForeColor = Color.FromArgb(245, 250, 245);
                labelSetStartup2.ForeColor = Color.FromArgb(245, 250, 245);
            }
            else if (!Properties.Settings.Default.realtimeProtection)
            {
                labelSetStartup.ForeColor = Color.FromArgb(230, 57, 70);
                labelSetStartup2.ForeColor = Color.FromArgb(230, 57, 70);
            }
        }

        private void labelSetStartup_MouseLeave(object sender, EventArgs e)
        {
            labelSetStartup.ForeColor = Color.FromArgb(29, 52, 97);
            labelSetStartup2.ForeColor = Color.FromArgb(29, 52, 97);
        }

        private void labelSetSelection_MouseEnter(object sender, EventArgs e)
        {
            // Same hover preview, driven by eminentSelection.
            if (Properties.Settings.Default.eminentSelection)
            {
                labelSetSelection.ForeColor = Color.FromArgb(245, 250, 245);
                labelSetSelection2.ForeColor = Color.FromArgb(245, 250, 245);
            }
            else if (!Properties.Settings.Default.eminentSelection)
            {
                labelSetSelection.ForeColor = Color.FromArgb(230, 57, 70);
                labelSetSelection2.ForeColor = Color.FromArgb(230, 57, 70);
            }
        }

        private void labelSetSelection_MouseLeave(object sender, EventArgs e)
        {
            labelSetSelection.ForeColor = Color.FromArgb(29, 52, 97);
            labelSetSelection2.ForeColor = Color.FromArgb(29, 52, 97);
        }

        private void labelFetchOldReport_MouseEnter(object sender, EventArgs e)
        {
            // Same hover preview, driven by fetchOldReports.
            if (Properties.Settings.Default.fetchOldReports)
            {
                labelFetchOldReport.ForeColor = Color.FromArgb(245, 250, 245);
                labelFetchOldReport2.ForeColor = Color.FromArgb(245, 250, 245);
            }
            else if (!Properties.Settings.Default.fetchOldReports)
            {
                labelFetchOldReport.ForeColor = Color.FromArgb(230, 57, 70);
                labelFetchOldReport2.ForeColor = Color.FromArgb(230, 57, 70);
            }
        }

        private void labelFetchOldReport_MouseLeave(object sender, EventArgs e)
        {
            labelFetchOldReport.ForeColor = Color.FromArgb(29, 52, 97);
            labelFetchOldReport2.ForeColor = Color.FromArgb(29, 52, 97);
        }

        private void labelSetMenu_Click(object sender, EventArgs e)
        {
            // The setting and the three label colours change only when ToggleRightClickMenu
            // reports success. Save runs in both cases, so a failed toggle saves the unchanged
            // value.
            if (Properties.Settings.Default.rightClickMenu) // Disable right-click menu
            {
                if (ToggleRightClickMenu(false))
                {
                    Properties.Settings.Default.rightClickMenu = false;
                    labelSetMenu.ForeColor = Color.FromArgb(230, 57, 70);
                    labelSetMenu2.ForeColor = Color.FromArgb(230, 57, 70);
                    labelSetMenu3.ForeColor = Color.FromArgb(230, 57, 70);
                }
            }
            else if (!Properties.Settings.Default.rightClickMenu) // Enable right-click menu
            {
                if (ToggleRightClickMenu(true))
                {
                    Properties.Settings.Default.rightClickMenu = true;
                    labelSetMenu.ForeColor = Color.FromArgb(245, 250, 245);
                    labelSetMenu2.ForeColor = Color.FromArgb(245, 250, 245);
                    labelSetMenu3.ForeColor = Color.FromArgb(245, 250, 245);
                }
            }

            Properties.Settings.Default.Save();
        }

        private void labelSetSelection_Click(object sender, EventArgs e)
        {
            // eminentSelection flips with no side effect beyond the three label colours and the
            // save that follows.
            if (Properties.Settings.Default.eminentSelection) // Disable eminent selection
            {
                Properties.Settings.Default.eminentSelection = false;
                labelSetSelection.ForeColor = Color.FromArgb(230, 57, 70);
                labelSetSelection2.ForeColor = Color.FromArgb(230, 57, 70);
                labelSetSelection3.ForeColor = Color.FromArgb(230, 57, 70);
            }
            else if (!Properties.Settings.Default.eminentSelection) // Enable eminent selection
            {
                Properties.Settings.Default.eminentSelection = true;
                labelSetSelection.ForeColor = Color.FromArgb(245, 250, 245);
                labelSetSelection2.ForeColor = Color.FromArgb(245, 250, 245);
                labelSetSelection3.ForeColor = Color.FromArgb(245, 250, 245);
            }

            Properties.Settings.Default.Save();
        }

        private void labelSetStartup_Click(object sender, EventArgs e)
        {
            if (Properties.Settings.Default.realtimeProtection) // Disable startup app
            {
                // Disabling first removes the startup entry with AddToStartup(false), then stops
                // TimerAutomaticScan.
                if (AddToStartup(false))
                {
                    Properties.Settings.Default.realtimeProtection = false;
                    labelSetStartup.Text = "regular scans";
                    TimerAutomaticScan.Stop();
                    labelSetStartup.ForeColor = Color.FromArgb(230, 57, 70);
                    labelSetStartup2.ForeColor = Color.FromArgb(230, 57, 70);
                    labelSetStartup3.ForeColor = Color.FromArgb(230, 57, 70);
                }
                else
                {
                    // On failure the handler returns silently, with no message and no save, so the
                    // setting, the label text and the timer stay as they were.
                    return;
                }
            }
            else if (!Properties.Settings.Default.realtimeProtection) // Enable startup app
            {
                // When enabling fails, the user is told in a message box and the handler returns
                // before the setting is changed or saved.
                if (!AddToStartup(true))
                {
                    MessageBox.Show("Cannot add Bratalix to startup",
                                    "Bratalix",
                                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                Properties.Settings.Default.realtimeProtection = true;
                // The label records whether the current Windows identity is in the Administrator
                // role at the moment the setting is enabled. A user outside that role sees
                // "regular scans (non-admin)".
                WindowsPrincipal wp = new(WindowsIdentity.GetCurrent());
                if (wp.IsInRole(WindowsBuiltInRole.Administrator))
                {
                    labelSetStartup.Text = "regular scans (admin)";
                }
                else
                {
                    labelSetStartup.Text = "regular scans (non-admin)";
                }
                // TimerAutomaticScan starts only after the setting is set to true, the mirror of
                // the Stop call on disable.
                TimerAutomaticScan.Start();
                labelSetStartup.ForeColor = Color.FromArgb(245, 250, 245);
                labelSetStartup2.ForeColor = Color.FromArgb(245, 250, 245);
                labelSetStartup3.ForeColor = Color.FromArgb(245, 250, 245);
            }

            Properties.Settings.Default.Save();
        }

        private void labelFetchOldReport_Click(object sender, EventArgs e)
        {
            // fetchOldReports flips with only the label colours and a save; nothing in this
            // handler fetches a report.
            if (Properties.Settings.Default.fetchOldReports) // Disable report fetching
            {
                Properties.Settings.Default.fetchOldReports = false;
                labelFetchOldReport.ForeColor = Color.FromArgb(230, 57, 70);
                labelFetchOldReport2.ForeColor = Color.FromArgb(230, 57, 70);
                labelFetchOldReport3.ForeColor = Color.FromArgb(230, 57, 70);
            }
            else if (!Properties.Settings.Default.fetchOldReports) // Enable report fetching
            {
                Properties.Settings.Default.fetchOldReports = true;
                labelFetchOldReport.ForeColor = Color.FromArgb(245, 250, 245);
                labelFetchOldReport2.ForeColor = Color.FromArgb(245, 250, 245);
                labelFetchOldReport3.ForeColor = Color.FromArgb(245, 250, 245);
            }

            Properties.Settings.Default.Save();
        }

        private void buttonAPI_Click(object sender, EventArgs e)
        {
            // ButtonClicked on the open BratalixStart form runs only while that form is visible
            // and buttonAPI is still enabled. Disabling buttonAPI afterwards stops this branch
            // from firing on later clicks.
            if (Application.OpenForms["BratalixStart"] != null && Application.OpenForms["BratalixStart"].Visible && buttonAPI.Enabled)
            {
                ((BratalixStart)Application.OpenForms["BratalixStart"]).ButtonClicked();
                buttonAPI.Enabled = false;
            }

            // The view-files button comes back, and the trusted and history lists and their
            // buttons are hidden, so the API key list is the only list left to show.
            buttonViewFiles.Visible = true;
            labelButtonViewFiles.Visible = true;
            buttonViewTrustedFiles.Visible = false;
            labelButtonViewTrustedFiles.Visible = false;
            buttonViewHistory.Visible = false;
            labelButtonViewHistory.Visible = false;
            listViewTrustedFiles.Visible = false;
            listViewHistory.Visible = false;

            listViewAPIKey.Visible = true;
            listViewAPIKey.BringToFront();

            // The caption doubles as the open or closed state: "configure API" shows the list and
            // changes to "close", and "close" hides the list and changes back. Any other caption
            // leaves the list visible, as set just above.
            if (labelButtonAPI.Text == "configure API")
            {
                listViewAPIKey.Visible = true;
                listViewAPIKey.BringToFront();

                labelButtonAPI.Text = "close";
            }
            else if (labelButtonAPI.Text == "close")
            {
                listViewAPIKey.Visible = false;

                labelButtonAPI.Text = "configure API";
            }
        }

        private void buttonDonate_Click(object sender, EventArgs e)
        {
            // The welcome form is moved in only when BratalixStart is not open or is hidden, so a
            // click while it is showing does nothing.
            if (Application.OpenForms["BratalixStart"] == null || !Application.OpenForms["BratalixStart"].Visible)
            {
                MoveWelcomeForm(true);
            }
        }

        private void buttonViewFiles_Click(object sender, EventArgs e)
        {
            // The single view-files button is replaced by the trusted and history buttons, and
            // both captions are reset to their closed wording.
            buttonViewFiles.Visible = false;
            labelButtonViewFiles.Visible = false;
            buttonViewTrustedFiles.Visible = true;
            labelButtonViewTrustedFiles.Visible = true;
            buttonViewHistory.Visible = true;
            labelButtonViewHistory.Visible = true;

            labelButtonViewTrustedFiles.Text = "trusted";
            labelButtonViewHistory.Text = "history";
        }

        private void buttonViewTrustedFiles_MouseEnter(object sender, EventArgs e)
        {
            if (buttonViewTrustedFiles.Image != null)
            {
                buttonViewTrustedFiles.Image.Dispose();
            }
            buttonViewTrustedFiles.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonViewTrustedFiles_MouseLeave(object sender, EventArgs e)
        {
            if (buttonViewTrustedFiles.Image != null)
            {
                buttonViewTrustedFiles.Image.Dispose();
            }
            buttonViewTrustedFiles.Image = Properties.Resources.Dashboard_Button_White;
        }

        private void buttonViewHistory_MouseEnter(object sender, EventArgs e)
        {
            if (buttonViewHistory.Image != null)
            {
                buttonViewHistory.Image.Dispose();
            }
            buttonViewHistory.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonViewHistory_MouseLeave(object sender, EventArgs e)
        {
            if (buttonViewHistory.Image != null)
            {
                buttonViewHistory.Image.Dispose();
            }
            buttonViewHistory.Image = Properties.Resources.Dashboard_Button_White;
        }

        private void buttonViewTrustedFiles_Click(object sender, EventArgs e)
        {
            // Any caption other than "close" opens the trusted files list, resets the other two
            // captions and hides the API key and history lists. "close" collapses everything back
            // to the single view-files button with all three lists hidden.
            if (labelButtonViewTrustedFiles.Text != "close")
            {
                labelButtonViewTrustedFiles.Text = "close";
                labelButtonViewHistory.Text = "history";
                labelButtonAPI.Text = "configure API";

                listViewAPIKey.Visible = false;
                listViewHistory.Visible = false;

                listViewTrustedFiles.Visible = true;
                listViewTrustedFiles.BringToFront();
            }
            else
            {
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
    }
}
