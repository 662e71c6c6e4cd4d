// Stand-in for the Windows service control manager on machines without one.
// Started with pairs of service name and executable path. A service starts when a client asks
// (ServiceController.Start): its executable is loaded into this process, its own Main hands its
// services to ServiceBase.Run, which Mono passes on to ServiceBase.RunService, set here; OnStart
// follows. Each custom command is delivered to OnCustomCommand on a thread of its own, once the
// caller has its reply. Ctrl+C calls OnStop of the running services. Clients talk to it over the
// pipe named PipeName.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

namespace ServiceControlManager
{
    static class Program
    {
        internal const string PipeName = "ServiceControlManager";

        class Service
        {
            public string Path;
            public object[] Instances;
            public ServiceControllerStatus Status = ServiceControllerStatus.Stopped;
        }

        static readonly Dictionary<string, Service> services = new Dictionary<string, Service>();
        static readonly Type serviceBase = Type.GetType("System.ServiceProcess.ServiceBase, System.ServiceProcess, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a", true);
        static object[] handedOver;

        static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                services[args[i]] = new Service { Path = Path.GetFullPath(args[i + 1]) };
            }

            FieldInfo runService = serviceBase.GetField("RunService", BindingFlags.Static | BindingFlags.NonPublic);
            runService.SetValue(null, Delegate.CreateDelegate(runService.FieldType, typeof(Program).GetMethod("Run", BindingFlags.Static | BindingFlags.NonPublic)));

            new Thread(() =>
            {
                new UnixSignal(Signum.SIGINT).WaitOne();
                lock (services)
                {
                    foreach (Service service in services.Values.Where(s => s.Status == ServiceControllerStatus.Running))
                    {
                        foreach (object instance in service.Instances)
                        {
                            Call(instance, "OnStop");
                        }
                    }
                }
                Environment.Exit(0);
            }) { IsBackground = true }.Start();

            Console.WriteLine("Service control manager ready: " + string.Join(", ", services.Keys));
            NamedPipeServerStream pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
            while (true)
            {
                pipe.WaitForConnection();
                // the next instance keeps the pipe's name bound while this one closes
                NamedPipeServerStream next = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances);
                Action delivery;
                using (pipe)
                {
                    delivery = Serve(pipe);
                }
                // Under Mono the pipe that the service opens for its answer can close a descriptor number
                // again once it is reused, so the next caller is taken only after that answer has gone.
                delivery?.Invoke();
                pipe = next;
            }
        }

        static void Run(object[] instances)
        {
            handedOver = instances;
        }

        static void Call(object instance, string method, params object[] args)
        {
            serviceBase.GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(instance, args);
        }

        static Action Serve(NamedPipeServerStream pipe)
        {
            Action delivery = null;
            StreamReader reader = new StreamReader(pipe);
            string reply;
            try
            {
                lock (services)
                {
                    reply = Answer(reader.ReadLine().Split(' '), out delivery);
                }
            }
            catch (Exception e)
            {
                reply = "ERROR " + (e.InnerException ?? e).Message.Replace('\n', ' ');
            }
            new StreamWriter(pipe) { AutoFlush = true }.WriteLine(reply);
            return delivery;
        }

        static string Answer(string[] request, out Action delivery)
        {
            Service service;
            delivery = null;
            if (request[0] == "LIST")
            {
                return string.Join(" ", services.Select(s => s.Key + "=" + (int)s.Value.Status));
            }
            if (request.Length < 2 || !services.TryGetValue(request[1], out service))
            {
                return "ERROR No such service";
            }
            switch (request[0])
            {
                case "STATUS":
                    return ((int)service.Status).ToString();

                case "START":
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        return "ERROR An instance of the service is already running";
                    }
                    MethodInfo main = Assembly.LoadFrom(service.Path).EntryPoint;
                    handedOver = null;
                    main.Invoke(null, main.GetParameters().Length == 0 ? null : new object[] { new string[0] });
                    service.Instances = handedOver;
                    foreach (object instance in service.Instances)
                    {
                        Call(instance, "OnStart", new object[] { new string[0] });
                    }
                    service.Status = ServiceControllerStatus.Running;
                    return "OK";

                case "COMMAND":
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        return "ERROR The service is not running";
                    }
                    int command = int.Parse(request[2]);
                    object[] instances = service.Instances;
                    delivery = () =>
                    {
                        foreach (object instance in instances)
                        {
                            Thread thread = new Thread(() => Call(instance, "OnCustomCommand", command));
                            thread.Start();
                            thread.Join(5000);
                        }
                    };
                    return "OK";
            }
            return "ERROR Unknown request";
        }
    }
}
