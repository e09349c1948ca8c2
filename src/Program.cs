using System.ServiceProcess;
using System.Timers;
using log4net;

namespace TcpIpManager
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // ServiceBase.Run hands control to the service control manager and blocks until the
            // service stops.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
			{ 
				new EPBService() 
			};
            ServiceBase.Run(ServicesToRun);
        }
    }
}
