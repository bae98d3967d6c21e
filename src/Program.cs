using System.ServiceProcess;

namespace BentleyServerModePrimer
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Blocks while the service runs; it must be launched as a Windows service.
            ServiceBase.Run(new ServiceBase[]
            { 
                new BentleyServerPrimer()
            });
        }
    }
}
