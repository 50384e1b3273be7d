using System.ServiceProcess;

namespace WEB2APIExpediaReceive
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
                new ExpediaReceive()
            };
            // Blocks until the service stops, and only works when started by the Service Control
            // Manager.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
