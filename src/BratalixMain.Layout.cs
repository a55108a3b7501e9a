/*
 * Lays out and styles the main window's dashboard, scan, settings and workspace panels, and
 * handles its drag, close, paint, hover and logo-fade behavior. ArrangeControls colors the setting
 * labels from saved settings. It then reparents labels and buttons onto picture boxes and other
 * buttons, placing each at a fraction of its new parent's current size, so it only gives sensible
 * positions once those parents have their final sizes. The three mouse handlers share formMoved
 * and the two mouse coordinate fields to let the user drag the form. TimerFade_Tick animates the
 * logo label's color through the logoFade fields and fadeToVisible, which it keeps between ticks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32.TaskScheduler;
using RestSharp;

namespace GarteNix
{
    public partial class BratalixMain : Form
    {
        /// <summary>
        /// Each setting label is light (245, 250, 245) when its setting is true and red (230, 57,
        /// 70) when false. Because each else-if tests the exact negation of its if, exactly one
        /// color is always applied. Positions are computed from parent sizes and truncated to int.
        /// For example, with pictureBoxStartLeft at 400 by 200, labelCountScanTotal lands at (168,
        /// 20) and labelCountDetectionTotal at (168, 102).
        /// </summary>
        private void ArrangeControls()
        {
            //Panel Start
            labelCountScanTotal.Text = Properties.Settings.Default.totalScanned.ToString();
            // The lifetime totals are read from persisted settings, so they show the saved counts
            // rather than anything counted in this session.
            labelCountDetectionTotal.Text = Properties.Settings.Default.totalDetections.ToString();

            //Settings
            if (Properties.Settings.Default.rightClickMenu)
            {
                // Only the ForeColor of the third label in each settings row changes here; the
                // other labels in those rows keep their designer colors.
                labelSetMenu3.ForeColor = Color.FromArgb(245, 250, 245);
            }
            else if (!Properties.Settings.Default.rightClickMenu)
            {
                labelSetMenu3.ForeColor = Color.FromArgb(230, 57, 70);
            }
            if (Properties.Settings.Default.eminentSelection)
            {
                labelSetSelection3.ForeColor = Color.FromArgb(245, 250, 245);
            }
            else if (!Properties.Settings.Default.eminentSelection)
            {
                labelSetSelection3.ForeColor = Color.FromArgb(230, 57, 70);
            }
            if (Properties.Settings.Default.realtimeProtection)
            {
                labelSetStartup3.ForeColor = Color.FromArgb(245, 250, 245);
            }
            else if (!Properties.Settings.Default.realtimeProtection)
            {
                labelSetStartup3.ForeColor = Color.FromArgb(230, 57, 70);
            }
            if (Properties.Settings.Default.fetchOldReports)
            {
                labelFetchOldReport3.ForeColor = Color.FromArgb(245, 250, 245);
            }
            else if (!Properties.Settings.Default.fetchOldReports)
            {
                labelFetchOldReport3.ForeColor = Color.FromArgb(230, 57, 70);
            }
            //Panel Start
            pictureBoxPieChart.Parent = pictureBoxStartLeft;
            // Assigning Parent first makes the following Location relative to the picture box
            // rather than the form, which is what lets the label draw over the image.
            pictureBoxPieChart.Location = new Point((int)(pictureBoxStartLeft.Width * 0.07), 0);
            labelCountScanTotal.Parent = pictureBoxStartLeft;
            labelCountScanTotal.Location = new Point((int)(pictureBoxStartLeft.Width * 0.42), (int)(pictureBoxStartLeft.Height * 0.10));
            labelCountScanStr.Parent = pictureBoxStartLeft;
            labelCountScanStr.Location = new Point((int)(pictureBoxStartLeft.Width * 0.42), (int)(pictureBoxStartLeft.Height * 0.29));
            labelCountDetectionTotal.Parent = pictureBoxStartLeft;
            labelCountDetectionTotal.Location = new Point((int)(pictureBoxStartLeft.Width * 0.42), (int)(pictureBoxStartLeft.Height * 0.51));
            labelCountDetectionStr.Parent = pictureBoxStartLeft;
            labelCountDetectionStr.Location = new Point((int)(pictureBoxStartLeft.Width * 0.42), (int)(pictureBoxStartLeft.Height * 0.70));
            labelMonitor.Parent = pictureBoxStartRight;
            // Horizontal centering uses parent width / 2 minus control width / 2 with integer
            // division. For a 300-wide parent and an 80-wide label this gives x = 110. The result
            // depends on the label's current Width, so any text or size change must happen before
            // this runs.
            labelMonitor.Location = new Point(pictureBoxStartRight.Width / 2 - labelMonitor.Width / 2, (int)(pictureBoxStartRight.Height * 0.03));
            labelLive.Parent = pictureBoxStartRight;
            labelLive.Location = new Point(pictureBoxStartRight.Width / 2 - labelLive.Width / 2, (int)(pictureBoxStartRight.Height * 0.14));
            labelSafeProc.Parent = pictureBoxStartRight;
            labelSafeProc.Location = new Point(0, (int)(pictureBoxStartRight.Height * 0.40));
            labelNewProc.Parent = pictureBoxStartRight;
            // The rows stack by height fraction, not by statement order: New at 25%, Safe at 40%,
            // and Dangerous at 55%.
            labelNewProc.Location = new Point(0, (int)(pictureBoxStartRight.Height * 0.25));
            labelDangerousProc.Parent = pictureBoxStartRight;
            labelDangerousProc.Location = new Point(0, (int)(pictureBoxStartRight.Height * 0.55));
            labelSafeProcCount.Parent = pictureBoxStartRight;
            // Count labels start just right of the midline, offset by 1.4% of the label's own
            // width. For a 300-wide parent and a 100-wide label this is 150 + 1.4, truncated to
            // 151.
            labelSafeProcCount.Location = new Point((int)((pictureBoxStartRight.Width / 2) + (labelSafeProcCount.Width * 0.014)), (int)(pictureBoxStartRight.Height * 0.40));
            labelNewProcCount.Parent = pictureBoxStartRight;
            labelNewProcCount.Location = new Point((int)((pictureBoxStartRight.Width / 2) + (labelNewProcCount.Width * 0.014)), (int)(pictureBoxStartRight.Height * 0.25));
            labelDangerousProcCount.Parent = pictureBoxStartRight;
            labelDangerousProcCount.Location = new Point((int)((pictureBoxStartRight.Width / 2) + (labelDangerousProcCount.Width * 0.014)), (int)(pictureBoxStartRight.Height * 0.55));
            buttonShowProc.Parent = pictureBoxStartRight;
            buttonShowProc.Location = new Point((int)(pictureBoxStartRight.Width * 0.07), (int)(pictureBoxStartRight.Height * 0.75));
            buttonScanUnknown.Parent = pictureBoxStartRight;
            buttonScanUnknown.Location = new Point((int)(pictureBoxStartRight.Width * 0.53), (int)(pictureBoxStartRight.Height * 0.75));
            labelShowProc.Parent = buttonShowProc;
            // A caption label at (0, 0) inside its button covers the button's top-left corner with
            // its own size. Whether it lines up with the button image depends on the designer
            // sizes.
            labelShowProc.Location = new Point(0, 0);
            labelScanUnknown.Parent = buttonScanUnknown;
            labelScanUnknown.Location = new Point(0, 0);
            //Panel Scan
            buttonScanLeft.Parent = pictureBoxScanLeft;
            // Each scan button is centered horizontally at 75% of its panel's height, and the
            // review buttons below sit at 55% of the same panels.
            buttonScanLeft.Location = new Point(pictureBoxScanLeft.Width / 2 - buttonScanLeft.Width / 2, (int)(pictureBoxScanLeft.Height * 0.75));
            buttonScanMiddle.Parent = pictureBoxScanMiddle;
            buttonScanMiddle.Location = new Point(pictureBoxScanMiddle.Width / 2 - buttonScanMiddle.Width / 2, (int)(pictureBoxScanMiddle.Height * 0.75));
            buttonScanRight.Parent = pictureBoxScanRight;
            buttonScanRight.Location = new Point(pictureBoxScanRight.Width / 2 - buttonScanRight.Width / 2, (int)(pictureBoxScanRight.Height * 0.75));
            labelButtonScanLeft.Parent = buttonScanLeft;
            labelButtonScanLeft.Location = new Point(0, 0);
            labelButtonScanMiddle.Parent = buttonScanMiddle;
            labelButtonScanMiddle.Location = new Point(0, 0);
            labelButtonScanRight.Parent = buttonScanRight;
            labelButtonScanRight.Location = new Point(0, 0);
            buttonScanLeftReview.Parent = pictureBoxScanLeft;
            buttonScanLeftReview.Location = new Point(pictureBoxScanLeft.Width / 2 - buttonScanLeftReview.Width / 2, (int)(pictureBoxScanLeft.Height * 0.55));
            buttonScanMiddleReview.Parent = pictureBoxScanMiddle;
            buttonScanMiddleReview.Location = new Point(pictureBoxScanMiddle.Width / 2 - buttonScanMiddleReview.Width / 2, (int)(pictureBoxScanMiddle.Height * 0.55));
            buttonScanRightReview.Parent = pictureBoxScanRight;
            buttonScanRightReview.Location = new Point(pictureBoxScanRight.Width / 2 - buttonScanRightReview.Width / 2, (int)(pictureBoxScanRight.Height * 0.55));
            labelButtonScanLeftReview.Parent = buttonScanLeftReview;
            labelButtonScanLeftReview.Location = new Point(0, 0);
            labelButtonScanMiddleReview.Parent = buttonScanMiddleReview;
            labelButtonScanMiddleReview.Location = new Point(0, 0);
            labelButtonScanRightReview.Parent = buttonScanRightReview;
            labelButtonScanRightReview.Location = new Point(0, 0);
            labelScanRecommended.Parent = pictureBoxScanLeft;
            labelScanRecommended.Location = new Point(pictureBoxScanLeft.Width / 2 - labelScanRecommended.Width / 2, (int)(pictureBoxScanLeft.Height * 0.05));
            labelScanRecommended2.Parent = pictureBoxScanLeft;
            labelScanRecommended2.Location = new Point(pictureBoxScanLeft.Width / 2 - labelScanRecommended2.Width / 2, (int)(pictureBoxScanLeft.Height * 0.19));
            labelScanRecommended3.Parent = pictureBoxScanLeft;
            // Within each scan card, row 3 starts 6% in from the left and row 4 starts at the
            // midline, both at 39% height. Row 5 starts at the midline plus 1.2% of the parent
            // width, at 50% height. With a 250-wide card, rows 4 and 5 start at x = 125 and x =
            // 128.
            labelScanRecommended3.Location = new Point((int)(pictureBoxScanLeft.Width * 0.06), (int)(pictureBoxScanLeft.Height * 0.39));
            labelScanRecommended4.Parent = pictureBoxScanLeft;
            labelScanRecommended4.Location = new Point(pictureBoxScanLeft.Width / 2, (int)(pictureBoxScanLeft.Height * 0.39));
            labelScanRecommended5.Parent = pictureBoxScanLeft;
            labelScanRecommended5.Location = new Point((int)(pictureBoxScanLeft.Width / 2 + (pictureBoxScanLeft.Width * 0.012)), (int)(pictureBoxScanLeft.Height * 0.50));
            labelScanProcesses.Parent = pictureBoxScanMiddle;
            labelScanProcesses.Location = new Point(pictureBoxScanMiddle.Width / 2 - labelScanProcesses.Width / 2, (int)(pictureBoxScanMiddle.Height * 0.05));
            labelScanProcesses2.Parent = pictureBoxScanMiddle;
            labelScanProcesses2.Location = new Point(pictureBoxScanMiddle.Width / 2 - labelScanProcesses2.Width / 2, (int)(pictureBoxScanMiddle.Height * 0.19));
            labelScanProcesses3.Parent = pictureBoxScanMiddle;
            labelScanProcesses3.Location = new Point((int)(pictureBoxScanMiddle.Width * 0.06), (int)(pictureBoxScanMiddle.Height * 0.39));
            labelScanProcesses4.Parent = pictureBoxScanMiddle;
            labelScanProcesses4.Location = new Point(pictureBoxScanMiddle.Width / 2, (int)(pictureBoxScanMiddle.Height * 0.39));
            labelScanProcesses5.Parent = pictureBoxScanMiddle;
            labelScanProcesses5.Location = new Point((int)(pictureBoxScanMiddle.Width / 2 + (pictureBoxScanMiddle.Width * 0.012)), (int)(pictureBoxScanMiddle.Height * 0.50));
            labelScanCustom.Parent = pictureBoxScanRight;
            labelScanCustom.Location = new Point(pictureBoxScanRight.Width / 2 - labelScanCustom.Width / 2, (int)(pictureBoxScanRight.Height * 0.05));
            labelScanCustom2.Parent = pictureBoxScanRight;
            labelScanCustom2.Location = new Point(pictureBoxScanRight.Width / 2 - labelScanCustom2.Width / 2, (int)(pictureBoxScanRight.Height * 0.19));
            labelScanCustom3.Parent = pictureBoxScanRight;
            labelScanCustom3.Location = new Point((int)(pictureBoxScanRight.Width * 0.06), (int)(pictureBoxScanRight.Height * 0.39));
            labelScanCustom4.Parent = pictureBoxScanRight;
            labelScanCustom4.Location = new Point(pictureBoxScanRight.Width / 2, (int)(pictureBoxScanRight.Height * 0.39));
            labelScanCustom5.Parent = pictureBoxScanRight;
            labelScanCustom5.Location = new Point((int)(pictureBoxScanRight.Width / 2 + (pictureBoxScanRight.Width * 0.012)), (int)(pictureBoxScanRight.Height * 0.50));
            //Panel Settings
            labelButtonAPI.Parent = buttonAPI;
            // The settings and workspace buttons get their caption labels overlaid at the origin,
            // and no size-based positioning is applied to them.
            labelButtonAPI.Location = new Point(0, 0);
            labelButtonDonate.Parent = buttonDonate;
            labelButtonDonate.Location = new Point(0, 0);
            //Panel Workspace
            labelButtonViewFiles.Parent = buttonViewFiles;
            labelButtonViewFiles.Location = new Point(0, 0);
            labelButtonViewTrustedFiles.Parent = buttonViewTrustedFiles;
            labelButtonViewTrustedFiles.Location = new Point(0, 0);
            labelButtonViewHistory.Parent = buttonViewHistory;
            labelButtonViewHistory.Location = new Point(0, 0);
            labelTrustFile.Parent = buttonTrustFile;
            labelTrustFile.Location = new Point(0, 0);
            labelDismissFile.Parent = buttonDismissFile;
            labelDismissFile.Location = new Point(0, 0);
            labelShowFile.Parent = buttonShowFile;
            labelShowFile.Location = new Point(0, 0);
            labelTrustProc.Parent = buttonTrustProc;
            labelTrustProc.Location = new Point(0, 0);
            labelDismissProc.Parent = buttonDismissProc;
            labelDismissProc.Location = new Point(0, 0);
            labelShowProcPath.Parent = buttonShowProcPath;
            labelShowProcPath.Location = new Point(0, 0);
            labelScanProcMon.Parent = buttonScanProcMon;
            labelScanProcMon.Location = new Point(0, 0);
        }
        /// <summary>
        /// While dragging, e.X and e.Y are client coordinates, so their difference from the grab
        /// point is the pointer's offset since the last move. If the grab was at (50, 20) and the
        /// pointer is now at (55, 18), the form shifts by +5, -2. After the move the pointer is
        /// back at the grab point relative to the form, so the offset stays small from event to
        /// event.
        /// </summary>
        private void BratalixMain_MouseMove(object sender, MouseEventArgs e)
        {
            if (formMoved) // Make sure the mouse button is still held down
            {
                // Calculate the new the location of the form
                this.Location = new Point(this.Location.X + (e.X - mouseXCoordinate), this.Location.Y + (e.Y - mouseYCoordinate));

                // Keep welcome screen in place
                if (startForm.Visible)
                {
                    // The welcome form is repositioned on every drag step, so it follows the main
                    // window instead of staying where it was.
                    MoveWelcomeForm(false);
                }
            }
        }
        /// <summary>
        /// Only the left button arms dragging, and it records where inside the form the grab
        /// happened.
        /// </summary>
        private void BratalixMain_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Initialize mouse coords
                formMoved = true;
                mouseXCoordinate = e.X;
                mouseYCoordinate = e.Y;
            }
        }
        /// <summary>
        /// Releasing the left button ends the drag; releasing another button leaves formMoved as it
        /// was.
        /// </summary>
        private void BratalixMain_MouseUp(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // No longer moving form
                formMoved = false;
            }
        }

        /// <summary>
        /// A left click exits the whole application while the welcome form is visible; otherwise it
        /// only hides this window, and the process keeps running. A right click minimizes instead.
        /// Other buttons do nothing.
        /// </summary>
        private void labelClose_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                if (startForm.Visible)
                {
                    Application.Exit();
                }
                else
                {
                    Hide();
                }
            }
            else if (e.Button == MouseButtons.Right)
            {
                WindowState = FormWindowState.Minimized;
            }
        }
        /// <summary>
        /// This draws a one-pixel separator along the top edge of the panel, inset 30 pixels from
        /// each side. On an 800-wide panel it runs from x = 30 to x = 770.
        /// </summary>
        private void panelStart_Paint(object sender, PaintEventArgs e)
        {
            using (var pen = new Pen(Color.FromArgb(245, 250, 245)))
            {
                var panelLeft = 30;
                var panelRight = panelStart.Width - 30;
                e.Graphics.DrawLine(pen, panelLeft, 0, panelRight, 0);
            }
        }
        /// <summary>
        /// This draws the same top separator for the scan panel, using the scan panel's own width.
        /// </summary>
        private void panelScan_Paint(object sender, PaintEventArgs e)
        {
            using (var pen = new Pen(Color.FromArgb(245, 250, 245)))
            {
                var panelLeft = 30;
                var panelRight = panelScan.Width - 30;
                e.Graphics.DrawLine(pen, panelLeft, 0, panelRight, 0);
            }
        }
        private void buttonShowProc_Click(object sender, EventArgs e)
        {
            SelectMenu("Review");
        }
        /// <summary>
        /// This marks every pending new-process entry as trusted after a Yes/No confirmation.
        /// Answering No returns before anything changes. With no pending entries it switches to the
        /// Start menu and returns without saving.
        /// </summary>
        private void buttonScanUnknown_Click(object sender, EventArgs e)
        {
            if (MessageBox.Show("Are you sure you want to flag all running processes as trusted?", "Bratalix", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) { return; }
            // The loop below walks tempProcReviewNew, a copy, rather than procReviewNew itself.
            // The shared temporary list is cleared first, so entries from an earlier click don't
            // carry over.
            tempProcReviewNew.Clear();
            if (procReviewNew.Count > 0)
            {
                tempProcReviewNew.AddRange(procReviewNew);
            }
            else { SelectMenu("Start"); return; }
            foreach (string newFile in tempProcReviewNew)
            {
                // Entries hold a path and a hash joined by "<&>", split into at most two parts.
                // "C:\a\x.exe<&>ab12" gives path "C:\a\x.exe" and hash "ab12". Any later separator
                // stays inside the hash part.
                string newFilePath = newFile.Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[0];
                string newFileSHA = newFile.Split("<&>", 2, StringSplitOptions.RemoveEmptyEntries)[1];

                bool firstOccurrence = true;
                foreach (ListViewItem item in listViewTrustedFiles.Items)
                {
                    // Duplicates are found by comparing the fourth column (the hash)
                    // case-insensitively. Rows with fewer than four columns are ignored, and each
                    // entry scans the whole trusted list.
                    if (item.SubItems.Count >= 4 && item.SubItems[3].Text.ToLower() == newFileSHA.ToLower())
                    {
                        firstOccurrence = false;
                        break;
                    }
                }
                if (firstOccurrence)
                {
                    // A new row holds the file name without extension, the full path, today's date
                    // as yyyy-MM-dd, and the hash. Inserting at index 0 keeps the newest entries
                    // at the top. A hash repeated within the same batch is found by the check
                    // above and added only once.
                    ListViewItem newItem = new(System.IO.Path.GetFileNameWithoutExtension(newFilePath));
                    newItem.SubItems.Add(newFilePath);
                    newItem.SubItems.Add(DateTime.Today.ToString("yyyy-MM-dd"));
                    newItem.SubItems.Add(newFileSHA);
                    listViewTrustedFiles.Items.Insert(0, newItem);
                }
            }

            // The trusted list is saved once after all entries are added, and only then is the
            // process monitor refreshed.
            SaveFileData(listViewTrustedFiles, "Data_Trusted");
            StartProcMonUpdate();
        }
        /// <summary>
        /// The hover handlers dispose the image being replaced before assigning the other variant.
        /// The pressed image is shown on enter and the normal image is restored on leave, for both
        /// dashboard buttons.
        /// </summary>
        private void buttonShowProc_MouseEnter(object sender, EventArgs e)
        {
            if (buttonShowProc.Image != null)
            {
                buttonShowProc.Image.Dispose();
            }
            buttonShowProc.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }
        private void buttonShowProc_MouseLeave(object sender, EventArgs e)
        {
            if (buttonShowProc.Image != null)
            {
                buttonShowProc.Image.Dispose();
            }
            buttonShowProc.Image = Properties.Resources.Dashboard_Button_White;
        }
        private void buttonScanUnknown_MouseEnter(object sender, EventArgs e)
        {
            if (buttonScanUnknown.Image != null)
            {
                buttonScanUnknown.Image.Dispose();
            }
            buttonScanUnknown.Image = Properties.Resources.Dashboard_Button_White_Pressed;
        }
        private void buttonScanUnknown_MouseLeave(object sender, EventArgs e)
        {
            if (buttonScanUnknown.Image != null)
            {
                buttonScanUnknown.Image.Dispose();
            }
            buttonScanUnknown.Image = Properties.Resources.Dashboard_Button_White;
        }
        /// <summary>
        /// This draws a vertical divider at the horizontal center of the right picture box, from
        /// 27% to 68% of its height. For a 300-high box the line runs from y = 81 to y = 204.
        /// </summary>
        private void pictureBoxStartRight_Paint(object sender, PaintEventArgs e)
        {
            Color lineColor = Color.White;
            int lineThickness = 1;
            Graphics graphics = e.Graphics;
            var lineX = pictureBoxStartRight.Width / 2;
            float lineY1percent = 0.27f;
            float lineY2percent = 0.68f;
            int lineY1 = (int)(lineY1percent * pictureBoxStartRight.Height);
            int lineY2 = (int)(lineY2percent * pictureBoxStartRight.Height);
            using (Pen pen = new Pen(lineColor, lineThickness))
            {
                graphics.DrawLine(pen, lineX, lineY1, lineX, lineY2);
            }
        }

        /// <summary>
        /// The interval is reset to 35 ms on every tick, so after the 400 ms hold at the dark end
        /// the animation runs fast again. Going up, R, G and B grow by 10, 9 and 7 while they are
        /// at or below 234, 240 and 237, so they can overshoot those limits by at most one step,
        /// peaking at 244, 249 and 244. Going down, they shrink while at or above 40, 62 and 105,
        /// bottoming out no lower than 30, 53 and 98. Either way, the values passed to
        /// Color.FromArgb stay within 0 to 255.
        /// </summary>
        private void TimerFade_Tick(object sender, EventArgs e)
        {
            TimerFade.Interval = 35;
            if (fadeToVisible)
            {
                if (logoFade_R <= 234)
                {
                    logoFade_R += 10;
                }
                if (logoFade_G <= 240)
                {
                    logoFade_G += 9;
                }
                if (logoFade_B <= 237)
                {
                    logoFade_B += 7;
                }

                // At the bright end the logo snaps to the final light color instead of the last
                // stepped values, and the direction flips to fading down.
                if (logoFade_R >= 234 && logoFade_G >= 240 && logoFade_B >= 237)
                {
                    fadeToVisible = false;
                    labelBratalix.ForeColor = Color.FromArgb(245, 250, 245);
                    // Without a scan in progress the timer stops here, and the early return keeps
                    // the snapped color. During a scan the timer keeps running, and the next tick
                    // starts fading down, so the logo keeps pulsing until the scan flag clears.
                    if (!scanInProgress)
                    {
                        TimerFade.Stop();
                        return;
                    }
                }
            }
            else if (!fadeToVisible)
            {
                if (logoFade_R >= 40)
                {
                    logoFade_R -= 10;
                }
                if (logoFade_G >= 62)
                {
                    logoFade_G -= 9;
                }
                if (logoFade_B >= 105)
                {
                    logoFade_B -= 7;
                }
                if (logoFade_R <= 40 && logoFade_G <= 62 && logoFade_B <= 105)
                {
                    // At the dark end the logo snaps to (29, 52, 97), the direction flips to
                    // fading up, and the next tick waits 400 ms. The return keeps the last line
                    // from overwriting the snapped color.
                    fadeToVisible = true;
                    labelBratalix.ForeColor = Color.FromArgb(29, 52, 97);
                    TimerFade.Interval = 400;
                    return;
                }
            }
            labelBratalix.ForeColor = Color.FromArgb(logoFade_R, logoFade_G, logoFade_B);
        }

        /// <summary>
        /// Double-clicking the logo starts a fade from whatever direction fadeToVisible currently
        /// holds. With no scan running, it stops once it reaches the bright end.
        /// </summary>
        private void labelBratalix_DoubleClick(object sender, EventArgs e)
        {
            TimerFade.Start();
        }
    }
}
