using System.ServiceProcess;

namespace ST1SvcUpdateHelper
{
    static class Program
    {
        /// <summary>
        /// The service control manager starts the process; ServiceBase.Run hands the service to it
        /// and returns when the service has stopped.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new ST1SvcUpdateHelper()
            };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
