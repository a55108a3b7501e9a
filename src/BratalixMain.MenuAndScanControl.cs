/*
 * Drives the main dashboard form: it animates the live status label's colour, keeps a process list
 * fresh through a background worker, switches between menu panels, steps the user through a queue
 * of new processes to review, and starts and stops scans. The review flow and the scan flow share
 * form state: scanInProgress, scanSelected, tempProcReviewNew and the temp lists that PrepTempList
 * and PrepAPIList copy out of the list views before a worker starts. SelectScan and StopScan both
 * cancel the workers and then return. They hand over to TimerWorkerCheckStart or
 * TimerWorkerCheckStop until no worker is busy. Only then do they go on to start a scan or finish
 * stopping one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Windows.Forms;
using System.Linq;
using System.Diagnostics;
using System.Security.Principal;
using System.IO;
using Microsoft.Win32.TaskScheduler;
using RestSharp;
using System.Text.Json;
using Microsoft.Win32;
using GarteNix.Properties;

namespace GarteNix
{
    public partial class BratalixMain : Form
    {
        // FADE TITLE LABEL CODE (START) 
        private void TimerLive_Tick(object sender, EventArgs e)
        {
            // Each tick moves the label colour one step toward one of two end colours. It
            // brightens while fadeToVisibleLive is true and darkens while it is false. Each
            // channel moves only while it is still on the near side of its limit, so the values
            // stay within about 170–180, 27–219 and 30–229, well inside the 0–255 range that
            // Color.FromArgb accepts, as long as they start in that range.
            if (fadeToVisibleLive == true)
            {
                // Ticks every 30 ms during a fade, so a full fade takes about twenty ticks, or
                // roughly 0.6 s. For example, G going from 36 in steps of 9 reaches 216 after
                // twenty ticks.
                TimerLive.Interval = 30;

                if (logoFadeLive_R >= 171)
                {
                    logoFadeLive_R--;
                }

                // G can overshoot 210 by up to 8 and B can overshoot 219 by up to 9, because the
                // increment is added after the check.
                if (logoFadeLive_G <= 210)
                {
                    logoFadeLive_G = logoFadeLive_G + 9;
                }

                if (logoFadeLive_B <= 219)
                {
                    logoFadeLive_B = logoFadeLive_B + 10;
                }

                // The fade ends only when all three channels have reached their limits. The
                // direction then flips for the next tick.
                if (logoFadeLive_R <= 171 && logoFadeLive_G >= 210 && logoFadeLive_B >= 219)
                {
                    fadeToVisibleLive = false;
                    // Snaps to the exact bright colour, the same one used to highlight the
                    // selected menu label, so no overshoot from the steps is left on screen.
                    labelLive.ForeColor = Color.FromArgb(170, 220, 230);
                    // Holds the bright colour for 10 s before the next tick starts the fade back
                    // down.
                    TimerLive.Interval = 10000;
                    return;
                }
            }
            else if (fadeToVisibleLive == false)
            {
                TimerLive.Interval = 30;

                if (logoFadeLive_R <= 179)
                {
                    logoFadeLive_R++;
                }

                // Mirrors the brightening branch: G and B drop in steps of 9 and 10 and can
                // undershoot their limits by a few units.
                if (logoFadeLive_G >= 36)
                {
                    logoFadeLive_G = logoFadeLive_G - 9;
                }

                if (logoFadeLive_B >= 40)
                {
                    logoFadeLive_B = logoFadeLive_B - 10;
                }

                if (logoFadeLive_R >= 179 && logoFadeLive_G <= 36 && logoFadeLive_B <= 40)
                {
                    fadeToVisibleLive = true;
                    // Snaps to the exact dark end colour and waits only 100 ms before it starts to
                    // brighten again, so the label lingers on the bright colour rather than the
                    // dark one.
                    labelLive.ForeColor = Color.FromArgb(180, 36, 29);
                    TimerLive.Interval = 100;
                    return;
                }
            }
            // Reached only on steps between the two ends. The end steps return early after setting
            // their fixed colours.
            labelLive.ForeColor = Color.FromArgb(logoFadeLive_R, logoFadeLive_G, logoFadeLive_B);
        }


        private void TimerProcesses_Tick(object sender, EventArgs e)
        {
            // Whatever interval the timer first fired with, it fires every 30 s after this.
            TimerProcesses.Interval = 30000;

            // refresh list of running processes
            if (Visible == true && panelProcCheck.Visible == false)
            {
                // Skipped while the review panel is open, so the list under review is not
                // refreshed in the middle of a review. Also skipped while the form is hidden.
                StartProcMonUpdate();
            }
        }

        private void StartProcMonUpdate()
        {
            // RunWorkerAsync throws if the worker is already running, so it is only started when
            // the worker is idle and no scan is in progress.
            if (WorkerProcMon.IsBusy == false && scanInProgress == false)
            {
                // Copies the trusted and history list view data into plain lists so the worker
                // thread never reads the controls.
                PrepTempList();

                // Clears the count tooltips and disables the related buttons while the counts are
                // being rebuilt, so stale values can't be acted on.
                ToolTipInformation.SetToolTip(labelDangerousProcCount, null);
                ToolTipInformation.SetToolTip(labelSafeProcCount, null);
                ToggleNewButtons(false);

                WorkerProcMon.RunWorkerAsync();
            }
            else if (labelLive.Text != "S C A N N I N G")
            {
                // When a refresh can't start, the label shows a waiting message unless it already
                // shows the scanning message.
                labelLive.Text = "W A I T I N G";
                // Centres the label horizontally in pictureBoxStartRight and places it 14% down.
                // For example, a 400 px wide box and a 100 px label give x = 150.
                labelLive.Location = new Point((pictureBoxStartRight.Width / 2) - (labelLive.Width / 2),
                                   (int)(pictureBoxStartRight.Height * 0.14));
                ToggleNewButtons(false);
            }
        }
        // FADE TITLE LABEL CODE (END)


        // MENU CODE (START)
        private void labelScan_Click(object sender, EventArgs e)
        {
            // Handles a click on the Scan menu label.
            SelectMenu("Scan");
        }

        private void SelectMenu(string selectedMenu)
        {
            // don't go filling the code below with hacks to stop exceptions if the user clicks something before they are supposed to
            if (panelDetection.Visible == false
                && panelProcCheck.Visible == false
                && panelNoDetections.Visible == false)
            {
                // Selecting the menu that is already shown does nothing, but only when none of the
                // detection, review or no-detection overlays is up. With an overlay open,
                // selecting the same menu still closes that overlay.
                if (selectedMenu == "Start" && panelStart.Visible == true) { return; }
                else if (selectedMenu == "Scan" && panelScan.Visible == true) { return; }
                else if (selectedMenu == "Settings" && panelSettings.Visible == true) { return; }
            }

            // update counts
            if (panelProcCheck.Visible == true)
            {
                // Leaving the review panel refreshes the process counts, because the user may have
                // trusted or scanned entries during the review.
                StartProcMonUpdate();
            }

            // All menu labels are reset to the default colour and every panel is hidden before the
            // chosen one is shown. An unrecognised name therefore leaves every panel hidden.
            labelStart.ForeColor = Color.FromArgb(245, 250, 245);
            labelScan.ForeColor = Color.FromArgb(245, 250, 245);
            labelSettings.ForeColor = Color.FromArgb(245, 250, 245);

            panelStart.Visible = false;
            panelScan.Visible = false;
            panelSettings.Visible = false;
            panelDetection.Visible = false;
            panelProcCheck.Visible = false;
            panelNoDetections.Visible = false;


            if (selectedMenu == "Start")
            {
                panelStart.Visible = true;
                labelStart.ForeColor = Color.FromArgb(170, 220, 230);
            }
            else if (selectedMenu == "Scan")
            {
                panelScan.Visible = true;
                labelScan.ForeColor = Color.FromArgb(170, 220, 230);
            }
            else if (selectedMenu == "Settings")
            {
                // Settings always opens on its default sub-view: the view-files button is shown,
                // the trusted, history and API lists are hidden, and the button captions are
                // reset.
                buttonViewFiles.Visible = true;
                labelButtonViewFiles.Visible = true;

                labelButtonAPI.Text = "configure API";
                buttonViewTrustedFiles.Visible = false;
                labelButtonViewTrustedFiles.Visible = false;
                buttonViewHistory.Visible = false;
                labelButtonViewHistory.Visible = false;

                listViewTrustedFiles.Visible = false;
                listViewHistory.Visible = false;
                listViewAPIKey.Visible = false;

                labelButtonDonate.Text = "guide";

                panelSettings.Visible = true;
                labelSettings.ForeColor = Color.FromArgb(170, 220, 230);
            }
            else if (selectedMenu == "Review")
            {
                // The review works on a copy, so UpdateProcReview can remove entries one by one
                // without changing procReviewNew.
                tempProcReviewNew.Clear();
                if (procReviewNew.Count > 0)
                {
                    tempProcReviewNew.AddRange(procReviewNew);
                }
                else
                {
                    // back to start
                    SelectMenu("Start");
                    return;
                }
                panelProcCheck.Visible = true;
                // Passes true so the first entry is shown rather than removed.
                UpdateProcReview(true);
                panelProcCheck.Visible = true;
            }
        }

        private void labelStart_Click(object sender, EventArgs e)
        {
            // Handles a click on the Start menu label.
            SelectMenu("Start");
        }
        // MENU CODE (END)


        private static string GetProcRunningTime(string procPath)
        {
            // Processes are found by bare file name and then matched on the full main-module path.
            // Two programs with the same name in different folders therefore don't get mixed up.
            // The comparison is an exact string match.
            var procName = Path.GetFileNameWithoutExtension(procPath);
            foreach (Process s in Process.GetProcessesByName(procName))
            {
                try
                {
                    // MainModule and StartTime can throw for processes this one can't inspect. The
                    // catch then returns "-" at once, without trying any other process with the
                    // same name.
                    if ((s.MainModule?.FileName ?? "") == procPath)
                    {
                        int seconds = (int)(DateTime.Now - s.StartTime).TotalSeconds;
                        // Formats the elapsed whole seconds. For example: 45 gives "45 seconds",
                        // 90 gives "1 minute", 150 gives "2 minutes", 3700 gives "1 hour", and
                        // 9000 gives 9000/60/60 = 2, so "2 hours". Zero gives "0 seconds".
                        if (seconds == 1) { return "1 second"; }
                        else if (seconds < 60) { return seconds + " seconds"; }
                        else if (seconds < 120 && seconds >= 60) { return "1 minute"; }
                        else if (seconds < 3600 && seconds >= 120) { return (seconds / 60) + " minutes"; }
                        else if (seconds < 7200 && seconds >= 3600) { return "1 hour"; }
                        else { return (seconds / 60 / 60) + " hours"; }
                    }
                }
                catch
                {
                    // unable to retrieve process running time (returned when asking for a microsoft process)
                    return "-";
                }
            }
            // No running process had that exact path.
            return "-";
        }

        /// <summary>
        /// The entry at index 0 of tempProcReviewNew is always the one on screen. Passing false
        /// drops it and moves on to the next.
        /// </summary>
        private void UpdateProcReview(bool firstReview)
        {
            if (!firstReview)
            {
                tempProcReviewNew.RemoveAt(0);
            }

            // When the queue is empty, the review ends: the view goes back to Start and the
            // process list is refreshed.
            if (tempProcReviewNew.Count == 0)
            {
                SelectMenu("Start");
                StartProcMonUpdate();
                ToggleNewButtons(false);
                return;
            }

            // Each entry must hold a path, then "<&>", then a hash. The split with a count of 2
            // keeps everything after the first separator as the hash.
            string procName = tempProcReviewNew[0].Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[0];
            string procHash = tempProcReviewNew[0].Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[1];

            if (tempProcReviewNew.Count == 1)
            {
                // Shows how many entries are left, counting the one on screen. The singular is
                // used for exactly one.
                labelProcLeft.Text = "1\nprocess";
            }
            else
            {
                labelProcLeft.Text = tempProcReviewNew.Count + "\nprocesses";
            }

            labelProcName2.Text = Path.GetFileName(procName);

            labelProcResults.Text = "Scan result";
            labelProcResults2.Text = "-";

            labelRunningTime.Text = "Running time";
            // Defaults to the running time. This row is replaced below if the path matches a
            // trusted file.
            labelRunningTime2.Text = GetProcRunningTime(procName);

            buttonScanProcMon.Enabled = true;
            labelScanProcMon.Text = "scan file";

            ToolTipInformation.SetToolTip(labelProcResults, null);
            ToolTipInformation.SetToolTip(labelRunningTime, null);
            ToolTipInformation.SetToolTip(labelRunningTime2, null);

            // Earlier results are found by hash (history column 4), and the first match shows its
            // result text (column 2). With no match, "-" stays.
            for (int u = 0; u < listViewHistory.Items.Count; u++)
            {
                if (listViewHistory.Items[u].SubItems[4].Text == procHash)
                {
                    labelProcResults2.Text = listViewHistory.Items[u].SubItems[2].Text;
                    break;
                }
            }

            // disable button if scanning this file
            if (WorkerScan.IsBusy && procName == procReviewFile.Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[0])
            {
                buttonScanProcMon.Enabled = false;
                labelScanProcMon.Text = "scanning";
            }
            else
            {
                buttonScanProcMon.Enabled = true;
                labelScanProcMon.Text = "scan file";
            }

            // A trusted file is matched by path (column 1), not by hash. So a file at the same
            // location with new contents still shows as trusted before, with a tooltip that
            // explains why.
            foreach (ListViewItem k in listViewTrustedFiles.Items)
            {
                if (k.SubItems[1].Text == procName)
                {
                    labelRunningTime.Text = "Trusted before";
                    labelRunningTime2.Text = "Yes";

                    ToolTipInformation.SetToolTip(labelRunningTime, "You trusted a file that was previously executed from the same location as the current file. It is likely that the file updated.");
                    ToolTipInformation.SetToolTip(labelRunningTime2, "You trusted a file that was previously executed from the same location as the current file. It is likely that the file updated.");
                    break;
                }
            }
        }

        private void ToggleNewButtons(bool enable)
        {
            // Enables or disables the show-process and scan-unknown buttons together with their
            // caption labels.
            if (enable == true)
            {
                buttonShowProc.Enabled = true;
                labelShowProc.Enabled = true;
                buttonScanUnknown.Enabled = true;
                labelScanUnknown.Enabled = true;
            }
            else if (enable == false)
            {
                buttonShowProc.Enabled = false;
                labelShowProc.Enabled = false;
                buttonScanUnknown.Enabled = false;
                labelScanUnknown.Enabled = false;
            }
        }


        // SCAN BUTTON CODE (START)
        private void buttonScanLeft_MouseEnter(object sender, EventArgs e)
        {
            // Disposes the current bitmap before assigning the next one, so repeated hovers don't
            // leave undisposed images behind. The same pattern is repeated for every scan button
            // below.
            if (buttonScanLeft.Image != null) { buttonScanLeft.Image.Dispose(); }
            buttonScanLeft.Image = Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonScanLeft_MouseLeave(object sender, EventArgs e)
        {
            if (buttonScanLeft.Image != null) { buttonScanLeft.Image.Dispose(); }
            buttonScanLeft.Image = Resources.Dashboard_Button_White;
        }

        private void buttonScanMiddle_MouseEnter(object sender, EventArgs e)
        {
            if (buttonScanMiddle.Image != null) { buttonScanMiddle.Image.Dispose(); }
            buttonScanMiddle.Image = Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonScanMiddle_MouseLeave(object sender, EventArgs e)
        {
            if (buttonScanMiddle.Image != null) { buttonScanMiddle.Image.Dispose(); }
            buttonScanMiddle.Image = Resources.Dashboard_Button_White;
        }

        private void buttonScanRight_MouseEnter(object sender, EventArgs e)
        {
            if (buttonScanRight.Image != null) { buttonScanRight.Image.Dispose(); }
            buttonScanRight.Image = Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonScanRight_MouseLeave(object sender, EventArgs e)
        {
            if (buttonScanRight.Image != null) { buttonScanRight.Image.Dispose(); }
            buttonScanRight.Image = Resources.Dashboard_Button_White;
        }

        private void buttonScanLeftReview_MouseEnter(object sender, EventArgs e)
        {
            if (buttonScanLeftReview.Image != null) { buttonScanLeftReview.Image.Dispose(); }
            buttonScanLeftReview.Image = Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonScanLeftReview_MouseLeave(object sender, EventArgs e)
        {
            if (buttonScanLeftReview.Image != null) { buttonScanLeftReview.Image.Dispose(); }
            buttonScanLeftReview.Image = Resources.Dashboard_Button_White;
        }

        private void buttonScanMiddleReview_MouseEnter(object sender, EventArgs e)
        {
            if (buttonScanMiddleReview.Image != null) { buttonScanMiddleReview.Image.Dispose(); }
            buttonScanMiddleReview.Image = Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonScanMiddleReview_MouseLeave(object sender, EventArgs e)
        {
            if (buttonScanMiddleReview.Image != null) { buttonScanMiddleReview.Image.Dispose(); }
            buttonScanMiddleReview.Image = Resources.Dashboard_Button_White;
        }

        private void buttonScanRightReview_MouseEnter(object sender, EventArgs e)
        {
            if (buttonScanRightReview.Image != null) { buttonScanRightReview.Image.Dispose(); }
            buttonScanRightReview.Image = Resources.Dashboard_Button_White_Pressed;
        }

        private void buttonScanRightReview_MouseLeave(object sender, EventArgs e)
        {
            if (buttonScanRightReview.Image != null) { buttonScanRightReview.Image.Dispose(); }
            buttonScanRightReview.Image = Resources.Dashboard_Button_White;
        }

        private void pictureBoxScanLeft_Paint(object sender, PaintEventArgs e)
        {
            // Draws a short vertical white line, only on the button whose scan is running.
            // SelectScan invalidates the box so this handler runs. For example, a 100 px tall box
            // gets a line from y = 37 to y = 63 at its horizontal centre.
            if (scanInProgress && scanSelected == 0)
            {
                Color lineColor = Color.White;
                int lineWeight = 1;
                Graphics G = e.Graphics;
                int x = pictureBoxScanLeft.Width / 2;
                float lengthStartPercent = 0.37f;
                float lengthEndPercent = 0.63f;
                int yStart = (int)(lengthStartPercent * pictureBoxScanLeft.Height);
                int yEnd = (int)(lengthEndPercent * pictureBoxScanLeft.Height);
                using (Pen p = new Pen(lineColor, lineWeight))
                {
                    G.DrawLine(p, x, yStart, x, yEnd);
                }
            }
        }

        private void pictureBoxScanMiddle_Paint(object sender, PaintEventArgs e)
        {
            // Same marker for the middle scan (scanSelected 1).
            if (scanInProgress && scanSelected == 1)
            {
                Color lineColor = Color.White;
                int lineWeight = 1;
                Graphics G = e.Graphics;
                int x = pictureBoxScanMiddle.Width / 2;
                float lengthStartPercent = 0.37f;
                float lengthEndPercent = 0.63f;
                int yStart = (int)(lengthStartPercent * pictureBoxScanMiddle.Height);
                int yEnd = (int)(lengthEndPercent * pictureBoxScanMiddle.Height);
                using (Pen p = new Pen(lineColor, lineWeight))
                {
                    G.DrawLine(p, x, yStart, x, yEnd);
                }
            }
        }

        private void pictureBoxScanRight_Paint(object sender, PaintEventArgs e)
        {
            // Same marker for the right, custom scan (scanSelected 2).
            if (scanInProgress && scanSelected == 2)
            {
                Color lineColor = Color.White;
                int lineWeight = 1;
                Graphics G = e.Graphics;
                int x = pictureBoxScanRight.Width / 2;
                float lengthStartPercent = 0.37f;
                float lengthEndPercent = 0.63f;
                int yStart = (int)(lengthStartPercent * pictureBoxScanRight.Height);
                int yEnd = (int)(lengthEndPercent * pictureBoxScanRight.Height);
                using (Pen p = new Pen(lineColor, lineWeight))
                {
                    G.DrawLine(p, x, yStart, x, yEnd);
                }
            }
        }
        // SCAN BUTTON CODE (END)


        // SCAN CONTROL CODE (START)
        private void SelectScan(int selectionScan)
        {
            // Records the request before any early return, so a deferred retry knows which scan
            // was asked for.
            scanRequested = selectionScan;

            // A stop is still waiting for the scan worker to end, so this start is deferred to the
            // start-check timer instead of running now.
            if (TimerWorkerCheckStop.Enabled == true)
            {
                TimerWorkerCheckStart.Start();
                return;
            }

            // check if api key exists
            if (listViewAPIKey.Items.Count <= 0)
            {
                // Returns without changing any scan state.
                MessageBox.Show("You need at least one API key to scan with Bratalix. Add a key in the Settings menu.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            
            // Copies the API keys, lowercased, into tempAPIList for the worker, and clears
            // tempSolutionsList.
            PrepAPIList();

            // make sure workers aren't running
            if (WorkerProcMon.IsBusy)
            {
                // CancelAsync only asks the worker to stop. The worker has to notice the request
                // itself, so IsBusy is often still true right after.
                WorkerProcMon.CancelAsync();
            }
            if (WorkerScan.IsBusy)
            {
                WorkerScan.CancelAsync();
            }

            // wait for workers to finish
            if (WorkerScan.IsBusy || WorkerProcMon.IsBusy)
            {
                // Hands over to the start-check timer and returns. Nothing has been marked as
                // scanning yet, so returning here is harmless.
                TimerWorkerCheckStart.Start();
                return;
            }
            // The workers are idle, so the check timer is stopped and can't start a second scan.
            TimerWorkerCheckStart.Stop();

            scanInProgress = true;
            scanSelected = selectionScan;

            // update tray icon
            NotifyIconBratalix.Text = "Bratalix - scanning";

            //show open file dialog if user selected custom scan button (allow multiselect)
            if (selectionScan == 2 && scanQuietly == false && runningFileDialog == false && requestExplorerScan == false)
            {
                //use the open file dialog (allow multiselect)
                if (runningFileDialog) { return; }
                // ShowDialog runs a message loop, so timer ticks can fire while the dialog is
                // open. This flag keeps the dialog from being opened twice. When the scan is quiet
                // or started from Explorer, the dialog is skipped and customFileList is used as it
                // stands.
                runningFileDialog = true;
                customFileList.Clear();
                OpenCustomFileDialog.Title = "Choose file(s) to scan with Bratalix";
                if (OpenCustomFileDialog.ShowDialog() == DialogResult.OK)
                {
                    runningFileDialog = false;
                    foreach (String file in OpenCustomFileDialog.FileNames)
                    {
                        customFileList.Add(file);
                    }

                    // make sure no file is too large
                    foreach (String file in customFileList)
                    {
                        // Integer division turns bytes into whole MiB, rounded down. For example,
                        // 681,574,400 bytes is 650 and is rejected, while 649.9 MiB becomes 649
                        // and is allowed. One oversized file cancels the whole selection.
                        long fileSize = (new System.IO.FileInfo(file).Length / 1048576);
                        if (fileSize >= 650)
                        {
                            MessageBox.Show("You cannot scan files larger than 650MB.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            // Undoes the scanning state set above and restarts the process
                            // refresh, which can run again now that scanInProgress is false.
                            scanInProgress = false;
                            NotifyIconBratalix.Text = "Bratalix";
                            StartProcMonUpdate();
                            return;
                        }
                    }
                }
                else
                {
                    // cancel the scan
                    runningFileDialog = false;
                    // Cancelling the dialog restores the idle state in the same way as the size
                    // check does.
                    scanInProgress = false;
                    NotifyIconBratalix.Text = "Bratalix";
                    StartProcMonUpdate();
                    return;
                }
            }
            // scanInProgress is already true here, so this does not start the worker. It only
            // shows the waiting label, unless the label already shows the scanning message, and
            // disables the new-process buttons.
            StartProcMonUpdate();

            // Cleared so the next custom scan shows the file dialog again.
            requestExplorerScan = false;


            // The selected scan's button caption changes to "cancel", and the other two scan
            // buttons are disabled for the rest of the scan.
            if (scanSelected == 0) { labelButtonScanLeft.Text = "cancel"; }
            else if (scanSelected == 1) { labelButtonScanMiddle.Text = "cancel"; }
            else if (scanSelected == 2) { labelButtonScanRight.Text = "cancel"; }

            if (scanSelected == 0)
            {
                buttonScanMiddle.Enabled = false;
                buttonScanRight.Enabled = false;
            }
            else if (scanSelected == 1)
            {
                buttonScanLeft.Enabled = false;
                buttonScanRight.Enabled = false;
            }
            else if (scanSelected == 2)
            {
                buttonScanLeft.Enabled = false;
                buttonScanMiddle.Enabled = false;
            }


            // display scan percentages
            if (scanSelected == 0)
            {
                // Only the running scan's progress labels are shown, reset to 0% and 0 / 0. The
                // other two sets are hidden. A review scan (scanSelected 3) hides all three sets.
                labelScanRecommended3.Text = "0%";
                labelScanRecommended3.Visible = true;
                labelScanRecommended4.Text = "0 / 0";
                labelScanRecommended4.Visible = true;
                labelScanRecommended5.Text = "";
                labelScanRecommended5.Visible = true;
            }
            else
            {
                labelScanRecommended3.Visible = false;
                labelScanRecommended4.Visible = false;
                labelScanRecommended5.Visible = false;
            }

            if (scanSelected == 1)
            {
                labelScanProcesses3.Visible = true;
                labelScanProcesses3.Text = "0%";
                labelScanProcesses4.Visible = true;
                labelScanProcesses4.Text = "0 / 0";
                labelScanProcesses5.Visible = true;
                labelScanProcesses5.Text = "";
            }
            else
            {
                labelScanProcesses3.Visible = false;
                labelScanProcesses4.Visible = false;
                labelScanProcesses5.Visible = false;
            }

            if (scanSelected == 2)
            {
                labelScanCustom3.Visible = true;
                labelScanCustom3.Text = "0%";
                labelScanCustom4.Visible = true;
                labelScanCustom4.Text = "0 / 0";
                labelScanCustom5.Visible = true;
                labelScanCustom5.Text = "";
            }
            else
            {
                labelScanCustom3.Visible = false;
                labelScanCustom4.Visible = false;
                labelScanCustom5.Visible = false;
            }

            // review file button update
            if (scanSelected == 3)
            {
                // A scan started from the review panel locks that panel's scan button until the
                // scan ends.
                buttonScanProcMon.Enabled = false;
                labelScanProcMon.Text = "scanning";
            }


            // hide review stuff
            buttonScanLeftReview.Visible = false;
            // The review buttons under the three scan buttons are hidden while a scan runs.
            labelButtonScanLeftReview.Visible = false;
            buttonScanMiddleReview.Visible = false;
            labelButtonScanMiddleReview.Visible = false;
            buttonScanRightReview.Visible = false;
            labelButtonScanRightReview.Visible = false;

            // update scan border
            if (scanSelected == 0) { pictureBoxScanLeft.Invalidate(); }
            else if (scanSelected == 1) { pictureBoxScanMiddle.Invalidate(); }
            else if (scanSelected == 2) { pictureBoxScanRight.Invalidate(); }

            // Starts the fade timer for the scan.
            TimerFade.Start();

            // Takes fresh copies of the trusted and history lists so the scan worker sees the
            // current data.
            PrepTempList();

            // will store results here until scan is done, then save into a log on disk
            scanFinalReport.Clear();
            // Detection and upload counters start from zero. The old report file on disk is
            // deleted so results from an earlier scan can't mix into this one.
            scanFinalReportDetections = 0;
            scanUploadCount = 0;
            if (System.IO.File.Exists(Application.UserAppDataPath + "\\DetectionReport.Bratalix"))
            {
                System.IO.File.Delete(Application.UserAppDataPath + "\\DetectionReport.Bratalix");
            }

            // disable some menu buttons while scanning
            labelSetMenu.Enabled = false;
            // These settings stay disabled until the scan ends, so they can't be changed while the
            // worker is using the copied data.
            labelSetMenu2.Enabled = false;
            labelSetMenu3.Enabled = false;
            labelSetStartup.Enabled = false;
            labelSetStartup2.Enabled = false;
            labelSetStartup3.Enabled = false;
            labelSetSelection.Enabled = false;
            labelSetSelection2.Enabled = false;
            labelSetSelection3.Enabled = false;
            labelFetchOldReport.Enabled = false;
            labelFetchOldReport2.Enabled = false;
            labelFetchOldReport3.Enabled = false;

            // start timer then scan
            scanDuration = 0;
            // The duration counter is reset before the timer starts, so the elapsed time covers
            // only this scan.
            TimerDuration.Start();

            // Safe to start only because the checks above made sure WorkerScan is idle.
            WorkerScan.RunWorkerAsync();
        }

        private void PrepTempList()
        {
            // clear and add trusted processes to templist
            tempTrustedProcessesList.Clear();
            // Copies column 3 of each trusted entry into tempTrustedProcessesList. Both lists are
            // cleared first, so entries from an earlier copy never linger.
            if (listViewTrustedFiles.Items.Count > 0)
            {
                for (int i = 0; i < listViewTrustedFiles.Items.Count; i++)
                {
                    tempTrustedProcessesList.Add(listViewTrustedFiles.Items[i].SubItems[3].Text);
                }
            }

            // clear and add scanned history to list
            tempHistoryScannedList.Clear();
            if (listViewHistory.Items.Count > 0)
            {
                for (int i = 0; i < listViewHistory.Items.Count; i++)
                {
                    bool detected = false;
                    // An entry counts as detected when its result text does not start with '0'.
                    // For example, a result starting "0" gives False and one starting "3" gives
                    // True, stored as "<column 4>{&}True" or "{&}False".
                    if (listViewHistory.Items[i].SubItems[2].Text[0].ToString() != "0")
                    {
                        detected = true;
                    }
                    tempHistoryScannedList.Add(listViewHistory.Items[i].SubItems[4].Text + "{&}" + detected.ToString());
                }
            }
        }

        private void PrepAPIList()
        {
            tempAPIList.Clear();
            if (listViewAPIKey.Items.Count > 0)
            {
                for (int i = 0; i < listViewAPIKey.Items.Count; i++)
                {
                    // Keys are lowercased as they are copied, so the worker always gets lower-case
                    // keys, whatever case the list shows.
                    tempAPIList.Add(listViewAPIKey.Items[i].SubItems[0].Text.ToLower());
                }
            }

            tempSolutionsList.Clear();
        }

        private void StopScan()
        {
            // check if worker is busy first
            if (WorkerScan.IsBusy)
            {
                // Asks the scan worker to stop. As in SelectScan, the worker usually keeps running
                // briefly after this call.
                WorkerScan.CancelAsync();
            }

            // wait for worker to finish
            if (WorkerScan.IsBusy)
            {
                // StoppedScan must not run until the worker has ended. The stop-check timer takes
                // over, and while it runs SelectScan defers any new scan.
                TimerWorkerCheckStop.Start();
                return;
            }
            // The worker is idle, so the stop is completed and the check timer is switched off.
            StoppedScan();
            TimerWorkerCheckStop.Stop();
        }
        // SCAN CONTROL CODE (END)
    }
}
