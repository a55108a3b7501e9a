using System.Reflection;
using GarteNix;
using GarteNix.Properties;
using Microsoft.Win32;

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

        public static string DataPath => Application.UserAppDataPath;

        public static void Reset(bool firstLaunch = false)
        {
            foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            Settings.Default.Reset();
            Settings.Default.FirstLaunch = firstLaunch;
            Settings.Default.RealtimeProtectionLastScan = DateTime.Today;
            Settings.Default.Save();
            foreach (string file in Directory.GetFiles(DataPath))
                File.Delete(file);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\*\shell\Scan with Bratalix", false);
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run").DeleteValue("Bratalix", false);
            string tasks = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");
            if (Directory.Exists(tasks))
                Directory.Delete(tasks, true);
        }

        /// <summary>Creates and shows the main window as Program.Main does, and lets it load.</summary>
        public static BratalixMain Start()
        {
            var main = new BratalixMain();
            main.Show();
            Pump(() => false, 300);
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
                throw ex.InnerException;
            }
        }

        /// <summary>Runs a designer-wired handler with empty event arguments.</summary>
        public static void Click(object target, string handler) => Call(target, handler, target, EventArgs.Empty);

        public static T Get<T>(object target, string field) => (T)target.GetType().GetField(field, Any).GetValue(target);

        public static void Set(object target, string field, object value) => target.GetType().GetField(field, Any).SetValue(target, value);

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
