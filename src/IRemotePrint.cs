namespace RemotePrintWCFService
{
    using System;
    using System.ServiceModel;

    /// <summary>
    /// IRemotePrint
    /// </summary>
    [ServiceContract]
    public interface IRemotePrint
    {
        /// <summary>
        /// Method to test communication with the calling program.  It sends back whatever value is passed in.
        /// </summary>
        /// <param name="value">value</param>
        /// <returns>value</returns>
        [OperationContract]
        string Echo(string value);

        /// <summary>
        /// Executes the desired application with the specified macro
        /// </summary>
        /// <param name="app">Application to execute</param>
        /// <param name="workingDirectory">Directory context this application is operating in</param>
        /// <param name="macro">Macro to use</param>
        /// <param name="userID">User ID to pass into the application</param>
        /// <param name="password">Password to pass into the application</param>
        /// <returns>either the application ID or an error code</returns>
        [OperationContract]
        string Execute(string app, string workingDirectory, string macro, string userID, string password);

        /// <summary>
        /// Return a status code (if one is available)
        /// </summary>
        /// <param name="appID">application identifier</param>
        /// <returns>a status code (if one is available)</returns>
        [OperationContract]
        byte[] GetStatus(string appID);

        /// <summary>
        /// Update the status structures.  This is only called from the calling machine of Remote Print Plug-In.
        /// </summary>
        /// <param name="PID">Process ID</param>
        /// <param name="status">Status update</param>
        [OperationContract]
        void UpdateStatus(Int32 PID, byte[] status);

        /// <summary>
        /// Method to set to flag to terminate the application, no matter what.
        /// </summary>
        /// <param name="appID">Application ID</param>
        [OperationContract]
        void Terminate(string appID);

        /// <summary>
        /// print on RP satellite
        /// </summary>
        /// <param name="printerName">printer name</param>
        /// <returns>bool</returns>
        [OperationContract]
        bool IsPrinterValid(string printerName);

        /// <summary>
        /// Determine whether this service has access to read/write to the desired directory as part of print.
        /// 
        /// We must determine this in case the caller tries outputting the print to file but the print functionality doesn't
        /// handle being denied access to these directories elegantly.
        /// </summary>
        /// <param name="path">path to the print job file output target</param>
        /// <returns>whether or not this has access to service context does to read/write in the given directory</returns>
        [OperationContract]
        bool IsDirectoryAccessible(string path);
    }
}
