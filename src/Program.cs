namespace RemotePrintWCFService
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Description;
    using System.Threading;

    /// <summary>
    /// Hosts RemotePrint on the endpoint that App.config sets
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// How often the installed printers are fetched and persisted, in milliseconds
        /// </summary>
        private const int PrinterRefreshInterval = 60000;

        /// <summary>
        /// Persists the installed printers, then serves until Enter is pressed, persisting them again once a minute
        /// </summary>
        public static void Main()
        {
            PersistInstalledPrinters(null);

            using (Timer refresh = new Timer(PersistInstalledPrinters, null, PrinterRefreshInterval, PrinterRefreshInterval))
            {
                ServiceHost host = new ServiceHost(typeof(RemotePrint));
                host.Open();
                foreach (ServiceEndpoint endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine("RemotePrint listening on {0}", endpoint.Address);
                }

                Console.ReadLine();
                host.Close();
            }
        }

        /// <summary>
        /// Persists the printers installed on this machine, for IsPrinterValid to read
        /// </summary>
        /// <param name="state">unused timer state</param>
        private static void PersistInstalledPrinters(object state)
        {
            RemotePrinters remotePrinters = new RemotePrinters();
            RPInstalledPrinters printers = new RPInstalledPrinters();
            foreach (string name in remotePrinters.GetListOfInstalledPrintersFromMachine())
            {
                printers.InstalledPrinters.Add(new RPInstalledPrinter { PrinterName = name });
            }

            remotePrinters.PersistInstalledPrinters(printers);
        }
    }
}
