using System.ServiceProcess;

namespace Evmeria.ACS.Reporting.Service
{
    internal static class Program
    {
        /// <summary>
        /// Runs the ACS reporting service
        /// </summary>
        private static void Main()
        {
            ServiceBase.Run(new ACSReportingClass());
        }
    }
}
