// Stand-in for the Windows Task Scheduler service as the TaskScheduler package
// (Microsoft.Win32.TaskScheduler) exposes it. That package only talks to the Windows service,
// so on other systems the project compiles this file instead. It holds only the members that
// Bratalix calls. Registered tasks are kept on disk, one file a task, in
// <local application data>/TaskScheduler, so every process of the user sees the same tasks.
// Run() starts the task's programs; logon and time triggers are kept, not fired.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    /// <summary>
    /// Tasks are stored as lines of tab-separated text: TaskDefinition.Write turns actions, trigger
    /// type names, principal and settings into lines, and Read parses them back. TaskFolder writes
    /// and deletes the files, and TaskService reads them by name.
    /// </summary>
    public enum TaskActionType
    {
        Execute
    }

    public enum TaskLogonType
    {
        None,
        InteractiveToken
    }

    public enum TaskRunLevel
    {
        LUA,
        Highest
    }

    public abstract class Action
    {
        public abstract TaskActionType ActionType { get; }
    }

    public class ExecAction : Action
    {
        public ExecAction(string path, string arguments = null, string workingDirectory = null)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public override TaskActionType ActionType => TaskActionType.Execute;

        /// <summary>The command line as the service shows it: "program arguments".</summary>
        public override string ToString() => string.IsNullOrEmpty(Arguments) ? Path : Path + " " + Arguments;
    }

    public abstract class Trigger
    {
    }

    public class TimeTrigger : Trigger
    {
    }

    public class LogonTrigger : Trigger
    {
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; } = "";
        public TaskLogonType LogonType { get; set; }
        public TaskRunLevel RunLevel { get; set; }
    }

    public class TaskSettings
    {
        public bool DisallowStartIfOnBatteries { get; set; } = true;
        public bool StopIfGoingOnBatteries { get; set; } = true;
    }

    public class TaskDefinition
    {
        public List<Action> Actions { get; } = new List<Action>();
        public List<Trigger> Triggers { get; } = new List<Trigger>();
        public TaskPrincipal Principal { get; } = new TaskPrincipal();
        public TaskSettings Settings { get; } = new TaskSettings();

        internal IEnumerable<string> Write()
        {
            foreach (ExecAction action in Actions.OfType<ExecAction>())
                yield return string.Join("\t", "action", action.Path, action.Arguments ?? "", action.WorkingDirectory ?? "");
            foreach (Trigger trigger in Triggers)
                yield return "trigger\t" + trigger.GetType().Name;
            yield return string.Join("\t", "principal", Principal.UserId ?? "", Principal.LogonType, Principal.RunLevel);
            yield return string.Join("\t", "settings", Settings.DisallowStartIfOnBatteries, Settings.StopIfGoingOnBatteries);
        }

        internal static TaskDefinition Read(IEnumerable<string> lines)
        {
            var definition = new TaskDefinition();
            foreach (string[] part in lines.Select(line => line.Split('\t')))
            {
                if (part[0] == "action")
                    definition.Actions.Add(new ExecAction(part[1], part[2] == "" ? null : part[2], part[3] == "" ? null : part[3]));
                else if (part[0] == "trigger")
                    definition.Triggers.Add(part[1] == nameof(LogonTrigger) ? new LogonTrigger() : new TimeTrigger());
                else if (part[0] == "principal")
                {
                    definition.Principal.UserId = part[1];
                    definition.Principal.LogonType = (TaskLogonType)Enum.Parse(typeof(TaskLogonType), part[2]);
                    definition.Principal.RunLevel = (TaskRunLevel)Enum.Parse(typeof(TaskRunLevel), part[3]);
                }
                else if (part[0] == "settings")
                {
                    definition.Settings.DisallowStartIfOnBatteries = bool.Parse(part[1]);
                    definition.Settings.StopIfGoingOnBatteries = bool.Parse(part[2]);
                }
            }
            return definition;
        }
    }

    public class Task
    {
        internal Task(string name, TaskDefinition definition)
        {
            Name = name;
            Definition = definition;
        }

        public string Name { get; }
        public string Path => "\\" + Name;
        public TaskDefinition Definition { get; }

        /// <summary>Starts each program of the task, its surrounding quotes removed as the service does.</summary>
        public void Run()
        {
            foreach (ExecAction action in Definition.Actions.OfType<ExecAction>())
            {
                // Starts the program directly as this process's user and ignores Principal and
                // Settings. The library instead asks the service to start the task, which runs it
                // under the task's principal and run level.
                var start = new ProcessStartInfo(action.Path.Trim('"'), action.Arguments ?? "") { UseShellExecute = false };
                if (!string.IsNullOrEmpty(action.WorkingDirectory))
                    start.WorkingDirectory = action.WorkingDirectory;
                Process.Start(start);
            }
        }
    }

    public class TaskFolder
    {
        internal static string Store => System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");

        internal static string FileOf(string name) => System.IO.Path.Combine(Store, name.TrimStart('\\') + ".task");

        public Task RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            Directory.CreateDirectory(Store);
            File.WriteAllLines(FileOf(path), definition.Write());
            return new Task(path.TrimStart('\\'), definition);
        }

        public void DeleteTask(string name, bool exceptionOnNotExists = true)
        {
            if (File.Exists(FileOf(name)))
                File.Delete(FileOf(name));
            else if (exceptionOnNotExists)
                throw new FileNotFoundException("The task does not exist.", name);
        }
    }

    public class TaskService : IDisposable
    {
        public TaskFolder RootFolder { get; } = new TaskFolder();

        public TaskDefinition NewTask() => new TaskDefinition();

        public IEnumerable<Task> AllTasks => Directory.Exists(TaskFolder.Store)
            ? Directory.GetFiles(TaskFolder.Store, "*.task").Select(file => Load(System.IO.Path.GetFileNameWithoutExtension(file))).ToList()
            : new List<Task>();

        /// <summary>
        /// searchAllFolders is ignored and only the name's own file is looked up, whereas the
        /// library also searches subfolders when it is true.
        /// </summary>
        public Task FindTask(string name, bool searchAllFolders = true) => File.Exists(TaskFolder.FileOf(name)) ? Load(name) : null;

        private static Task Load(string name) => new Task(name, TaskDefinition.Read(File.ReadAllLines(TaskFolder.FileOf(name))));

        /// <summary>
        /// Empty here, whereas the library's TaskService releases its connection to the service.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
