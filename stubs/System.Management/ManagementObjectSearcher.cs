// Stand-in for WMI's printer query ("SELECT * FROM Win32_Printer"), which Mono can't serve: the printers are
// this machine's CUPS queues, as `lpstat -v` lists them.
namespace System.Management
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;

    /// <summary>
    /// A query; this stand-in serves only the printer query
    /// </summary>
    public class ObjectQuery
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="queryString">query text</param>
        public ObjectQuery(string queryString)
        {
        }
    }

    /// <summary>
    /// Runs the printer query against CUPS
    /// </summary>
    public class ManagementObjectSearcher
    {
        /// <summary>
        /// Device URI schemes of network printers
        /// </summary>
        private static readonly string[] NetworkSchemes = { "ipp", "ipps", "http", "https", "socket", "lpd", "smb", "dnssd" };

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="query">query to run</param>
        public ManagementObjectSearcher(ObjectQuery query)
        {
        }

        /// <summary>
        /// One object a CUPS queue; none where CUPS is not running or has no queue
        /// </summary>
        /// <returns>the printers</returns>
        public List<ManagementObject> Get()
        {
            List<ManagementObject> printers = new List<ManagementObject>();
            Process lpstat = new Process();
            lpstat.StartInfo.FileName = "lpstat";
            lpstat.StartInfo.Arguments = "-v";
            lpstat.StartInfo.UseShellExecute = false;
            lpstat.StartInfo.RedirectStandardOutput = true;
            lpstat.StartInfo.EnvironmentVariables["LC_ALL"] = "C";

            try
            {
                lpstat.Start();
            }
            catch (Win32Exception)
            {
                return printers;
            }

            string line;
            while ((line = lpstat.StandardOutput.ReadLine()) != null)
            {
                // device for NAME: URI
                int separator = line.IndexOf(": ");
                if (line.StartsWith("device for ") && separator > 0)
                {
                    string name = line.Substring(11, separator - 11);
                    string uri = line.Substring(separator + 2);
                    string scheme = uri.Split(':')[0];
                    printers.Add(new ManagementObject(name, Array.IndexOf(NetworkSchemes, scheme) >= 0));
                }
            }

            lpstat.WaitForExit();
            return printers;
        }
    }

    /// <summary>
    /// A printer with the properties Name and Network
    /// </summary>
    public class ManagementObject
    {
        /// <summary>
        /// Property values by name
        /// </summary>
        private Dictionary<string, object> _properties = new Dictionary<string, object>();

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">printer name</param>
        /// <param name="network">whether the printer is a network one</param>
        internal ManagementObject(string name, bool network)
        {
            this._properties["Name"] = name;
            this._properties["Network"] = network;
        }

        /// <summary>
        /// Value of the named property
        /// </summary>
        /// <param name="propertyName">property name</param>
        /// <returns>the value</returns>
        public object this[string propertyName]
        {
            get
            {
                return this._properties[propertyName];
            }
        }
    }
}
