using System;
using System.Linq;
using System.ServiceProcess;

namespace Obrotro.Xaxd.CdfCapture.Service
{
    internal static class Program
    {
        /// <summary>
        /// As a Windows service without arguments; with "console", in this console.
        /// </summary>
        private static void Main(string[] args)
        {
            var service = new CdfCaptureService();
            if (args.Contains("console", StringComparer.OrdinalIgnoreCase))
            {
                service.RunInConsole();
            }
            else
            {
                ServiceBase.Run(service);
            }
        }
    }
}
