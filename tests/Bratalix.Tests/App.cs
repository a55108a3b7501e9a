using System.Reflection;
using GarteNix;
using GarteNix.Properties;
using Microsoft.Win32;
using ScanService;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bratalix.Tests
{
    /// <summary>
    /// Drives the program's own forms in this process, as Program.Main creates them. The test run
    /// has a HOME of its own (see README), so the settings, app-data files, registry and tasks
    /// touched here are the run's, and Reset clears them before each test.
    /// </summary>
    internal static class App
    {
        public const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>Where the Explorer stand-in writes what it was asked to show (set once: the environment is not changed while threads run).</summary>
        private static readonly string ExplorerLog = Path.Combine(Path.GetTempPath(), "explorer-" + Guid.NewGuid().ToString("N"));

        static App()
        {
            Environment.SetEnvironmentVariable("EXPLORER_LOG", ExplorerLog);
            // libgdiplus lists a private font collection's families but cannot draw with them, and
            // painting labels in those fonts can throw; without a handler Mono then ends the
            // application. The handler keeps the forms open.
            Application.ThreadException += (s, e) => { };
            Settings.Default.SettingsLoaded += (s, e) =>
            {
                if (service != null)
                    PointAtService();
            };
        }

        public static string DataPath => Application.UserAppDataPath;

        public static void Reset(bool firstLaunch = false)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            service = null;
            // Every user setting back to its default from a settings file of its own: the test
            // host's and the program's user.config (Mono keeps them in a folder named after the
            // assembly under LocalApplicationData\<company>) are deleted, so one that an earlier
            // test host left empty or broken fails no later test.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            foreach (string folder in Directory.Exists(local) ? Directory.GetDirectories(local).SelectMany(company => Directory.GetDirectories(company, "Bratalix*")) : Enumerable.Empty<string>())
                Directory.Delete(folder, true);
            Settings.Default.Reload();
            Settings.Default.FirstLaunch = firstLaunch;
            Settings.Default.RealtimeProtectionLastScan = DateTime.Today;
            Settings.Default.Save();
            foreach (string file in Directory.GetFiles(DataPath))
                File.Delete(file);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\*\shell\Scan with Bratalix", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Dispose();
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", false);
            using (var tasks = new Microsoft.Win32.TaskScheduler.TaskService())
            {
                foreach (Microsoft.Win32.TaskScheduler.Task task in tasks.AllTasks)
                    tasks.RootFolder.DeleteTask(task.Name);
            }
        }

        /// <summary>Creates and shows the main window as Program.Main does, and lets it load.</summary>
        public static BratalixMain Start()
        {
            // Messages for windows destroyed before are let through first, or Mono can hand them
            // to the new window.
            Pump(() => false, 500);
            var main = new BratalixMain();
            FixLabelSizes(main);
            main.Show();
            // The first process-monitor pass starts at once; it is let finish first.
            Pump(() => !Get<bool>(main, "firstRun") && !Get<System.ComponentModel.BackgroundWorker>(main, "WorkerProcMon").IsBusy);
            return main;
        }

        /// <summary>
        /// libgdiplus cannot measure text in a private font collection's families (Font.Height
        /// fails and measured heights are at times garbage), so an auto-sized label can grow past
        /// what X allows, and painting it fails over and over. The labels keep their designer sizes.
        /// </summary>
        public static void FixLabelSizes(Control parent)
        {
            foreach (Control control in parent.Controls)
            {
                if (control is Label)
                    control.AutoSize = false;
                FixLabelSizes(control);
            }
        }

        public static object Call(object target, string method, params object[] args)
        {
            try
            {
                return target.GetType().GetMethod(method, Any).Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        /// <summary>Runs a designer-wired handler with empty event arguments.</summary>
        public static void Click(object target, string handler) => Call(target, handler, target, EventArgs.Empty);

        public static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any).GetValue(target);

        public static void Set(object target, string field, object value) => target.GetType().GetField(field, Any).SetValue(target, value);

        /// <summary>
        /// Starts the main window against a scanning-service stand-in that accepts the given keys
        /// (key, requests a minute), with those keys in the program's key list.
        /// </summary>
        public static BratalixMain StartWithService(out ScanServer server, params (string Key, int Limit)[] keys)
        {
            Reset();
            File.WriteAllLines(Path.Combine(DataPath, "Data_API.Bratalix"), keys.Select(k => k.Key + "\t0"));
            server = new ScanServer(FreePort(), keys.ToDictionary(k => k.Key, k => k.Limit));
            server.Start();
            BratalixMain main = Start();
            // The application-scoped settings are pointed at the stand-in in memory, again each
            // time the settings are loaded (TimerArguments reloads them).
            service = server;
            _ = Settings.Default.API_URL;
            PointAtService();
            return main;
        }

        private static ScanServer service;

        private static void PointAtService()
        {
            Settings.Default.PropertyValues["API_URL"].PropertyValue = service.FilesUrl;
            Settings.Default.PropertyValues["API_URL_LARGEFILE"].PropertyValue = service.FilesUrl + "/upload_url";
            Settings.Default.PropertyValues["browserURL"].PropertyValue = service.Address + "/gui/file";
            Settings.Default.PropertyValues["uploadTimeOut"].PropertyValue = 1;
        }

        /// <summary>
        /// Runs one process-monitor pass as TimerProcesses does, and waits for it. A pass that a
        /// repaint started before, from the lists as they were then, is let finish first.
        /// </summary>
        public static void Pass(BratalixMain main)
        {
            var worker = Get<System.ComponentModel.BackgroundWorker>(main, "WorkerProcMon");
            Assert.True(Pump(() => !worker.IsBusy));
            Click(main, "TimerProcesses_Tick");
            Assert.True(Pump(() => !worker.IsBusy));
        }

        /// <summary>Starts a scan through its card's button (if given) and pumps until it has finished.</summary>
        public static void Scan(BratalixMain main, string button)
        {
            if (button != null)
                Click(main, button);
            var retry = Get<System.Windows.Forms.Timer>(main, "TimerWorkerCheckStart");
            Assert.True(Pump(() => !retry.Enabled && !Get<bool>(main, "scanInProgress"), 240000), "the scan did not finish");
        }

        /// <summary>Answers the file dialog with the given files, through its own Open button, once it shows.</summary>
        public static void ChooseFiles(FileDialog dialog, params string[] files)
        {
            bool answered = false;
            var timer = new System.Windows.Forms.Timer { Interval = 300 };
            timer.Tick += (s, e) =>
            {
                var form = (Form)typeof(FileDialog).GetField("form", Any).GetValue(dialog);
                if (answered || form == null || !form.Visible)
                {
                    // One showing of the dialog is answered; the timer ends once it closed.
                    if (answered && (form == null || !form.Visible))
                        timer.Dispose();
                    return;
                }
                answered = true;
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Any).GetValue(dialog)).Text = string.Join(" ", files.Select(f => "\"" + f + "\""));
                typeof(FileDialog).GetMethod("OnClickOpenSaveButton", Any).Invoke(dialog, new object[] { null, EventArgs.Empty });
            };
            timer.Start();
        }

        public static int FreePort()
        {
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static ListView List(BratalixMain main, string name) => Get<ListView>(main, name);

        /// <summary>Holds or releases the Ctrl key as Mono's X11 keyboard state reports it.</summary>
        public static void HoldControl(bool down)
        {
            object keyboard = typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", Any).GetValue(null);
            ((byte[])keyboard.GetType().GetField("key_state_table", Any).GetValue(keyboard))[(int)Keys.ControlKey] = (byte)(down ? 0x80 : 0);
        }

        /// <summary>Runs the action and returns what the Explorer stand-in (stubs/explorer.exe) was asked to show.</summary>
        public static string Explorer(System.Action action)
        {
            long before = File.Exists(ExplorerLog) ? new FileInfo(ExplorerLog).Length : 0;
            action();
            Pump(() => File.Exists(ExplorerLog) && new FileInfo(ExplorerLog).Length > before, 10000);
            Pump(() => false, 200);
            return File.Exists(ExplorerLog) ? File.ReadAllText(ExplorerLog).Substring((int)before).Trim() : null;
        }

        /// <summary>Pumps the message loop until the condition holds or the time runs out.</summary>
        public static bool Pump(Func<bool> until, int milliseconds = 60000)
        {
            DateTime end = DateTime.Now.AddMilliseconds(milliseconds);
            while (DateTime.Now < end)
            {
                Application.DoEvents();
                if (until())
                    return true;
                Thread.Sleep(20);
            }
            return false;
        }

    }

    /// <summary>A folder of a test's own for its files, deleted with it.</summary>
    internal sealed class TempFolder : IDisposable
    {
        public TempFolder()
        {
            Directory.CreateDirectory(FullName);
        }

        public string FullName { get; } = Path.Combine(Path.GetTempPath(), "bratalix-" + Guid.NewGuid().ToString("N"));

        public string Write(string name, string content)
        {
            string path = Path.Combine(FullName, name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>A file of the given length that holds no data (sparse where the file system allows).</summary>
        public string Write(string name, long length)
        {
            string path = Path.Combine(FullName, name);
            using (FileStream file = File.Create(path))
                file.SetLength(length);
            return path;
        }

        public void Dispose() => Directory.Delete(FullName, true);
    }

    /// <summary>
    /// Answers every message box shown while it lives, from a timer after reading its text, on
    /// whichever thread showed it.
    /// </summary>
    internal sealed class MessageBoxes : IDisposable
    {
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 200 };
        private readonly HashSet<Form> answered = new HashSet<Form>();

        /// <remarks>
        /// The timer ticks on the test's thread, also inside a box's own modal loop there; a box
        /// that a worker thread shows is closed through BeginInvoke.
        /// </remarks>
        public MessageBoxes(DialogResult answer = DialogResult.OK)
        {
            timer.Tick += (s, e) =>
            {
                List<Form> boxes;
                try
                {
                    boxes = Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.IsHandleCreated && !f.IsDisposed && f.Visible).ToList();
                }
                catch (InvalidOperationException)
                {
                    return; // the list changed meanwhile
                }
                foreach (Form box in boxes)
                {
                    if (answered.Add(box))
                        Texts.Add((string)box.GetType().GetField("msgbox_text", App.Any).GetValue(box));
                    try
                    {
                        box.BeginInvoke(new System.Action(() => box.DialogResult = answer));
                    }
                    catch (InvalidOperationException)
                    {
                        // closed meanwhile
                    }
                }
            };
            timer.Start();
        }

        public List<string> Texts { get; } = new List<string>();

        public void Dispose() => timer.Dispose();
    }
}
