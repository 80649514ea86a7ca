using System;
using System.Management;

namespace WLMGS
{
    /// <summary>
    /// Watches WMI for Win32_Process instances that start or end, checking once a second.
    /// </summary>
    public class ProcessWatcher : ManagementEventWatcher
    {
        public event ProcessEventHandler ProcessCreated;
        public event ProcessEventHandler ProcessDeleted;

        public ProcessWatcher()
            : base(new WqlEventQuery("__InstanceOperationEvent", new TimeSpan(0, 0, 1), "TargetInstance ISA 'Win32_Process'"))
        {
            this.EventArrived += new EventArrivedEventHandler(watcher_EventArrived);
        }
        void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            Win32_Process proc = new Win32_Process((ManagementBaseObject)e.NewEvent["TargetInstance"]);
            switch (e.NewEvent.ClassPath.ClassName)
            {
                case "__InstanceCreationEvent":
                    if (ProcessCreated != null)
                        ProcessCreated(proc);
                    break;
                case "__InstanceDeletionEvent":
                    if (ProcessDeleted != null)
                        ProcessDeleted(proc);
                    break;
            }
        }
    }
    /// <summary>
    /// The WMI Win32_Process instance that an event carries.
    /// </summary>
    public class Win32_Process
    {
        ManagementBaseObject instance;
        public Win32_Process(ManagementBaseObject instance)
        {
            this.instance = instance;
        }
        public string Name
        {
            get { return (string)instance["Name"]; }
        }
        /// <summary>
        /// Empty when WMI cannot read it (another user's or a protected process), so it holds no
        /// entry's CmdLine.
        /// </summary>
        public string CommandLine
        {
            get { return (string)instance["CommandLine"] ?? ""; }
        }
    }
}
