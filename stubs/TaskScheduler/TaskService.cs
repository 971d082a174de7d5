// Stand-in for Windows' Task Scheduler service and the TaskScheduler package that wraps it, for
// hosts without Windows. It holds only the members that KKMWatcher's TaskChecker calls. Each
// registered task is kept as a text file <name>.task in one folder: the TASK_SCHEDULER_DIR
// environment variable, else TaskScheduler under the user's local application data.
using System;
using System.Collections.Generic;
using System.IO;

namespace Microsoft.Win32.TaskScheduler
{
    public class TaskService : IDisposable
    {
        public TaskService()
        {
            var folder = Environment.GetEnvironmentVariable("TASK_SCHEDULER_DIR");
            if (string.IsNullOrEmpty(folder))
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TaskScheduler");
            Directory.CreateDirectory(folder);
            RootFolder = new TaskFolder(folder);
        }

        public TaskFolder RootFolder { get; private set; }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        /// <summary>
        /// The stand-in has one folder, so every search covers all of it.
        /// </summary>
        public Task FindTask(string name, bool searchAllFolders)
        {
            return File.Exists(RootFolder.FileOf(name)) ? new Task(name) : null;
        }

        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        private readonly string _path;

        internal TaskFolder(string path)
        {
            _path = path;
        }

        internal string FileOf(string name)
        {
            return Path.Combine(_path, name + ".task");
        }

        public void DeleteTask(string name, bool exceptionOnNotExists)
        {
            if (File.Exists(FileOf(name)))
                File.Delete(FileOf(name));
            else if (exceptionOnNotExists)
                throw new FileNotFoundException("Task not found: " + name, FileOf(name));
        }

        public Task RegisterTaskDefinition(string name, TaskDefinition definition)
        {
            var lines = new List<string>
            {
                "Description=" + definition.RegistrationInfo.Description,
                "MultipleInstances=" + definition.Settings.MultipleInstances
            };
            foreach (var trigger in definition.Triggers)
                lines.Add("Interval=" + trigger.Repetition.Interval);
            foreach (var action in definition.Actions)
            {
                lines.Add("Path=" + action.Path);
                lines.Add("WorkingDirectory=" + action.WorkingDirectory);
            }
            File.WriteAllLines(FileOf(name), lines);
            return new Task(name);
        }
    }

    public class Task
    {
        public Task(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    public class TaskDefinition
    {
        public TaskSettings Settings { get; } = new TaskSettings();
        public RegistrationInfo RegistrationInfo { get; } = new RegistrationInfo();
        public List<TimeTrigger> Triggers { get; } = new List<TimeTrigger>();
        public List<ExecAction> Actions { get; } = new List<ExecAction>();
    }

    public class TaskSettings
    {
        public TaskInstancesPolicy MultipleInstances { get; set; }
    }

    public enum TaskInstancesPolicy
    {
        Parallel,
        IgnoreNew
    }

    public class RegistrationInfo
    {
        public string Description { get; set; }
    }

    public class TimeTrigger
    {
        public RepetitionPattern Repetition { get; } = new RepetitionPattern();
    }

    public class RepetitionPattern
    {
        public TimeSpan Interval { get; set; }
        public TimeSpan Duration { get; set; }
        public bool StopAtDurationEnd { get; set; }
    }

    public class ExecAction
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; private set; }
        public string WorkingDirectory { get; private set; }
    }

    /// <summary>
    /// Thrown by Task Scheduler 1.0 for settings it lacks; this stand-in acts as 2.0 and never throws it.
    /// </summary>
    public class NotV1SupportedException : Exception
    {
    }
}
