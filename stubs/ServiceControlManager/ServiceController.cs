// Client side of the service control manager stand-in (Program.cs beside this file), in place of
// System.ServiceProcess.ServiceController on machines without a Windows service control manager.
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace System.ServiceProcess
{
    /// <summary>
    /// Only three of the real enum's seven states exist here (System.ServiceProcess also has
    /// StopPending, ContinuePending, PausePending and Paused); the three that exist keep the real
    /// values.
    /// </summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    public class ServiceController
    {
        ServiceController(string name, ServiceControllerStatus status)
        {
            ServiceName = name;
            Status = status;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status { get; private set; }

        public static ServiceController[] GetServices()
        {
            return Ask("LIST").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Split('='))
                .Select(s => new ServiceController(s[0], (ServiceControllerStatus)int.Parse(s[1]))).ToArray();
        }

        public void Refresh()
        {
            Status = (ServiceControllerStatus)int.Parse(Ask("STATUS " + ServiceName));
        }

        public void Start()
        {
            Ask("START " + ServiceName);
        }

        public void ExecuteCommand(int command)
        {
            Ask("COMMAND " + ServiceName + " " + command);
        }

        static string Ask(string request)
        {
            using (NamedPipeClientStream pipe = new NamedPipeClientStream(".", ServiceControlManager.Program.PipeName, PipeDirection.InOut))
            {
                pipe.Connect(1000);
                new StreamWriter(pipe) { AutoFlush = true }.WriteLine(request);
                string reply = new StreamReader(pipe).ReadLine();
                if (reply == null || reply.StartsWith("ERROR"))
                {
                    throw new InvalidOperationException(reply);
                }
                return reply;
            }
        }
    }
}
