// Stand-in for WMI and the Compute Card dock (CISD_WMI) on machines that have neither.
// Its state lives in one folder (WMI_STANDIN_DIR, default <temp>/wmi-standin), shared by every process:
//  - CISD_WMI: the dock, as Name=Value lines (Locked, Capabilities, EjectArmed, HandlerPresent); without
//    this file the dock's class is missing.
//  - a file named after an event class (CARD_S0EJ_Event, Win32_PowerManagementEvent, ...) raises that
//    event once, its Name=Value lines being the event's properties.
//  - Win32Shutdown.record: the flags of each Win32_OperatingSystem.Win32Shutdown call.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    static class StandIn
    {
        static readonly object dockLock = new object();

        public static string PathOf(string name)
        {
            string folder = Environment.GetEnvironmentVariable("WMI_STANDIN_DIR") ?? Path.Combine(Path.GetTempPath(), "wmi-standin");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, name);
        }

        public static Dictionary<string, object> ReadProperties(string file)
        {
            return File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => (object)p[1].Trim());
        }

        public static string ClassOf(string query)
        {
            return Regex.Match(query, @"from\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public static void CheckClass(string className)
        {
            // A missing class throws InvalidOperationException here, where System.Management
            // throws ManagementException; only CISD_WMI (while its file exists),
            // Win32_OperatingSystem and Win32_ComputerSystem are known.
            if (className == "CISD_WMI" ? !File.Exists(PathOf(className)) : className != "Win32_OperatingSystem" && className != "Win32_ComputerSystem")
            {
                throw new InvalidOperationException("Not found: " + className);
            }
        }

        public static ManagementObjectCollection Instances(string className)
        {
            CheckClass(className);
            ManagementObject instance = new ManagementObject(className);
            if (className == "Win32_ComputerSystem")
            {
                // UserName is the bare account name here, without the domain prefix that WMI's
                // Win32_ComputerSystem reports.
                instance["UserName"] = Environment.UserName;
            }
            return new ManagementObjectCollection(new[] { instance });
        }

        public static ManagementBaseObject Invoke(string className, string method, ManagementBaseObject inParams)
        {
            CheckClass(className);
            ManagementBaseObject result = new ManagementBaseObject("__PARAMETERS");
            if (className == "Win32_OperatingSystem" && method == "Win32Shutdown")
            {
                File.AppendAllText(PathOf("Win32Shutdown.record"), "Flags=" + inParams["Flags"] + Environment.NewLine);
                result["ReturnValue"] = 0;
            }
            else if (className == "CISD_WMI" && (method == "GetState" || method == "SetState"))
            {
                ManagementBaseObject data = new ManagementBaseObject("EmbeddedBytes");
                data["Bytes"] = Dock(method, Convert.ToInt32(inParams["Cmd"]));
                result["Data"] = data;
            }
            else
            {
                throw new InvalidOperationException("Invalid method: " + className + "." + method);
            }
            return result;
        }

        /// <summary>
        /// Cmd byte 0 is the command, byte 1 the sub-command. The answer is the result code
        /// followed by the lock state and the capability bits after the command.
        /// </summary>
        static byte[] Dock(string method, int cmd)
        {
            lock (dockLock)
            {
                string file = PathOf("CISD_WMI");
                Dictionary<string, object> state = ReadProperties(file);
                Func<string, int, int> get = (name, fallback) => state.ContainsKey(name) ? Convert.ToInt32(state[name]) : fallback;
                int locked = get("Locked", 0), capabilities = get("Capabilities", 3), armed = get("EjectArmed", 0), handler = get("HandlerPresent", 0);
                int command = cmd & 0xFF, sub = (cmd >> 8) & 0xFF;
                byte result = 0;

                if (method == "GetState")
                {
                    result = (byte)(command == 16 && sub == 0 ? 0 : 0xE4);
                }
                else if (command == 17 && (sub == 1 || sub == 2))
                {
                    if ((capabilities & 1) == 0) result = 0xE1; else locked = sub == 1 ? 1 : 0;
                }
                else if (command == 18 && sub == 0)
                {
                    if ((capabilities & 2) == 0) result = 0xE1; else if (locked == 1) result = 0xE4; else armed = 1;
                }
                else if (command == 19 && sub == 1)
                {
                    handler = 1;
                }
                else
                {
                    result = 0xE4;
                }

                File.WriteAllText(file, "Locked=" + locked + "\nCapabilities=" + capabilities + "\nEjectArmed=" + armed + "\nHandlerPresent=" + handler + "\n");
                return new byte[] { result, (byte)locked, (byte)capabilities };
            }
        }
    }

    public class ConnectionOptions
    {
        public bool EnablePrivileges { get; set; }
    }

    public class ManagementScope
    {
        public ManagementScope(string path) : this(path, new ConnectionOptions()) { }

        /// <summary>
        /// This stub ignores the namespace path, unlike System.Management, which connects to that
        /// namespace.
        /// </summary>
        public ManagementScope(string path, ConnectionOptions options)
        {
            Options = options;
        }

        public ConnectionOptions Options { get; set; }
    }

    public class ManagementPath
    {
        public ManagementPath(string path)
        {
            ClassName = path;
        }

        public string ClassName { get; set; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        readonly Dictionary<string, object> values;

        internal PropertyDataCollection(Dictionary<string, object> values)
        {
            this.values = values;
        }

        public IEnumerator GetEnumerator()
        {
            return values.Select(v => new PropertyData(v.Key, v.Value)).ToList().GetEnumerator();
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        internal readonly string className;
        internal Dictionary<string, object> values = new Dictionary<string, object>();

        internal ManagementBaseObject(string className)
        {
            this.className = className;
        }

        public PropertyDataCollection Properties
        {
            get { return new PropertyDataCollection(values); }
        }

        public object this[string propertyName]
        {
            // An unset property throws KeyNotFoundException in this stub, where System.Management
            // throws ManagementException.
            get { return values[propertyName]; }
            set { values[propertyName] = value; }
        }

        /// <summary>
        /// Dispose does nothing here, whereas the real object releases its underlying WMI object.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className) : base(className) { }

        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            return StandIn.Invoke(className, methodName, inParameters);
        }
    }

    public class ManagementClass : ManagementObject
    {
        public ManagementClass(string path) : this(new ManagementScope("root\\CIMV2"), new ManagementPath(path), null) { }

        public ManagementClass(ManagementScope scope, ManagementPath path, object options) : base(path.ClassName)
        {
            Scope = scope;
        }

        public ManagementScope Scope { get; set; }

        public void Get()
        {
            StandIn.CheckClass(className);
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            StandIn.CheckClass(className);
            // The parameters object starts empty and accepts any property name, unlike
            // System.Management, where it holds the method's declared in-parameters and an unknown
            // name throws.
            return new ManagementBaseObject("__PARAMETERS");
        }

        public ManagementObjectCollection GetInstances()
        {
            return StandIn.Instances(className);
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly ManagementObject[] objects;

        internal ManagementObjectCollection(ManagementObject[] objects)
        {
            this.objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        readonly string query;

        public ManagementObjectSearcher(string queryString)
        {
            query = queryString;
        }

        public ManagementObjectCollection Get()
        {
            // This stub uses only the class after "from" and ignores any WHERE clause, so every
            // query returns that class's single instance.
            return StandIn.Instances(StandIn.ClassOf(query));
        }

        public void Dispose()
        {
        }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryOrEventClassName)
        {
            // The string is stored as given. System.Management turns a bare event class name into
            // a full query, but here a name without "from" leaves the watcher with an empty class.
            QueryString = queryOrEventClassName;
        }

        public string QueryString { get; set; }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Watches the stand-in's folder for a file named after the query's class: each one that appears
    /// raises EventArrived on the watcher's own thread and is then deleted.
    /// </summary>
    public class ManagementEventWatcher
    {
        readonly string eventClass;
        volatile object running;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            eventClass = StandIn.ClassOf(query.QueryString);
        }

        public event EventArrivedEventHandler EventArrived;

        public void Start()
        {
            object token = new object();
            running = token;
            new Thread(() => Watch(token)) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            running = null;
        }

        void Watch(object token)
        {
            string file = StandIn.PathOf(eventClass);
            while (running == token)
            {
                Thread.Sleep(100);
                if (running == token && File.Exists(file))
                {
                    // lets a writer finish the file before it is read
                    Thread.Sleep(100);
                    ManagementBaseObject newEvent = new ManagementBaseObject(eventClass);
                    try
                    {
                        newEvent.values = StandIn.ReadProperties(file);
                        File.Delete(file);
                    }
                    catch (IOException)
                    {
                        continue;
                    }
                    EventArrived?.Invoke(this, new EventArrivedEventArgs(newEvent));
                }
            }
        }
    }
}
