using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ComputeCardLockEject.Tests
{
    /// <summary>
    /// Runs the service under the service control manager stand-in, with the WMI stand-in's state and
    /// the event log in a folder of its own, as the README's start does.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public const string ServiceName = "Intel.ComputeCardLockEjectService";
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "cclockeject-tests-" + Guid.NewGuid().ToString("N"));
        public readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        Process manager;

        public ServiceFixture()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "wmi"));
            Environment.SetEnvironmentVariable("WMI_STANDIN_DIR", Path.Combine(Folder, "wmi"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "log"));
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Folder, "registry"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
            string stubs = Bin;
            // Walks up from the test binaries to the first folder holding a stubs directory; if no
            // ancestor has one, GetDirectoryName reaches null and Path.Combine throws.
            while (!Directory.Exists(Path.Combine(stubs, "stubs")))
            {
                stubs = Path.GetDirectoryName(stubs);
            }
            // The ':' separator follows the Unix PATH format, matching the mono and kill processes
            // this fixture starts.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(stubs, "stubs", "shutdown") + ":" + Environment.GetEnvironmentVariable("PATH"));
            StartManager();
        }

        public string Wmi(string name)
        {
            return Path.Combine(Folder, "wmi", name);
        }

        public void Dock(string state)
        {
            File.WriteAllText(Wmi("CISD_WMI"), state);
        }

        public string EventLog()
        {
            string log = Path.Combine(Folder, "log");
            return Directory.Exists(log) ? string.Join("\n", Directory.GetFiles(log, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText)) : "";
        }

        public void StartManager()
        {
            manager = Process.Start(new ProcessStartInfo("mono", "ServiceControlManager.exe " + ServiceName + " " + ServiceName + ".exe") { WorkingDirectory = Bin, UseShellExecute = false });
            // The fixed wait gives the manager time to open its pipe; the client stub's Ask gives
            // up after one second if the pipe is not there yet.
            Thread.Sleep(1500);
        }

        public void StopManager()
        {
            // SIGINT lets the manager call OnStop on the running services before it exits, which
            // Kill in Dispose does not.
            Process.Start("kill", "-INT " + manager.Id).WaitForExit();
            manager.WaitForExit(10000);
        }

        /// <summary>Sends a custom command as the tray does and reads the reply from its pipe.</summary>
        public ServiceController Controller()
        {
            return ServiceController.GetServices().First(s => s.ServiceName == ServiceName);
        }

        public byte[] Send(int command, string pipe)
        {
            ServiceController service = Controller();
            if (service.Status != ServiceControllerStatus.Running)
            {
                service.Start();
            }
            service.ExecuteCommand(command);
            using (NamedPipeClientStream client = new NamedPipeClientStream(".", "Intel.ComputeCard." + pipe, PipeDirection.In))
            {
                client.Connect(5000);
                // The reply pipe is read to its end, so this returns only after the service closes
                // its side; connecting waits at most five seconds.
                return Convert.FromBase64String(new StreamReader(client).ReadToEnd().Trim());
            }
        }

        public void Dispose()
        {
            if (!manager.HasExited)
            {
                manager.Kill();
            }
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
