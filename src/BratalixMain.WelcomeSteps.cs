/*
 * Runs a step-by-step welcome walkthrough on the main form by turning groups of existing labels
 * and buttons on and off, and releases designer components when the form is disposed. WelcomeSteps
 * builds local arrays that group related controls, then switches on the step number to enable or
 * disable whole groups and, on some steps, changes the selected menu through SelectMenu. A step
 * changes only the groups it names, so the state after a step depends on which steps ran before
 * it. Read in order from 1 to 14, each step disables the group the previous step highlighted and
 * enables the next one. Step 0 re-enables every group, and step 11 or any unlisted number changes
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GarteNix
{
    /// <summary>
    /// Main GUI
    /// Contains most of the functional and design code.
    /// </summary>
    public partial class BratalixMain : Form
    {
        #region Window Initialize
        #region Design 
        /// <summary>
        /// Manage welcome item visibility, enabling, and disabling as part of a step by step procedure
        /// </summary>
        /// <param name="step">The welcome procedure step number</param>
        public void WelcomeSteps(int step)
        {
            // welcome menu items
            Control[] startCounts = new Control[]
            {
                labelCountScanTotal,
                labelCountScanStr,
                labelCountDetectionTotal,
                labelCountDetectionStr
            };

            // The arrays are rebuilt on every call and only group controls for bulk Enabled
            // changes. The order of elements inside a group has no effect.
            Control[] startMonitor = new Control[]
            {
                labelMonitor,
                labelLive,
                labelNewProc,
                labelSafeProc,
                labelDangerousProc,
                labelNewProcCount,
                labelSafeProcCount,
                labelDangerousProcCount,
                labelShowProc,
                buttonShowProc,
                labelScanUnknown,
                buttonScanUnknown
            };

            // The recommended, process and custom groups each hold five description labels and two
            // button/label pairs. Steps 3 to 5 enable one of these groups at a time.
            Control[] scanRecommended = new Control[]
            {
                labelScanRecommended,
                labelScanRecommended2,
                labelScanRecommended3,
                labelScanRecommended4,
                labelScanRecommended5,
                labelButtonScanLeftReview,
                buttonScanLeftReview,
                labelButtonScanLeft,
                buttonScanLeft
            };
            Control[] scanProcess = new Control[]
            {
                labelScanProcesses,
                labelScanProcesses2,
                labelScanProcesses3,
                labelScanProcesses4,
                labelScanProcesses5,
                labelButtonScanMiddleReview,
                buttonScanMiddleReview,
                labelButtonScanMiddle,
                buttonScanMiddle
            };

            Control[] scanCustom = new Control[]
            {
                labelScanCustom,
                labelScanCustom2,
                labelScanCustom3,
                labelScanCustom4,
                labelScanCustom5,
                labelButtonScanRightReview,
                buttonScanRightReview,
                labelButtonScanRight,
                buttonScanRight
            };

            // The first four settings groups are label triples. The last five are single
            // button/label pairs that steps 10 to 13 enable in sequence.
            Control[] settingsMenu = new Control[]
            {
                labelSetMenu,
                labelSetMenu2,
                labelSetMenu3
            };
            Control[] settingsSelection = new Control[]
            {
                labelSetSelection,
                labelSetSelection2,
                labelSetSelection3
            };
            Control[] settingsStartup = new Control[]
            {
                labelSetStartup,
                labelSetStartup2,
                labelSetStartup3
            };
            Control[] settingsFetchOldReports = new Control[]
            {
                labelFetchOldReport,
                labelFetchOldReport2,
                labelFetchOldReport3
            };
            // The API pair is the only group whose button step 12 also activates, by calling its
            // click handler directly.
            Control[] settingsAPI = new Control[]
            {
                labelButtonAPI,
                buttonAPI
            };
            Control[] settingsDonation = new Control[]
            {
                labelButtonDonate,
                buttonDonate
            };
            Control[] settingsViewFiles = new Control[]
            {
                labelButtonViewFiles,
                buttonViewFiles
            };            
            Control[] settingsHistory = new Control[]
            {
                labelButtonViewHistory,
                buttonViewHistory
            };
            Control[] settingsWhitelist = new Control[]
            {
                labelButtonViewTrustedFiles,
                buttonViewTrustedFiles
            };


            // Case 11 is listed with default and does nothing. Step 10 is followed directly by 12,
            // so a call with 11 leaves the API pair as step 10 left it.
            switch (step)
            {

                //Restore all controls, make next selection available but not selected
                case 0:
                    {
                        // Step 0 collects all fourteen groups so a single loop can re-enable every
                        // walkthrough control at once, whatever earlier steps disabled.
                        List<Control> welcomeMenu = new();
                        welcomeMenu.AddRange(startCounts);
                        welcomeMenu.AddRange(startMonitor);
                        welcomeMenu.AddRange(scanRecommended);
                        welcomeMenu.AddRange(scanProcess);
                        welcomeMenu.AddRange(scanCustom);
                        welcomeMenu.AddRange(settingsMenu);
                        welcomeMenu.AddRange(settingsSelection);
                        welcomeMenu.AddRange(settingsStartup);
                        welcomeMenu.AddRange(settingsFetchOldReports);
                        welcomeMenu.AddRange(settingsAPI);
                        welcomeMenu.AddRange(settingsDonation);
                        welcomeMenu.AddRange(settingsViewFiles);
                        welcomeMenu.AddRange(settingsHistory);
                        welcomeMenu.AddRange(settingsWhitelist);
                        // Enabling everything first means the busy check below can still turn some
                        // buttons off again afterwards.
                        foreach (Control con in welcomeMenu.ToArray()) { con.Enabled = true; }
                        // This runs only while the WorkerProcMon background worker is busy.
                        // ToggleNewButtons(false) then has the last word over the blanket enable
                        // above.
                        if (WorkerProcMon.IsBusy) { ToggleNewButtons(false); }
                        labelStart.Enabled = true;
                        labelScan.Enabled = true;
                        labelSettings.Enabled = true;
                    }
                    break;

                //Start
                case 1:
                    {
                        // Step 1 keeps only the Start menu reachable by disabling the Scan and
                        // Settings headers. It also disables the monitor group, so the counts
                        // group is highlighted first.
                        SelectMenu("Start");
                        labelScan.Enabled = false;
                        labelSettings.Enabled = false;
                        // Step 1 does not touch the counts, so after step 0 they stay enabled
                        // while the monitor controls are greyed out.
                        foreach (Control con in startMonitor) { con.Enabled = false; }
                    }
                    break;

                //Monitor
                case 2:
                    {
                        // Step 2 swaps the highlight from counts to monitor. For example, after
                        // steps 1 and 2, the counts are disabled and all twelve monitor controls
                        // are enabled.
                        foreach (Control con in startCounts) { con.Enabled = false; }
                        foreach (Control con in startMonitor) { con.Enabled = true; }
                    }
                    break;

                //Scan
                case 3:
                    {
                        // Moving to the Scan page turns the counts back on and leaves only the
                        // recommended scan choice enabled, so the three scan choices are shown one
                        // at a time.
                        SelectMenu("Scan");
                        // The Start header is disabled here, and no later step re-enables it until
                        // step 14.
                        labelStart.Enabled = false;
                        labelScan.Enabled = true;
                        // The counts are enabled again because step 2 left them disabled.
                        foreach (Control con in startCounts) { con.Enabled = true; }
                        foreach (Control con in scanProcess) { con.Enabled = false; }
                        foreach (Control con in scanCustom) { con.Enabled = false; }
                    }
                    break;

                //Scan (L)
                case 4:
                    {
                        // The recommended group is disabled here. It comes back only in step 6 or
                        // step 0.
                        foreach (Control con in scanRecommended) { con.Enabled = false; }
                        foreach (Control con in scanProcess) { con.Enabled = true; }
                        foreach (Control con in scanCustom) { con.Enabled = false; }
                    }
                    break;

                //Scan (L/M)
                case 5:
                    {
                        // Step 5 leaves only the custom group enabled, and step 6 deliberately
                        // does not reset it.
                        foreach (Control con in scanRecommended) { con.Enabled = false; }
                        foreach (Control con in scanProcess) { con.Enabled = false; }
                        foreach (Control con in scanCustom) { con.Enabled = true; }
                    }
                    break;


                //Settings
                case 6:
                    {
                        // The recommended and process scan choices are enabled again here, since
                        // steps 4 and 5 left them disabled; the custom choice was left enabled by
                        // step 5.
                        SelectMenu("Settings");
                        // After this line, labelStart is still disabled from step 3, so only the
                        // Settings header is enabled among the three menu headers.
                        labelScan.Enabled = false;
                        labelSettings.Enabled = true;

                        foreach (Control con in scanRecommended) { con.Enabled = true; }
                        foreach (Control con in scanProcess) { con.Enabled = true; }
                        // Every settings group except the menu triple is disabled, so the menu
                        // description is highlighted first. The menu triple keeps whatever state
                        // it already had.
                        foreach (Control con in settingsSelection) { con.Enabled = false; }
                        foreach (Control con in settingsStartup) { con.Enabled = false; }
                        foreach (Control con in settingsFetchOldReports) { con.Enabled = false; }
                        foreach (Control con in settingsAPI) { con.Enabled = false; }
                        foreach (Control con in settingsDonation) { con.Enabled = false; }
                        foreach (Control con in settingsViewFiles) { con.Enabled = false; }
                        foreach (Control con in settingsHistory) { con.Enabled = false; }
                        foreach (Control con in settingsWhitelist) { con.Enabled = false; }
                    }
                    break;
                // Features
                case 7:
                    {
                        // Steps 7 to 10 each disable the previously highlighted group and enable
                        // the next one: menu, selection, startup, fetch old reports, API.
                        foreach (Control con in settingsMenu) { con.Enabled = false; }
                        foreach (Control con in settingsSelection) { con.Enabled = true; }
                    }
                    break;

                // Startup
                case 8:
                    {
                        // If step 8 runs without step 7 first, selection is simply disabled and
                        // startup is enabled. There is no check on the previous step.
                        foreach (Control con in settingsSelection) { con.Enabled = false; }
                        foreach (Control con in settingsStartup) { con.Enabled = true; }
                    }
                    break;
                // Retrieve Old
                case 9:
                    {
                        // This step assumes startup is currently highlighted and hands the
                        // highlight to the old-report group.
                        foreach (Control con in settingsStartup) { con.Enabled = false; }
                        foreach (Control con in settingsFetchOldReports) { con.Enabled = true; }
                    }
                    break;
                // API
                case 10:
                    {
                        // Step 10 enables the API button and its label so the user can see it
                        // before step 12 triggers it.
                        foreach (Control con in settingsFetchOldReports) { con.Enabled = false; }
                        foreach (Control con in settingsAPI) { con.Enabled = true; }
                    }
                    break;
                //ACTION API
                case 12:
                    {
                        // Step 12 invokes the API button's click handler with the API button as
                        // sender and empty event arguments, as if the user had pressed it.
                        buttonAPI_Click(buttonAPI, new EventArgs());
                        // The API pair is disabled only after the handler call returns, and then
                        // the donation pair is highlighted.
                        foreach (Control con in settingsAPI) { con.Enabled = false; }
                        foreach (Control con in settingsDonation) { con.Enabled = true; }
                    }
                    break;
                // Un/Donate
                case 13:
                    {
                        // Donation is turned off, and the three remaining pairs are enabled at
                        // once rather than one per step.
                        foreach (Control con in settingsDonation) { con.Enabled = false; }
                        // The view-files, trusted-files and history groups are enabled together
                        // here, and step 14 does not touch them again.
                        foreach (Control con in settingsViewFiles) { con.Enabled = true; }
                        foreach (Control con in settingsWhitelist) { con.Enabled = true; }
                        foreach (Control con in settingsHistory) { con.Enabled = true; }
                    }
                    break;
                //Exit Settings
                case 14:
                    {
                        // Step 14 returns to the Start menu and re-enables the Start and Scan
                        // headers. labelSettings is left as step 6 set it.
                        SelectMenu("Start");
                        labelStart.Enabled = true;
                        labelScan.Enabled = true;
                        // Only the six settings groups that steps 6 to 13 disabled are re-enabled
                        // here. View files, history and trusted files were already enabled by step
                        // 13.
                        foreach (Control con in settingsMenu) { con.Enabled = true; }
                        foreach (Control con in settingsSelection) { con.Enabled = true; }
                        foreach (Control con in settingsStartup) { con.Enabled = true; }
                        foreach (Control con in settingsFetchOldReports) { con.Enabled = true; }
                        foreach (Control con in settingsAPI) { con.Enabled = true; }
                        foreach (Control con in settingsDonation) { con.Enabled = true; }
                    }
                    break;
                // Step 11 and any number outside 0 to 14 fall through to a plain break, leaving
                // every control unchanged.
                case 11:
                default:
                    break;
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Managed components are disposed only when called with disposing true and the
            // designer container exists. On the finalizer path with disposing false, they are not
            // touched.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // The base Form dispose runs in both cases, after the components have been released.
            base.Dispose(disposing);
        }
    }
}
