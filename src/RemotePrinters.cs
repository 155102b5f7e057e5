namespace RemotePrintWCFService
{
    using System;
    using System.IO;											
    using System.Xml;
    using System.Xml.Serialization;
    using System.Collections.Generic;
    using System.Management;
    using Sage.Threading;
    using Sage.Diagnostics;

    /// <summary>
    /// RemotePrinters
    /// </summary>
    public class RemotePrinters
    {
        /// <summary>
        /// filename for persisted installed printers object
        /// </summary>
        private string _persistedFileName = "RemotePrintInstalledPrinters.xml";

        /// <summary>
        /// Mutex ID for all instances used to control access to reading and writing the persisted file containing info
        /// about installed printers.
        /// </summary>
        private static string mutexId = "Global\\D8706C7A-2C93-4C26-ACEF-3BD22A5B2914";

        /// <summary>
        /// Determine whether the desired printer is installed.
        /// 
        /// If so, return true;
        /// Otherwise, return false;
        /// </summary>
        /// <param name="printerName">printerName to check for</param>
        /// <returns>whether printer is installed or not</returns>
        public bool IsPrinterInstalled(string printerName)
        {
            bool result = false;

            // An absent file or a read error yields an empty list, so the answer is false rather
            // than an exception.
            RPInstalledPrinters installedPrinters = RetrieveInstalledPrinters();

            if (installedPrinters.ContainsPrinterName(printerName))
            {
                result = true;
            }
                            
            return result;
        }

        /// <summary>
        /// Obtain list of installed printer names (from machine directly rather than any potentially
        /// persisted/cached version).
        /// </summary>
        /// <returns>installed printer names</returns>
        public List<string> GetListOfInstalledPrintersFromMachine()
        {
            List<string> printerNames = new List<string>();

            // Queries WMI on this machine on every call; nothing is cached here.
            ObjectQuery oq = new ObjectQuery("SELECT * FROM Win32_Printer");
            ManagementObjectSearcher mos = new ManagementObjectSearcher(oq);
            foreach (ManagementObject mo in mos.Get())
            {
                // filter to only include network printers. This totally can have false positives
                // even in LAN Setup, SDE or PE/SA hosted mode. For example if the end user is using both
                // a network printer and a local printer to the machine that remote print is executing on.
                // So that printer shows up as an installed printer when remote print tries to access it since
                // both network and shared local printers show up with this approach
                object networkVal = mo["Network"];
                // Either property may be missing; a null Network or Name value skips the printer
                // instead of throwing.
                if (networkVal != null && (bool)networkVal)
                {
                    object name = mo["Name"];
                    if (name != null)
                    {
                        printerNames.Add(name.ToString());
                    }
                }
            }

            return printerNames;
        }

        /// <summary>
        /// Get full path to local application data folder
        /// </summary>
        /// <returns>local application folder path</returns>
        private string PersistedInstalledPrintersDirectoryPath()
        {
            // Reads and writes both build the file path from this folder and _persistedFileName,
            // so they must stay in step.
            return Path.Combine(Sage.Configuration.Paths.Accounting.LocalApplicationDataFolder, "RemotePrint");
        }

        /// <summary>
        /// Write/save the specified installed printers object to disk.
        /// 
        /// If any unexpected error dealt w/ persisting, return false;
        /// 
        /// Otherwise, return true;
        /// </summary>
        /// <param name="printers">printers to persist</param>
        /// <returns>success of persisting operation</returns>
        public bool PersistInstalledPrinters(RPInstalledPrinters printers)
        {
            bool result = true;

            try
            {
                string directoryPath = this.PersistedInstalledPrintersDirectoryPath();

                // Writes and reads take the same named mutex; the "Global\" prefix puts the name
                // in the namespace shared across sessions.
                using (GlobalMutex m = new GlobalMutex(3000, RemotePrinters.mutexId))
                {
                    // if it's not there, create folder
                    if (!Directory.Exists(directoryPath))
                    {
                        Directory.CreateDirectory(directoryPath);
                    }

                    // Write to file
                    string filePath = Path.Combine(directoryPath, this._persistedFileName);
                    XmlSerializer serializer = new XmlSerializer(typeof(RPInstalledPrinters)); 
                    // StreamWriter replaces any existing file, so the saved list is the whole
                    // list, not an addition to it.
                    using (TextWriter writer = new StreamWriter(filePath))
                    {
                        serializer.Serialize(writer, printers);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure in this block is logged and reported as false rather than thrown.
                EventLogger.LogException(ex);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Retrieve the persisted object containing info about installed printers. ***IMPORTANT*** this object may contain
        /// stale data unintentionally.
        /// </summary>
        /// <returns>last persisted instance of RPInstalledPrinters</returns>
        public RPInstalledPrinters RetrieveInstalledPrinters()
        {
            // Starts as an empty list so a missing folder, a missing file or any error returns an
            // empty list, never null.
            RPInstalledPrinters result = new RPInstalledPrinters();

            try
            {
                string directoryPath = this.PersistedInstalledPrintersDirectoryPath();

                using (GlobalMutex m = new GlobalMutex(3000, RemotePrinters.mutexId))
                {
                    if (Directory.Exists(directoryPath))
                    {
                        string filePath = Path.Combine(directoryPath, this._persistedFileName);
                        if (File.Exists(filePath))
                        {
                            // Read from file
                            XmlSerializer serializer = new XmlSerializer(typeof(RPInstalledPrinters));
                            using (FileStream myFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                            {
                                XmlReaderSettings settings = new XmlReaderSettings();
                                // A DTD in the file is refused and no external resource is
                                // resolved; such a file fails to deserialize and the empty list is
                                // returned.
                                settings.DtdProcessing = DtdProcessing.Prohibit;
                                settings.XmlResolver = null;
                                result = (RPInstalledPrinters)serializer.Deserialize(XmlReader.Create(myFileStream, settings));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so callers cannot tell a failed read from an empty list.
                EventLogger.LogException(ex);
            }

            return result;
        }
    }

    /// <summary>
    /// Represents a list of installed printers for RP (these are fetched periodically and persisted)
    /// </summary>
    [Serializable]
    public class RPInstalledPrinters
    {        
        /// <summary>
        /// Constructor for RPInstalledPrinters
        /// </summary>
        public RPInstalledPrinters()
        {
            // Initialized here so the list is never null on a new instance.
            this.InstalledPrinters = new List<RPInstalledPrinter>();
        }

        /// <summary>
        /// Determine if printer name is an RPInstalledPrinter in the list
        /// </summary>
        /// <param name="printerName">printer name</param>
        /// <returns>whether or not printer name is in list</returns>
        public bool ContainsPrinterName(string printerName)
        {
            bool result = false;

            foreach (RPInstalledPrinter p in this.InstalledPrinters)
            {
                // Matching ignores case under the current culture, so "Office Printer" matches
                // "office printer". A null printerName matches nothing.
                if (p.PrinterName.Equals(printerName, StringComparison.CurrentCultureIgnoreCase))
                {
                    result = true;
                    break;
                }
            }

            return result;
        }

        /// <summary>
        /// Installed printers
        /// </summary>
        public List<RPInstalledPrinter> InstalledPrinters
        {
            // XmlSerializer needs both a public get and a public set to write and read this list.
            get;
            set;
        }
    }

    /// <summary>
    /// Represents an installed printer for RP (these are fetched periodically and persisted)
    /// </summary>
    [Serializable]
    public class RPInstalledPrinter
    {
        /// <summary>
        /// Printer name
        /// </summary>
        public string PrinterName
        {
            // The value persisted for each printer and compared by ContainsPrinterName.
            get;
            set;
        }
    }
}
