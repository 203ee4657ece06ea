using System;

namespace Evritra.VantageService
{
    /// <summary>
    /// The service's console variant: starts the service, runs until it is stopped (Ctrl+C stops it).
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var service = new VantageService();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                service.Stop();
            };
            service.Start();
            service.Wait();
        }
    }
}
