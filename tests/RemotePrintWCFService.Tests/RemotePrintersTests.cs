namespace RemotePrintWCFService.Tests
{
    using System;
    using System.IO;
    using Xunit;

    /// <summary>
    /// IsPrinterValid against the persisted list of installed printers
    /// </summary>
    public class RemotePrintersTests
    {
        /// <summary>
        /// Points the local application data folder, and so the persisted printer file, at a folder of this test's own
        /// </summary>
        public RemotePrintersTests()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
        }

        /// <summary>
        /// A persisted name is valid in any case; a name not persisted, or no persisted file at all, is not
        /// </summary>
        [Fact]
        public void IsPrinterValidReadsThePersistedPrinters()
        {
            RemotePrint service = new RemotePrint();
            Assert.False(service.IsPrinterValid("Office Laser"));

            RPInstalledPrinters printers = new RPInstalledPrinters();
            printers.InstalledPrinters.Add(new RPInstalledPrinter { PrinterName = "Office Laser" });
            printers.InstalledPrinters.Add(new RPInstalledPrinter { PrinterName = "Plotter" });
            Assert.True(new RemotePrinters().PersistInstalledPrinters(printers));

            Assert.True(service.IsPrinterValid("OFFICE LASER"));
            Assert.True(service.IsPrinterValid("plotter"));
            Assert.False(service.IsPrinterValid("Warehouse"));
        }
    }
}
