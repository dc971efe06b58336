// Stand-in for the Windows Task Scheduler (TaskScheduler package, Microsoft.Win32.TaskScheduler): the members the
// installer's custom actions call. A registered task is kept as <folder>/<task path>.xml, the folder named by
// TASK_SCHEDULER_DIR (default: Tasks in the local application data). As the service does, registration refuses a
// repetition duration without an interval (or shorter than it).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Win32.TaskScheduler
{
    public sealed class TaskService : IDisposable
    {
        public TaskService()
        {
            RootFolder = new TaskFolder(Environment.GetEnvironmentVariable("TASK_SCHEDULER_DIR")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tasks"));
        }

        /// <summary>
        /// Fixed at 1.4 in this stub, whatever the machine. The library reports the highest Task
        /// Scheduler version that the installed service supports, which varies with the Windows
        /// release.
        /// </summary>
        public Version HighestSupportedVersion
        {
            get { return new Version(1, 4); }
        }

        public TaskFolder RootFolder { get; private set; }

        public TaskDefinition NewTask()
        {
            return new TaskDefinition();
        }

        public void Dispose()
        {
        }
    }

    public class TaskFolder
    {
        private readonly string folder;

        internal TaskFolder(string folder)
        {
            this.folder = folder;
        }

        private string FileOf(string path)
        {
            return Path.Combine(folder, path.Replace('\\', Path.DirectorySeparatorChar) + ".xml");
        }

        /// <summary>
        /// The library registers the task with the Task Scheduler service and returns the
        /// registered Task. This stub returns nothing and only writes an XML file. Besides the
        /// repetition check, the file keeps just the principal's UserId, StartWhenAvailable, the
        /// triggers and the exec actions.
        /// </summary>
        public void RegisterTaskDefinition(string path, TaskDefinition definition)
        {
            foreach (Trigger trigger in definition.Triggers)
            {
                RepetitionPattern repetition = trigger.Repetition;
                if (repetition.Duration != TimeSpan.Zero && (repetition.Interval == TimeSpan.Zero || repetition.Duration < repetition.Interval))
                    throw new ArgumentException("A repetition duration needs a repetition interval no longer than it.");
            }
            string file = FileOf(path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            new XElement("Task",
                new XElement("UserId", definition.Principal.UserId),
                new XElement("StartWhenAvailable", definition.Settings.StartWhenAvailable),
                new XElement("Triggers", definition.Triggers.Select(t => t.ToXml())),
                new XElement("Actions", definition.Actions.Select(a => a.ToXml()))).Save(file);
        }

        public void DeleteTask(string path, bool exceptionOnNotExists)
        {
            string file = FileOf(path);
            if (File.Exists(file))
                File.Delete(file);
            else if (exceptionOnNotExists)
                throw new FileNotFoundException("No task " + path);
        }
    }

    public class TaskDefinition
    {
        public TaskDefinition()
        {
            Principal = new TaskPrincipal();
            Settings = new TaskSettings();
            Triggers = new TriggerCollection();
            Actions = new ActionCollection();
        }

        public TaskPrincipal Principal { get; private set; }

        public TaskSettings Settings { get; private set; }

        public TriggerCollection Triggers { get; private set; }

        public ActionCollection Actions { get; private set; }
    }

    public class TaskPrincipal
    {
        public string UserId { get; set; }
    }

    public class TaskSettings
    {
        public bool StartWhenAvailable { get; set; }
    }

    public class RepetitionPattern
    {
        public TimeSpan Duration { get; set; }

        public TimeSpan Interval { get; set; }

        public bool StopAtDurationEnd { get; set; }
    }

    public abstract class Trigger
    {
        protected Trigger()
        {
            Repetition = new RepetitionPattern();
        }

        public DateTime StartBoundary { get; set; }

        public RepetitionPattern Repetition { get; private set; }

        internal virtual XElement ToXml()
        {
            return new XElement(GetType().Name, new XAttribute("Start", StartBoundary.ToString("s")),
                new XAttribute("Interval", Repetition.Interval), new XAttribute("Duration", Repetition.Duration),
                new XAttribute("StopAtDurationEnd", Repetition.StopAtDurationEnd));
        }
    }

    public class TimeTrigger : Trigger
    {
    }

    public class DailyTrigger : Trigger
    {
        public DailyTrigger(short daysInterval = 1)
        {
            DaysInterval = daysInterval;
        }

        public short DaysInterval { get; set; }

        public TimeSpan RandomDelay { get; set; }

        internal override XElement ToXml()
        {
            XElement xml = base.ToXml();
            xml.Add(new XAttribute("DaysInterval", DaysInterval), new XAttribute("RandomDelay", RandomDelay));
            return xml;
        }
    }

    public class TriggerCollection : List<Trigger>
    {
        public new TTrigger Add<TTrigger>(TTrigger trigger) where TTrigger : Trigger
        {
            base.Add(trigger);
            return trigger;
        }
    }

    public abstract class Action
    {
        internal abstract XElement ToXml();
    }

    public class ExecAction : Action
    {
        public ExecAction(string path, string arguments, string workingDirectory)
        {
            Path = path;
            Arguments = arguments;
            WorkingDirectory = workingDirectory;
        }

        public string Path { get; set; }

        public string Arguments { get; set; }

        public string WorkingDirectory { get; set; }

        internal override XElement ToXml()
        {
            return new XElement("Exec", new XAttribute("Path", Path), new XAttribute("Arguments", Arguments ?? ""));
        }
    }

    public class ActionCollection : List<Action>
    {
    }
}
