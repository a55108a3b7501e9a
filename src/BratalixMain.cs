/*
 * Main window of a Windows Forms scanning tool, holding the scan, settings and view state as
 * fields shared by its handlers. On first load it sets up fonts and, on a first launch, registers
 * itself to start at logon and opens a welcome form beside itself. It then fills its list views
 * from stored data and handles the command-line arguments. AddToStartup registers or removes that
 * logon start, using Task Scheduler when the process is an administrator and the current user's
 * Run registry key otherwise. The chosen method is recorded in a setting so that a later removal
 * undoes the right one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using RestSharp;
using Microsoft.Win32.TaskScheduler;

using Application = System.Windows.Forms.Application;
using Timer = System.Windows.Forms.Timer;

namespace GarteNix
{
    public partial class BratalixMain : Form
    {
        // essential moving/repositioning parameters
        bool formMoved = false;
        /// <summary>
        /// Cursor position stored when a drag of the window begins, used with formMoved when
        /// repositioning the form.
        /// </summary>
        int mouseXCoordinate = 0;
        int mouseYCoordinate = 0;

        // logo animations parameters
        bool fadeToVisibleLive = false;

        // scanning / caching parameters
        bool scanInProgress = false;
        /// <summary>
        /// Running totals for the current scan; scanDuration is a plain counter that is never
        /// converted to a time unit here.
        /// </summary>
        int scanDuration = 0;
        int scanFinalReportDetections = 0;
        int scanUploadCount = 0;

        // viewing file parameters
        bool scanQuietly = false;
        /// <summary>
        /// Flags coordinating quiet scans, the file dialog, scans requested from Explorer, and
        /// whether a review button is visible.
        /// </summary>
        bool runningFileDialog = false;
        bool requestExplorerScan = false;
        bool reviewButtonShown = false;

        // application functionality parameters
        public bool quitWholeApplication = false;
        /// <summary>
        /// formLoaded makes the Load handler a one-shot; startHidden is read in Shown to decide
        /// whether the window is hidden.
        /// </summary>
        bool startHidden = false;
        bool formLoaded = false;

        // services needed
        BratalixStart startForm;

        // form components
        private IContainer components;
        private Label labelBratalix;
        private Label labelStart;
        private Label labelScan;
        private Label labelSettings;
        private Label labelClose;
        private Panel panelStart;
        private PictureBox pictureBoxStartLeft;
        private PictureBox pictureBoxStartRight;
        private PictureBox pictureBoxPieChart;
        private Label labelCountDetectionStr;
        private Label labelCountDetectionTotal;
        private Label labelCountScanStr;
        private Label labelCountScanTotal;
        private Label labelDangerousProc;
        private Label labelNewProc;
        private Label labelSafeProc;
        private Label labelMonitor;
        private PictureBox buttonShowProc;
        private PictureBox buttonScanUnknown;
        private Label labelScanUnknown;
        private Label labelShowProc;
        private Label labelLive;
        private Label labelDangerousProcCount;
        private Label labelNewProcCount;
        private Label labelSafeProcCount;
        private Timer TimerFade;
        private Timer TimerLive;
        private Timer TimerProcesses;
        private Panel panelScan;
        private PictureBox pictureBoxScanLeft;
        private PictureBox pictureBoxScanRight;
        private PictureBox pictureBoxScanMiddle;
        private PictureBox buttonScanLeft;
        private PictureBox buttonScanRight;
        private PictureBox buttonScanMiddle;
        private Label labelButtonScanLeft;
        private Label labelButtonScanRight;
        private Label labelButtonScanMiddle;
        private Label labelScanRecommended5;
        private Label labelScanRecommended4;
        private Label labelScanRecommended3;
        private Label labelScanRecommended2;
        private Label labelScanRecommended;
        private Label labelButtonScanLeftReview;
        private PictureBox buttonScanLeftReview;
        private Label labelButtonScanMiddleReview;
        private PictureBox buttonScanMiddleReview;
        private Label labelButtonScanRightReview;
        private PictureBox buttonScanRightReview;
        private Label labelScanCustom5;
        private Label labelScanCustom4;
        private Label labelScanCustom3;
        private Label labelScanCustom2;
        private Label labelScanCustom;
        private Label labelScanProcesses5;
        private Label labelScanProcesses4;
        private Label labelScanProcesses3;
        private Label labelScanProcesses2;
        private Label labelScanProcesses;
        private OpenFileDialog OpenCustomFileDialog;
        private Panel panelSettings;
        private Label labelFetchOldReport;
        private Label labelSetStartup;
        private Label labelSetSelection;
        private Label labelSetMenu;
        private Label labelSetMenu2;
        private Label labelSetMenu3;
        private Label labelFetchOldReport2;
        private Label labelSetSelection2;
        private Label labelSetStartup2;
        private Label labelFetchOldReport3;
        private Label labelSetSelection3;
        private Label labelSetStartup3;
        private PictureBox buttonViewFiles;
        private PictureBox buttonDonate;
        private PictureBox buttonAPI;
        private Label labelButtonViewFiles;
        private Label labelButtonDonate;
        private Label labelButtonAPI;
        private ListView listViewTrustedFiles;
        private PictureBox buttonViewTrustedFiles;
        private PictureBox buttonViewHistory;
        private Label labelButtonViewHistory;
        private Label labelButtonViewTrustedFiles;
        private ColumnHeader CHT1;
        private ColumnHeader CHT2;
        private ColumnHeader CHT3;
        private ListView listViewHistory;
        private ColumnHeader CHH1;
        private ColumnHeader CHH2;
        private ColumnHeader CHH4;
        private ColumnHeader CHH5;
        private ColumnHeader CHT4;
        private ContextMenuStrip ContextMenuLV;
        private ToolStripMenuItem copyToolStripMenuItem;
        private ToolStripMenuItem addFileToolStripMenuItem;
        private ToolStripMenuItem removeFileToolStripMenuItem;
        private ToolStripMenuItem nameToolStripMenuItem;
        private ToolStripMenuItem pathToolStripMenuItem;
        private ToolStripMenuItem identifierToolStripMenuItem;
        private BackgroundWorker WorkerProcMon;
        private ColumnHeader CHH3;
        private Panel panelDetection;
        private Label labelDetectionLast;
        private Label labelDetectionBy;
        private Label labelDetectionName;
        private Label labelDetections;
        private Label labelDetectionLast2;
        private Label labelDetectionBy2;
        private Label labelDetectionName2;
        private PictureBox buttonShowFile;
        private PictureBox buttonDismissFile;
        private PictureBox buttonTrustFile;
        private Label labelTrustFile;
        private Label labelShowFile;
        private Label labelDismissFile;
        private Panel panelProcCheck;
        private Label labelShowProcPath;
        private Label labelDismissProc;
        private Label labelTrustProc;
        private PictureBox buttonShowProcPath;
        private PictureBox buttonDismissProc;
        private PictureBox buttonTrustProc;
        private Label labelRunningTime2;
        private Label labelProcResults2;
        private Label labelProcName2;
        private Label labelRunningTime;
        private Label labelProcResults;
        private Label labelProcName;
        private Label labelProcLeft;
        private Panel panelNoDetections;
        private Label labelNewUploaded2;
        private Label labelDuration2;
        private Label labelScannedFiles2;
        private Label labelNewUploaded;
        private Label labelDuration;
        private Label labelScannedFiles;
        private Label labelNoDetections;
        private Label labelScanProcMon;
        private PictureBox buttonScanProcMon;
        private ToolTip ToolTipInformation;
        private ListView listViewAPIKey;
        private ColumnHeader CHAPI1;
        private ColumnHeader CHAPI2;
        private ToolStripMenuItem addAPIKeyFromClipboardToolStripMenuItem;
        private ToolStripMenuItem removeAPIKeyToolStripMenuItem;
        private ToolStripMenuItem copyAPIKeyToolStripMenuItem;
        private Timer TimerDuration;
        private BackgroundWorker WorkerScan;
        private ToolStripMenuItem viewReportToolStripMenuItem;
        private ToolStripMenuItem goToFileToolStripMenuItem;
        private NotifyIcon NotifyIconBratalix;
        private ContextMenuStrip ContextMenuTray;
        private ToolStripMenuItem openBratalixToolStripMenuItem;
        private ToolStripMenuItem quitBratalixToolStripMenuItem;
        private Timer TimerArguments;
        private Timer TimerWorkerCheckStop;
        private Timer TimerWorkerCheckStart;
        private Timer TimerAutomaticScan;

        /// <summary>
        /// With PreserveSig false, a failing HRESULT is raised as an exception and the native
        /// out-parameter comes back as the string return value. Callers therefore see either a path
        /// or an exception, never an error code.
        /// </summary>
        [DllImport("shell32", CharSet = CharSet.Unicode, ExactSpelling = true, PreserveSig = false)]  // SHGetKnownFolderPath signature for obtaining folder path
        static extern string SHGetKnownFolderPath([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint dwFlags, nint hToken = 0);

        /// <summary>
        /// Each collection is created once and handed to the welcome form, so both forms use the
        /// same font instances.
        /// </summary>
        readonly PrivateFontCollection PFC_CA = new PrivateFontCollection();
        readonly PrivateFontCollection PFC_QD = new PrivateFontCollection();

        /// <summary>
        /// Current colour components of the logo fade, kept as separate ints so they can be stepped
        /// one at a time; fadeToVisible gives the direction of the fade.
        /// </summary>
        bool fadeToVisible = true;
        int logoFade_R = 29;
        int logoFade_G = 52;
        int logoFade_B = 97;
        
        /// <summary>
        /// Colour components for the separate fade of the live indicator, driven with
        /// fadeToVisibleLive.
        /// </summary>
        int logoFadeLive_R = 170;
        int logoFadeLive_G = 220;
        int logoFadeLive_B = 230;

        int scanSelected = 9;
        int scanRequested = 9;

        /// <summary>
        /// Working lists used during scanning and review; the temp lists hold copies of entries for
        /// the trusted, history, API and other views.
        /// </summary>
        List<string> customFileList = new List<string>();
        List<string> tempTrustedProcessesList = new List<string>();
        List<string> tempHistoryScannedList = new List<string>();
        List<string> tempAPIList = new List<string>();
        List<string> tempSolutionsList = new List<string>();

        bool firstRun = true;
        string procReviewFile = "";

        /// <summary>
        /// Lines collected for the final scan report, counted alongside scanFinalReportDetections.
        /// </summary>
        List<string> scanFinalReport = new List<string>();

        List<string> procReviewNewBG = new List<string>();
        List<string> procReviewNew = new List<string>();
        List<string> tempProcReviewNew = new List<string>();

        /// <summary>
        /// The welcome form is built before InitializeComponent and receives this form and both
        /// font collections. It therefore exists even when it is never shown.
        /// </summary>
        public BratalixMain()
        {
            startForm = new BratalixStart(this, PFC_CA, PFC_QD);
            InitializeComponent();
        }

        private void BratalixMain_Load(object sender, EventArgs e)
        {
            // Mono raises Load again when ShowForm's ShowInTaskbar re-creates the window handle;
            // it runs once, as on Windows.
            if (formLoaded) { return; }
            // Set before any other work, so an exception later in the handler still prevents a
            // second run.
            formLoaded = true;

            // The fonts are loaded first: the welcome form shown on first launch uses them.
            SetFonts();

            // First-launch setup is skipped when quitWholeApplication is already true. FirstLaunch
            // is not cleared here, and Shown reads it again to force the window visible.
            if (Properties.Settings.Default.FirstLaunch && quitWholeApplication == false)
            {
                // Stores today's date as the last scan date and the current user name, and saves
                // them before the startup registration runs.
                Properties.Settings.Default.RealtimeProtectionLastScan = DateTime.Today;
                Properties.Settings.Default.currentUser = Environment.UserName;
                Properties.Settings.Default.Save();

                ToggleRightClickMenu(true);
                AddToStartup(true);
                MoveWelcomeForm(true);
            }

            // Arranges controls before the first SelectMenu call, which shows the Start view.
            ArrangeControls();
            SelectMenu("Start");

            // new file loading
            LoadFileData(listViewTrustedFiles, "Data_Trusted");
            // Each list view is filled from its own named data store: trusted files, history and
            // API keys.
            LoadFileData(listViewHistory, "Data_History");
            LoadFileData(listViewAPIKey, "Data_API");

            // The detection report, the trusted entries and then the command-line arguments are
            // handled after the lists are loaded. GetCommandLineArgs includes the executable path
            // as its first element.
            LoadDetectionReportIfRequired();
            AddBratalixTrusted();
            ProcessArguments(Environment.GetCommandLineArgs());
            
        }

        private void BratalixMain_Shown(object sender, EventArgs e)
        {
            // Hides the window only on a later launch with startHidden set. On a first launch it
            // is shown, and in any other case neither call is made.
            if (startHidden && !Properties.Settings.Default.FirstLaunch)
            {
                Hide();
            }
            else if (Properties.Settings.Default.FirstLaunch)
            {
                ShowForm();
            }
        }
        
        /// <summary>
        /// Returns true on success and false on any failure. When addBratalix is false, the entry
        /// is removed by the method that regStart says was used to add it.
        /// </summary>
        public bool AddToStartup(bool addBratalix)
        {
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
            // Administrator rights choose the method: a scheduled task needs them, the per-user
            // Run key does not.
            bool hasAdministrativeRight = principal.IsInRole(WindowsBuiltInRole.Administrator);
            
            if (addBratalix)
            {
                // Any exception while adding returns false before the settings are saved, so
                // regStart and currentUser stay unsaved.
                try
                {
                    if (hasAdministrativeRight) // if admin, create a task
                    {
                        using (TaskService ts = new TaskService())
                        {
                            TaskDefinition td = ts.NewTask();
                            // The executable path is quoted so a path with spaces stays one
                            // command, and /silent is passed as its argument.
                            td.Actions.Add(new ExecAction("\"" + Application.ExecutablePath + "\"", "/silent"));
                            // The task runs at user logon with highest privileges, and battery
                            // state does not prevent or stop it.
                            td.Triggers.Add(new Microsoft.Win32.TaskScheduler.LogonTrigger());
                            td.Settings.DisallowStartIfOnBatteries = false;
                            td.Settings.StopIfGoingOnBatteries = false;
                            td.Principal.RunLevel = TaskRunLevel.Highest;
                            // Registering under the same name replaces an existing "Bratalix"
                            // task, so calling this twice leaves one task.
                            ts.RootFolder.RegisterTaskDefinition("Bratalix", td);
                            // regStart false records the task method for a later removal.
                            Properties.Settings.Default.regStart = false;
                        }
                    }
                    else  // not admin, create a registry key instead
                    {
                        // The Run key under HKEY_CURRENT_USER affects only the current user, and
                        // it is opened writable.
                        using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                        {
                            // A missing Run key returns false without touching regStart.
                            if (key != null)
                                key.SetValue("Bratalix", "\"" + Application.ExecutablePath + "\" /silent");
                            else
                                return false;
                        }
                        Properties.Settings.Default.regStart = true;
                    }

                }
                catch { return false; }

                // Reached only after the task or the registry value was written. The user name is
                // saved along with regStart.
                Properties.Settings.Default.currentUser = Environment.UserName;
                Properties.Settings.Default.Save();
                
                return true;

            }
            else  // if adding false, find which way bratalix has been added to startup
            {
                try
                {
                    // The branch follows the stored regStart, not the current rights. A task added
                    // as administrator can therefore only be removed by an administrator.
                    if (!Properties.Settings.Default.regStart)
                    {
                        if (hasAdministrativeRight)
                        {
                            using (TaskService ts = new TaskService())
                            {
                                // FindTask searches all folders, while the delete targets the root
                                // folder, where AddToStartup registers the task.
                                Microsoft.Win32.TaskScheduler.Task tsk = ts.FindTask("Bratalix", true);
                                if (tsk != null)
                                    ts.RootFolder.DeleteTask("Bratalix", true);
                                else
                                {
                                    // When no task exists, regStart is inverted and false is
                                    // returned.
                                    Properties.Settings.Default.regStart = !Properties.Settings.Default.regStart;
                                    return false;
                                }
                            }
                        }
                        else{
                            // A non-administrator cannot delete the task, so the user is told and
                            // nothing is changed.
                            MessageBox.Show("Run Bratalix as an administrator to change this setting.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            return false;
                        }
                    }
                    else
                    {
                        // Opens the same per-user Run key used when adding, despite the variable's
                        // name.
                        using (var localMachine = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", true))
                        {
                            // Passing false to DeleteValue means a missing "Bratalix" value is not
                            // an error, so removal succeeds even if the entry was already gone.
                            if (localMachine != null)
                                localMachine.DeleteValue("Bratalix", false);
                            else
                            {
                                MessageBox.Show("Could not remove Bratalix from startup.", "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                                return false;
                            }
                        }
                    }

                }
                catch
                {
                    Properties.Settings.Default.regStart = !Properties.Settings.Default.regStart;   // switch setting value back if failure
                    return false;
                }

                // Reached after a successful deletion. The removal branch does not call Save
                // itself.
                return true;
            }
        }

        /// <summary>
        /// alsoStart true also shows the welcome form; false only repositions it next to this
        /// window.
        /// </summary>
        void MoveWelcomeForm(bool alsoStart)
        {
            if (alsoStart)  // use this instance to show welcome form
            {
                // start welcome form if not already loaded/not disposed
                if (Application.OpenForms["BratalixStart"] == null || Application.OpenForms["BratalixStart"].IsDisposed == true)
                {
                    startForm = new BratalixStart(this, PFC_CA, PFC_QD);
                }

                // launch start form
                startForm.Show();
            }

            if (startForm != null)
            {
                // The welcome form goes one pixel right of this window if it fits within the
                // primary screen's working area, otherwise one pixel left. Example: X 100, width
                // 600 and welcome width 400 give rightPoint 700, and 1100 is at most 1920, so it
                // is placed at X 701. At X 1500, 2100 exceeds 1920, so it goes to 1500 − 400 − 1 =
                // 1099.
                int rightPoint = this.Location.X + this.Width;
                if (rightPoint + startForm.Width <= Screen.PrimaryScreen.WorkingArea.Right)
                    startForm.Location = new Point(rightPoint + 1, this.Location.Y);
                else
                    startForm.Location = new Point(this.Location.X - startForm.Width - 1, this.Location.Y);
            }
        }
    }
}
