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

        static App()
        {
            // libgdiplus lists a private font collection's families but cannot draw with them, and
            // painting labels in those fonts can throw; without a handler Mono then ends the
            // application. The handler keeps the forms open and the exceptions are collected.
            Application.ThreadException += (s, e) => Errors.Add(e.Exception);
        }

        /// <summary>Exceptions thrown by the program's handlers while the message loop ran.</summary>
        public static List<Exception> Errors { get; } = new List<Exception>();

        public static string DataPath => Application.UserAppDataPath;

        public static void Reset(bool firstLaunch = false)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            Errors.Clear();
            Settings.Default.Reset();
            Settings.Default.FirstLaunch = firstLaunch;
            Settings.Default.RealtimeProtectionLastScan = DateTime.Today;
            Settings.Default.Save();
            foreach (string file in Directory.GetFiles(DataPath))
                File.Delete(file);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\*\shell\Scan with Bratalix", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", false);
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").Dispose();
            string tasks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");
            if (Directory.Exists(tasks))
                Directory.Delete(tasks, true);
        }

        /// <summary>Creates and shows the main window as Program.Main does, and lets it load.</summary>
        public static BratalixMain Start()
        {
            // Messages for windows destroyed before are let through first, or Mono can hand them
            // to the new window.
            Pump(() => false, 500);
            var main = new BratalixMain();
            main.Show();
            // The first process-monitor pass starts at once; it is let finish first.
            Pump(() => !Get<bool>(main, "firstRun") && !Get<System.ComponentModel.BackgroundWorker>(main, "WorkerProcMon").IsBusy);
            return main;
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
            // The settings are pointed at the stand-in in memory; TimerArguments' Reload would undo it.
            Get<System.Windows.Forms.Timer>(main, "TimerArguments").Stop();
            Settings.Default["API_URL"] = server.FilesUrl;
            Settings.Default["API_URL_LARGEFILE"] = server.FilesUrl + "/upload_url";
            Settings.Default["browserURL"] = server.Address + "/gui/file";
            Settings.Default["uploadTimeOut"] = 1;
            return main;
        }

        /// <summary>Starts a scan through its card's button (if given) and pumps until it has finished.</summary>
        public static void Scan(BratalixMain main, string button)
        {
            if (button != null)
                Click(main, button);
            var retry = Get<System.Windows.Forms.Timer>(main, "TimerWorkerCheckStart");
            Assert.True(Pump(() => !retry.Enabled && !Get<bool>(main, "scanInProgress"), 240000), "the scan did not finish");
        }

        /// <summary>Answers the open file dialog with the given files, through its own Open button.</summary>
        public static void ChooseFiles(FileDialog dialog, params string[] files)
        {
            System.Threading.Timer timer = null;
            timer = new System.Threading.Timer(_ =>
            {
                var form = (Form)typeof(FileDialog).GetField("form", Any).GetValue(dialog);
                if (form == null || !form.Visible)
                    return;
                timer.Dispose();
                form.BeginInvoke(new System.Action(() =>
                {
                    ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", Any).GetValue(dialog)).Text = string.Join(" ", files.Select(f => "\"" + f + "\""));
                    typeof(FileDialog).GetMethod("OnClickOpenSaveButton", Any).Invoke(dialog, new object[] { null, EventArgs.Empty });
                }));
            }, null, 200, 200);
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
            string log = Path.Combine(Path.GetTempPath(), "explorer-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("EXPLORER_LOG", log);
            action();
            Pump(() => File.Exists(log), 10000);
            Pump(() => false, 200);
            return File.Exists(log) ? File.ReadAllText(log).Trim() : null;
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

    /// <summary>
    /// Answers every message box shown while it lives, from a timer after reading its text, on
    /// whichever thread showed it.
    /// </summary>
    internal sealed class MessageBoxes : IDisposable
    {
        private readonly System.Threading.Timer timer;

        public MessageBoxes(DialogResult answer = DialogResult.OK)
        {
            timer = new System.Threading.Timer(_ =>
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm" && f.IsHandleCreated && !f.IsDisposed).ToList())
                {
                    if (box.Tag != null)
                        continue;
                    box.Tag = answer;
                    lock (Texts)
                        Texts.Add((string)box.GetType().GetField("msgbox_text", App.Any).GetValue(box));
                    box.BeginInvoke(new System.Action(() => box.DialogResult = answer));
                }
            }, null, 100, 100);
        }

        public List<string> Texts { get; } = new List<string>();

        public void Dispose() => timer.Dispose();
    }
}
