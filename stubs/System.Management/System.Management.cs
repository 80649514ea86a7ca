// Stand-in for the System.Management assembly (WMI), whose Mono build throws NotImplementedException:
// only what WLMGS.ProcessWatcher uses. It knows one kind of event, Win32_Process instances that
// start or end: after Start(), it polls this machine's /proc at the query's WITHIN interval.
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace System.Management
{
    public class WqlEventQuery
    {
        internal TimeSpan withinInterval;
        public WqlEventQuery(string eventClassName, TimeSpan withinInterval, string condition)
        {
            this.withinInterval = withinInterval;
        }
    }

    public class ManagementPath
    {
        public string ClassName;
    }

    public class ManagementBaseObject
    {
        Dictionary<string, object> properties;
        internal ManagementBaseObject(string className, Dictionary<string, object> properties)
        {
            this.ClassPath = new ManagementPath { ClassName = className };
            this.properties = properties;
        }
        public ManagementPath ClassPath { get; private set; }
        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            this.NewEvent = newEvent;
        }
        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        TimeSpan interval;
        ManualResetEvent stopped;
        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            this.interval = query.withinInterval;
        }
        /// <summary>
        /// Processes already running now raise nothing; each one that starts or ends later raises
        /// __InstanceCreationEvent or __InstanceDeletionEvent on a background thread.
        /// </summary>
        public void Start()
        {
            ManualResetEvent stop = stopped = new ManualResetEvent(false);
            Dictionary<string, string[]> before = Processes();
            new Thread(() =>
            {
                while (!stop.WaitOne(interval))
                {
                    Dictionary<string, string[]> now = Processes();
                    foreach (KeyValuePair<string, string[]> p in now)
                        if (!before.ContainsKey(p.Key))
                            Raise("__InstanceCreationEvent", p.Value);
                    foreach (KeyValuePair<string, string[]> p in before)
                        if (!now.ContainsKey(p.Key))
                            Raise("__InstanceDeletionEvent", p.Value);
                    before = now;
                }
            }) { IsBackground = true }.Start();
        }
        public void Stop()
        {
            if (stopped != null)
                stopped.Set();
        }
        /// <summary>
        /// The command line of each process, one string an argument, by its id and command line:
        /// a process that execs (as a new child does just after fork) ends, and the new program starts.
        /// </summary>
        static Dictionary<string, string[]> Processes()
        {
            Dictionary<string, string[]> processes = new Dictionary<string, string[]>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                string id = Path.GetFileName(folder);
                if (!char.IsDigit(id[0]))
                    continue;
                try
                {
                    string commandLine = File.ReadAllText(folder + "/cmdline");
                    processes[id + " " + commandLine] = commandLine.TrimEnd('\0').Split('\0');
                }
                catch (IOException)
                {
                    // The process ended while the list was read.
                }
            }
            return processes;
        }
        void Raise(string eventClass, string[] arguments)
        {
            Dictionary<string, object> process = new Dictionary<string, object>();
            process["Name"] = Path.GetFileName(arguments[0]);
            process["CommandLine"] = string.Join(" ", arguments);
            Dictionary<string, object> ev = new Dictionary<string, object>();
            ev["TargetInstance"] = new ManagementBaseObject("Win32_Process", process);
            EventArrivedEventHandler handler = EventArrived;
            if (handler != null)
                handler(this, new EventArrivedEventArgs(new ManagementBaseObject(eventClass, ev)));
        }
    }
}
