using System.ServiceProcess;

namespace Intel.ComputeCardLockEjectService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new ComputeCardLockEjectService()
			};
            // Blocks until stopped; only works when started by the Service Control Manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
