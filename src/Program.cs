using RestSharp;
using System;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Win32.TaskScheduler;
using System.IO;
using GarteNix.Properties;
using System.Threading;
using System.Security.Principal;

namespace GarteNix
{
    static class Program
    {
        private static Mutex mtx = new Mutex(true, "Bratalix_Application_Running_Instance_Static_MTX");

        [STAThread]
        static void Main()
        {
            //Mutex Section
            {
                //checking for command line parameters
                var arguments = Environment.GetCommandLineArgs();

                #region Uninstallation Section
                if (arguments.Length > 1 && arguments[1] == "/uninstall")
                {
                    //Initial uninstallation process

                    //needed for scheduler service to run uninstallation
                    using (var ts = new TaskService())
                    {
                        var tdUninstall = ts.NewTask();
                        tdUninstall.Actions.Add(new ExecAction($"\"{Application.ExecutablePath}\"", "/finaluninstall", null));
                        // A TimeTrigger with no start time set only serves to register the task.
                        // The task is started explicitly by Run below.
                        tdUninstall.Triggers.Add(new TimeTrigger());
                        // The task runs as the user stored in settings, so the final step sees
                        // that user's settings and app data folder.
                        tdUninstall.Principal.UserId = Settings.Default.currentUser;
                        //without the below LogonType, (elevation prompts) error 2147943785 occurs.
                        tdUninstall.Principal.LogonType = TaskLogonType.InteractiveToken;
                        // Both battery flags are off so the uninstall task still runs on a laptop
                        // that is unplugged.
                        tdUninstall.Settings.DisallowStartIfOnBatteries = false;
                        tdUninstall.Settings.StopIfGoingOnBatteries = false;

                        // check if user is admin, because the scheduler would fail creating a task with the highest run level if the user running it was not an administrator.
                        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                        bool hasAdministrativeRight = principal.IsInRole(WindowsBuiltInRole.Administrator);
                        //Bratalix  will need to be run as administrator to delete the entire directory made in a program files folder. Although the previous will run uninstallation code, a UAC prompt will appear
                        if (hasAdministrativeRight)
                        {
                            // Highest run level is requested only for administrators, because
                            // registering it for a standard user would make the task creation
                            // fail.
                            tdUninstall.Principal.RunLevel = TaskRunLevel.Highest;
                        }

                        ts.RootFolder.RegisterTaskDefinition(@"Bratalix_Uninstall", tdUninstall);
                        Task findUninstallTask = ts.FindTask("Bratalix_Uninstall", true);
                        // Run is skipped if the task lookup returns null.
                        findUninstallTask?.Run();
                        //Code in uninstall segment will load instead of this code (Since second command line argument will be: /finaluninstall)
                    }

                    // The task starts this same executable with /finaluninstall. The sleep keeps
                    // this process alive for a few seconds before it exits, while the task
                    // launches.
                    Thread.Sleep(6000);
                    Environment.Exit(0);
                }//if user wants to UNINSTALL (first block of code)
                else if (arguments.Length > 1 && arguments[1] == "/finaluninstall")
                {
                    //FinalUninstallation process
                    //code here is run by the uninstallation task.
                    #region Delete Uninstall Task
                    using (TaskService ts = new TaskService())
                    {
                        // The task deletes itself first, so no entry is left behind even if a
                        // later step fails.
                        if (ts.FindTask("Bratalix_Uninstall", true) != null)
                            ts.RootFolder.DeleteTask("Bratalix_Uninstall", true);
                    }
                    #endregion

                    BratalixMain bratalixMain = new BratalixMain();
                    // Set before any cleanup calls on the main form. The form itself is never
                    // shown on this path.
                    bratalixMain.quitWholeApplication = true;

                    // The startup entry and the context-menu entry are removed only if the
                    // settings say they were added. This must happen before Reset clears those
                    // flags.
                    if (Settings.Default.realtimeProtection)
                        bratalixMain.AddToStartup(false);

                    if (Settings.Default.rightClickMenu)
                        bratalixMain.ToggleRightClickMenu(false);

                    Settings.Default.Reset();
                    Settings.Default.Save();

                    #region Delete Other Remaining files
                    // Only files directly in the user app data folder are deleted, not subfolders.
                    // A file that fails to delete shows a message, and the loop goes on with the
                    // rest.
                    if ( System.IO.Directory.Exists(Application.UserAppDataPath) )
                    {
                        string[] allFiles = System.IO.Directory.GetFiles(Application.UserAppDataPath);
                        foreach(var file in allFiles)
                        {
                            try
                            {
                                System.IO.File.Delete(file);
                            }
                            catch (Exception ex)
                            {
                                MessageBox.Show("Could not delete files during uninstallation. Error: " + ex.ToString(), "Bratalix", MessageBoxButtons.OK, MessageBoxIcon.Information);
                            }
                        }
                    }
                    #endregion

                    Environment.Exit(0);
                }
                #endregion

                // Zero timeout: try to take the mutex without waiting. If another instance already
                // owns it, this launch never shows a window. The constructor asked for initial
                // ownership, and WaitOne also succeeds when this thread already holds it.
                if (mtx.WaitOne(TimeSpan.Zero, true))
                {
                    ApplicationConfiguration.Initialize();
                    Application.Run(new BratalixMain());

                    // Ownership is released only after the message loop ends.
                    mtx.ReleaseMutex(); //release the lock
                }
                else
                {
                    SendArgsToRunningInstance();
                    Application.Exit();
                }
            }
        }

        #region Send Command Line Args To Running Program [COMMUNICATION BETWEEN MULTIPLE APP INSTANCES]

        /// <summary>
        /// Send user's file or folder argument to the already running instance of this program so that instead of the folder just being checked for duplicates (and being rejected) it selects the original window and sends the file/folder argument to the window
        /// </summary>
        private static void SendArgsToRunningInstance()
        {
            //get command line arguments (mainly here because how file or folder must be passed to open the software via file association or via showing open file dialog from windows shell)
            var arguments = Environment.GetCommandLineArgs();
            // With no argument the value "show" is stored, so the running instance only needs to
            // bring its window forward. Saving the setting is the only handoff to that instance
            // shown here.
            Settings.Default.pathArgument = arguments.Length > 1 ? arguments[1] : "show";
            Settings.Default.Save();
        }

        #endregion
    }
}
