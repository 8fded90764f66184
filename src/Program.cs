using System.ServiceProcess;

namespace SyncDB
{
    /// <summary>
    /// Entry point when the executable is started by the Service Control Manager.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new SyncDBService()
            };
            // Blocks until the service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
