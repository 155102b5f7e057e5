namespace RemotePrintWCFService
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Diagnostics;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Microsoft.Win32;
    using System.Runtime.InteropServices;

    /// <summary>
    /// RemotePrint class.
    /// </summary>
    public class RemotePrint : IRemotePrint
    {
        /// <summary>
        /// map of process to appID
        /// </summary>
        private static Dictionary<Process, string> _processToAppIDDictionary = new Dictionary<Process, string>();

        /// <summary>
        /// app data dictionary
        /// </summary>
        private static Dictionary<string, RemotePrintProcessData> _appIDToDataDictionary = new Dictionary<string, RemotePrintProcessData>();

        /// <summary>
        /// pid to process dictionary
        /// </summary>
        private static Dictionary<int, Process> _pidToProcess = new Dictionary<int, Process>();

        /// <summary>
        /// Constant to denote invalid process ID 
        /// </summary>
        private const int INVALID_PROCESS_ID = -1;

        /// <summary>
        /// End message
        /// </summary>
        private static byte[] ABNORMAL_TERMINATION_MESSAGE =
            {
                0x03,0x23,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x22,0x26,0x22,0x39,
                0x22,0x41,0x22,0x43,0x22,0x48,0x22,0x39,0x21,0x41,0x22,0x44,0x22,0x46,0x22,0x3d,
                0x22,0x42,0x22,0x48,0x21,0x41,0x22,0x48,0x22,0x35,0x22,0x47,0x22,0x3f,0x21,0x41,
                0x22,0x48,0x22,0x39,0x22,0x46,0x22,0x41,0x22,0x3d,0x22,0x42,0x22,0x35,0x22,0x48,
                0x22,0x39,0x22,0x38,0x21,0x41,0x22,0x35,0x22,0x36,0x22,0x42,0x22,0x43,0x22,0x46,
                0x22,0x41,0x22,0x35,0x22,0x40,0x22,0x40,0x22,0x4d,0x21,0x4f,0x21,0x21,0x21,0x1f,
                0x21,0x1f,0x21,0x1f,0x21,0x1f,0x21,0x1f,0x21,0x1f,0x21,0x1f,0x21,0x1f,0x21,0x1f,
                0x21,0x1f,0x21,0x22,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,
                0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,
                0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,
                0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,
                0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x00
            };

        /// <summary>
        /// End message
        /// </summary>
        private static byte[] NORMAL_TERMINATION_MESSAGE =
            {
                0x21,0x23,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x22,0x26,0x22,0x39,
                0x22,0x41,0x22,0x43,0x22,0x48,0x22,0x39,0x21,0x41,0x22,0x44,0x22,0x46,0x22,0x3d,
                0x22,0x42,0x22,0x48,0x21,0x41,0x22,0x48,0x22,0x35,0x22,0x47,0x22,0x3f,0x21,0x41,
                0x22,0x48,0x22,0x39,0x22,0x46,0x22,0x41,0x22,0x3d,0x22,0x42,0x22,0x35,0x22,0x48,
                0x22,0x39,0x22,0x38,0x21,0x41,0x22,0x35,0x22,0x36,0x22,0x42,0x22,0x43,0x22,0x46,
                0x22,0x41,0x22,0x35,0x22,0x40,0x22,0x40,0x22,0x4d,0x21,0x4f,0x21,0x21,0x21,0x1f,
                0x21,0x1f,0x21,0x1f,0x21,0x1f,0x21,0x1f,0x21,0x1f,0x21,0x1f,0x21,0x1f,0x21,0x1f,
                0x21,0x1f,0x21,0x22,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,
                0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,
                0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,
                0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,
                0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x21,0x00
            };

        /// <summary>
        /// Contains all additional information that needs to be kept track of for every process except the 
        /// information contained in System.Diagnostics.Process.  After all, that is why the association is
        /// needed in the first place.
        /// </summary>
        private class RemotePrintProcessData
        {
            /// <summary>
            /// Status codes this process has sent
            /// </summary>
            public List<byte[]> _status;

            /// <summary>
            /// Process we are working with
            /// </summary>
            public Process _process;

            /// <summary>
            /// A mutex handle (if 0, no handle is open)          
            /// </summary>
            public System.IntPtr _mutex;

            /// <summary>
            /// Flag to state if we are terminating.
            /// </summary>
            public short _terminate;

            /// <summary>
            /// Constructor
            /// </summary>
            /// <param name="status">Status arrays</param>
            /// <param name="process">Process object</param>
            /// <param name="mutex">A mutex handle</param>
            public RemotePrintProcessData(List<byte[]> status, Process process, System.IntPtr mutex)
            {
                this._status = status;
                this._process = process;
                this._mutex = mutex;
                this._terminate = 0;
            }
        }

        /// <summary>
        /// Creates a mutex
        /// </summary>
        /// <param name="lpMutexAttributes">Mutex attributes</param>
        /// <param name="bInitialOwner">Is this one the initial mutex owner</param>
        /// <param name="lpName">Name of the mutex</param>
        /// <returns>A handle to the mutex object</returns>
        [DllImport("kernel32.dll")]
        private static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, Boolean bInitialOwner, string lpName);

        /// <summary>
        /// Closes a mutex handle
        /// </summary>
        /// <param name="hHandle">Mutex handle</param>
        /// <returns>true - Success, false - Failure</returns>
        [DllImport("kernel32.dll", SetLastError = true)] 
        private static extern Boolean CloseHandle(IntPtr hHandle);

        /// <summary>
        /// Method to test communication with the calling program.  It sends back whatever value is passed in.
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        public string Echo(string value)
        {
            // The reply always carries the "You entered: " prefix, so "abc" comes back as "You
            // entered: abc"; callers comparing the result must expect it.
            return string.Format("You entered: {0}", value);
        }

        /// <summary>
        /// Quotes a single command line argument so that it is passed to the application as one argument
        /// </summary>
        /// <param name="value">argument value</param>
        /// <param name="alwaysQuote">whether to quote even when not needed</param>
        /// <returns>the argument as it is placed on the command line</returns>
        private static string QuoteArgument(string value, bool alwaysQuote)
        {
            // A null argument is treated as empty, and an empty argument is always quoted as "" so
            // it still takes its place in the argument list.
            if (value == null)
            {
                value = string.Empty;
            }

            // Values with no space, tab or quote pass through unchanged, e.g. C:\a\b stays C:\a\b.
            if (!alwaysQuote && value.Length > 0 && value.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0)
            {
                return value;
            }

            StringBuilder builder = new StringBuilder("\"");
            // Backslashes are counted rather than copied, since their meaning depends on whether a
            // quote follows them.
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                // Backslashes before a quote are doubled and one more escapes the quote itself, so
                // a\"b becomes "a\\\"b"; backslashes before any other character are kept as they
                // were.
                builder.Append('\\', c == '"' ? (backslashes * 2) + 1 : backslashes);
                backslashes = 0;
                builder.Append(c);
            }

            // Trailing backslashes are doubled so they do not escape the closing quote: C:\dir\
            // becomes "C:\dir\\".
            builder.Append('\\', backslashes * 2);
            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Executes the desired application with the specified macro
        /// </summary>
        /// <param name="app">Application to execute</param>
        /// <param name="workingDirectory">Directory context this application is operating in</param>
        /// <param name="macro">Macro to use</param>
        /// <param name="userID">User ID to pass into the application</param>
        /// <param name="password">Password to pass into the application</param>
        /// <returns>either the application ID or an error code</returns>
        public string Execute(string app, string workingDirectory, string macro, string userID, string password)
        {
            string applicationID;
            Process process;
            bool mutexControl = false;
            string appPath = app;

            // Attempt to resolve the path/file name to the application
            if (!System.IO.File.Exists(appPath))
            {
                // When app is not an existing file, it is looked up under the "Shared Directory"
                // value and then the "System Directory" value of this key. If the key itself is
                // missing, appPath stays as given and any failure surfaces from Process.Start
                // below.
                using (RegistryKey myRegKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Timberline\General"))
                {
                    if (myRegKey != null)
                    {
                        // A missing value reads as an empty string, so Path.Combine leaves app
                        // relative to the service's current directory.
                        appPath = Path.Combine(myRegKey.GetValue("Shared Directory", string.Empty).ToString(), app);
                        if (!System.IO.File.Exists(appPath))
                        {
                            appPath = Path.Combine(myRegKey.GetValue("System Directory", string.Empty).ToString(), app);
                            if (!System.IO.File.Exists(appPath))
                            {
                                return "FAIL : Could not find application";
                            }
                        }
                    }
                }
            }

            // A new GUID per call gives each run its own ID even when the same application is
            // started twice; callers tell it apart from a failure by the "FAIL : " prefix.
            applicationID = Guid.NewGuid().ToString();

            process = new Process();
            process.StartInfo.FileName = appPath;
            // The macro is always quoted; user ID and password are quoted only when needed,
            // giving: remote "<macro>" <userID> <password>.
            process.StartInfo.Arguments = " remote " + QuoteArgument(macro, true) + " " + QuoteArgument(userID, false) + " " + QuoteArgument(password, false);
            process.StartInfo.WorkingDirectory = workingDirectory;
            // With UseShellExecute false, FileName is started directly as an executable rather
            // than through file associations.
            process.StartInfo.UseShellExecute = false;

            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                // A start failure is returned as a string rather than a fault, and nothing has
                // been recorded yet, so there is nothing to undo.
                return "FAIL : " + ex.Message;
            }

            try
            {
                // This one lock guards all three static dictionaries. The process is already
                // running here, so a status it sends before these entries exist is dropped by
                // UpdateStatus.
                Monitor.Enter(_appIDToDataDictionary, ref mutexControl);
                _appIDToDataDictionary.Add(applicationID, new RemotePrintProcessData(new List<byte[]>(), process, System.IntPtr.Zero));

                if (_processToAppIDDictionary.ContainsKey(process))
                {
                    _appIDToDataDictionary[_processToAppIDDictionary[process]]._process = null;
                    _processToAppIDDictionary[process] = applicationID;
                }
                else
                {
                    _processToAppIDDictionary.Add(process, applicationID);
                }

                // The operating system can reuse a process ID after an earlier process exits, so a
                // newer process replaces the older entry with the same ID.
                if (_pidToProcess.ContainsKey(process.Id))
                {
                    _pidToProcess[process.Id] = process;
                }
                else
                {
                    _pidToProcess.Add(process.Id, process);
                }
            }
            finally
            {
                if (mutexControl)
                {
                    Monitor.Exit(_appIDToDataDictionary);
                }
            }

            return applicationID;
        }

        /// <summary>
        /// Remove the application from internal data structures
        /// </summary>
        /// <param name="appID">application identifier</param>
        private void RemoveAppFromDataStructures(string appID)
        {
            Process process;
            bool mutexControl = false;

            try
            {
                Monitor.Enter(_appIDToDataDictionary, ref mutexControl);

                // Unknown IDs are ignored, so removing the same appID twice has no effect.
                if (_appIDToDataDictionary.ContainsKey(appID))
                {
                    process = _appIDToDataDictionary[appID]._process;

                    // The PID entry is removed only if it still points at this process; if the PID
                    // was reused by a later Execute, the newer entry is kept.
                    if (_pidToProcess.ContainsKey(process.Id) && (_pidToProcess[process.Id] == process))
                    {
                        _pidToProcess.Remove(process.Id);
                    }

                    if (process != null)
                    {
                        if (_processToAppIDDictionary.ContainsKey(process))
                        {
                            _processToAppIDDictionary.Remove(process);
                        }

                        // Disposing releases the Process object only; it does not stop the
                        // process.
                        process.Dispose();
                    }

                    // Closing the handle that Terminate stored releases this service's hold on the
                    // named mutex.
                    if (_appIDToDataDictionary[appID]._mutex != System.IntPtr.Zero)
                    {
                        CloseHandle(_appIDToDataDictionary[appID]._mutex);
                    }

                    // Removed last because the steps above read this entry.
                    _appIDToDataDictionary.Remove(appID);
                }
            }
            finally
            {
                if (mutexControl)
                {
                    Monitor.Exit(_appIDToDataDictionary);
                }
            }
        }

        /// <summary>
        /// Return a status code (if one is available)
        /// </summary>
        /// <param name="appID">application identifier</param>
        /// <returns>a status code (if one is available)</returns>
        public byte[] GetStatus(string appID)
        {
            // Returns the oldest queued status first, a termination message once the run is over,
            // and null when there is nothing to report yet. Any termination message also removes
            // the appID, so later calls with the same ID return null. Monitor is re-entrant, which
            // the calls to RemoveAppFromDataStructures below rely on while this lock is held.
            byte[] result;
            bool mutexControl = false;
            try
            {
                Monitor.Enter(_appIDToDataDictionary, ref mutexControl);
                if (_appIDToDataDictionary.ContainsKey(appID))
                {
                    // A run whose Process was cleared can no longer be watched, so it is ended as
                    // abnormal.
                    if (_appIDToDataDictionary[appID]._process == null)
                    {
                        RemoveAppFromDataStructures(appID);
                        return ABNORMAL_TERMINATION_MESSAGE;
                    }

                    // Queued statuses are drained before exit is checked, so updates sent just
                    // before the process ended are still delivered.
                    if (_appIDToDataDictionary[appID]._status.Count == 0)
                    {
                        // If Remote Print Plugin crashed, stop and return a termination message
                        try
                        {
                            // An exception from HasExited is treated the same as an exit.
                            if (_appIDToDataDictionary[appID]._process.HasExited)
                            {
                                RemoveAppFromDataStructures(appID);
                                return ABNORMAL_TERMINATION_MESSAGE;
                            }
                        }
                        catch (Exception)
                        {
                            RemoveAppFromDataStructures(appID);
                            return ABNORMAL_TERMINATION_MESSAGE;
                        }
                    }
                    else
                    {
                        // First in, first out: each status is removed as it is returned, so it is
                        // delivered once.
                        result = _appIDToDataDictionary[appID]._status[0];
                        _appIDToDataDictionary[appID]._status.RemoveAt(0);
                        return result;
                    }
                }

                // Reached only when no status was queued and the process has not exited, or when
                // the appID is unknown.
                if (_appIDToDataDictionary.ContainsKey(appID) && (_appIDToDataDictionary[appID]._terminate > 0))
                {
                    // If we have been ordered to terminate, we need to do so.  We allow several calls before we do that.  If Remote Print
                    // Plugin has processed everything up to termination, it will not block, and terminates normally.  If it has something
                    // queued up to do, it will block, in which case we need to kill it to clean up after it.
                    if (_appIDToDataDictionary[appID]._terminate > 10)
                    {
                        // Kill can throw if the process has already exited; that is ignored
                        // because the run is removed and reported as ended either way.
                        try
                        {
                            _appIDToDataDictionary[appID]._process.Kill();
                        }
                        catch (Exception)
                        {
                        }

                        RemoveAppFromDataStructures(appID);
                        // Normal termination is reported here even when the process had to be
                        // killed.
                        return NORMAL_TERMINATION_MESSAGE;
                    }

                    // Terminate sets the counter to 1 and each empty poll adds one; polls 1 to 10
                    // raise it to 11 and return null, and the 11th empty poll kills the process.
                    _appIDToDataDictionary[appID]._terminate++;
                }
            }
            finally
            {
                if (mutexControl)
                {
                    Monitor.Exit(_appIDToDataDictionary);
                }
            }

            return null;
        }

        /// <summary>
        /// Update the status structures.  This is only called from the calling machine of Remote Print Plug-In.  Note, this
        /// could be done using by calling GetStatus with a command, but during testing it was clear there were performance
        /// impacts if that was done.
        /// </summary>
        /// <param name="PID">Process ID</param>
        /// <param name="status">Status update</param>
        public void UpdateStatus(int PID, byte[] status)
        {
            // Statuses for a PID that is not registered, or whose run has been removed, are
            // dropped without error.
            Process process;
            string appID;
            bool mutexControl = false;

            try
            {
                Monitor.Enter(_appIDToDataDictionary, ref mutexControl);

                if (_pidToProcess.ContainsKey(PID))
                {
                    process = _pidToProcess[PID];

                    if (_processToAppIDDictionary.ContainsKey(process))
                    {
                        appID = _processToAppIDDictionary[process];
                        if (_appIDToDataDictionary.ContainsKey(appID))
                        {
                            // Appended at the tail so GetStatus returns statuses in arrival order;
                            // the array itself is queued, not a copy.
                            _appIDToDataDictionary[appID]._status.Add(status);
                        }
                    }
                }
            }
            finally
            {
                if (mutexControl)
                {
                    Monitor.Exit(_appIDToDataDictionary);
                }
            }
        }

        /// <summary>
        /// Method to set to flag to terminate the application, no matter what.
        /// </summary>
        /// <param name="appID">Application ID</param>
        public void Terminate(string appID)
        {
            int pid;
            string mutexName;
            IntPtr mutexPointer;
            bool mutexControl = false;
            
            try
            {
                Monitor.Enter(_appIDToDataDictionary, ref mutexControl);
                if (_appIDToDataDictionary.ContainsKey(appID))
                {
                    // Setting 1 rather than incrementing means a repeated Terminate call restarts
                    // the countdown in GetStatus. Unknown appIDs are ignored.
                    _appIDToDataDictionary[appID]._terminate = 1;

                    // Find a mutex to hold open until RPI goes away.  The idea here is if RPI is blocking we can't
                    // shut it down normally. If it is calling one of the webservices, the only way to get it back is to
                    // kill it.  To do this we need to find a mutex to hold onto to open, which will throw its process code
                    // off.  Without that, the kill function won't work.  
                    try
                    {
                        pid = _appIDToDataDictionary[appID]._process.Id;
                        // The PID is written in lowercase hexadecimal, e.g. PID 4660 gives
                        // "TSKILL1234.SEM".
                        mutexName = "TSKILL" + pid.ToString("x") + ".SEM";

                        // The mutex is created without taking ownership; only the open handle is
                        // kept. If one of that name already exists, its handle is returned
                        // instead.
                        mutexPointer = CreateMutex(System.IntPtr.Zero, false, mutexName);
                        if (_appIDToDataDictionary[appID]._mutex != System.IntPtr.Zero)
                        {
                            // Only one handle per run is held: one left from an earlier call is
                            // closed before the new one replaces it.
                            CloseHandle(_appIDToDataDictionary[appID]._mutex);
                        }

                        // Kept until RemoveAppFromDataStructures closes it when GetStatus ends the
                        // run.
                        _appIDToDataDictionary[appID]._mutex = mutexPointer;
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            finally
            {
                if (mutexControl)
                {
                    Monitor.Exit(_appIDToDataDictionary);
                }
            }
        }

        /// <summary>
        /// print on RP satellite
        /// </summary>
        /// <param name="printerName">printer name</param>
        /// <returns>bool</returns>
        public bool IsPrinterValid(string printerName)
        {
            RemotePrinters installedPrinters = new RemotePrinters();
            // This checks the persisted printer list, not the machine, so a printer added since
            // the list was last saved is reported as invalid, and a missing or unreadable list
            // gives false.
            return installedPrinters.IsPrinterInstalled(printerName);
        }

        /// <summary>
        /// Determine whether this service has access to read/write to the desired directory as part of print.
        /// 
        /// We must determine this in case the caller tries outputting the print to file but the print functionality doesn't
        /// handle being denied access to these directories elegantly.
        /// </summary>
        /// <param name="path">path to the print job file output target</param>
        /// <returns>whether or not this has access to service context does to read/write in the given directory</returns>
        public bool IsDirectoryAccessible(string path)
        {
            try
            {
                // The path names the output file, so its parent is checked: "C:\out\job.pdf"
                // checks "C:\out". Success means only that the access control list could be read;
                // no write is attempted.
                Directory.GetAccessControl(Path.GetDirectoryName(path));
                return true;
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is DirectoryNotFoundException || ex is ArgumentException)
            {
                // Exceptions of other types, such as IOException, are not caught and reach the
                // caller.
                return false;
            }
        }
    }
}
