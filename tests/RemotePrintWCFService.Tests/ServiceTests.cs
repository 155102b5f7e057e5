namespace RemotePrintWCFService.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// The service's operations, called over the endpoint that the host opens from App.config
    /// </summary>
    [Collection("Service host")]
    public class ServiceTests
    {
        /// <summary>
        /// The stand-in for the application that Execute starts
        /// </summary>
        private static readonly string StandIn = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/remote-print-app"));

        /// <summary>
        /// Client of the running service
        /// </summary>
        private IRemotePrint _service;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="host">the running host</param>
        public ServiceTests(ServiceHostFixture host)
        {
            this._service = host.Service;
        }

        /// <summary>
        /// Echo answers over the configured endpoint
        /// </summary>
        [Fact]
        public void EchoAnswers()
        {
            Assert.Equal("You entered: hello", this._service.Echo("hello"));
        }

        /// <summary>
        /// The host persists this machine's CUPS queues at start: the network ones are valid, the local one is not
        /// </summary>
        [Fact]
        public void IsPrinterValidKnowsTheNetworkQueues()
        {
            Assert.True(this._service.IsPrinterValid("rp-network-ipp"));
            Assert.True(this._service.IsPrinterValid("rp-network-http"));
            Assert.False(this._service.IsPrinterValid("rp-local-file"));
        }

        /// <summary>
        /// Two runs of the stand-in each report their own macro, then end with a termination message, then are forgotten;
        /// a status from a process that no Execute started is queued for neither
        /// </summary>
        [Fact]
        public void ExecutedRunsReportTheirOwnStatus()
        {
            string first = this._service.Execute(StandIn, Path.GetTempPath(), "Daily Report.mac", "user", "secret");
            string second = this._service.Execute(StandIn, Path.GetTempPath(), "Invoices.mac", "user", "secret");
            Assert.NotEqual(first, second);
            this._service.UpdateStatus(Process.GetCurrentProcess().Id, Encoding.UTF8.GetBytes("stray"));

            Assert.Equal(Encoding.UTF8.GetBytes("Daily Report.mac"), this.PollStatus(first));
            Assert.Equal(Encoding.UTF8.GetBytes("Invoices.mac"), this.PollStatus(second));
            Assert.Equal(TerminationMessage("ABNORMAL_TERMINATION_MESSAGE"), this.PollStatus(first));
            Assert.Equal(TerminationMessage("ABNORMAL_TERMINATION_MESSAGE"), this.PollStatus(second));
            Assert.Null(this._service.GetStatus(first));
            Assert.Null(this._service.GetStatus(second));
        }

        /// <summary>
        /// An empty user ID reaches the application as its own argument, ahead of the password
        /// </summary>
        [Fact]
        public void ExecutePassesAnEmptyUserIDInItsPlace()
        {
            string app = Script("printf '%s\\n' \"$@\" > args");
            string folder = Path.GetDirectoryName(app);
            string appID = this._service.Execute(app, folder, "Daily Report.mac", string.Empty, "secret");

            Assert.Equal(TerminationMessage("ABNORMAL_TERMINATION_MESSAGE"), this.PollStatus(appID));
            Assert.Equal(new[] { "remote", "Daily Report.mac", string.Empty, "secret" }, File.ReadAllLines(Path.Combine(folder, "args")));
        }

        /// <summary>
        /// An application that is not a file is looked up in the shared, then the system directory that the registry names;
        /// one found in neither, or not there at all, fails
        /// </summary>
        [Fact]
        public void ExecuteLooksUpTheApplicationInTheRegistryDirectories()
        {
            Assert.StartsWith("FAIL : ", this._service.Execute("/nowhere/remote-print-app", Path.GetTempPath(), "Daily Report.mac", "user", "secret"));

            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Timberline\General"))
            {
                key.SetValue("Shared Directory", Path.GetTempPath());
                key.SetValue("System Directory", Path.GetDirectoryName(StandIn));
            }

            try
            {
                string appID = this._service.Execute("remote-print-app", Path.GetTempPath(), "Daily Report.mac", "user", "secret");
                Assert.Equal(Encoding.UTF8.GetBytes("Daily Report.mac"), this.PollStatus(appID));
                Assert.Equal("FAIL : Could not find application", this._service.Execute("no-such-app", Path.GetTempPath(), "Daily Report.mac", "user", "secret"));
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Timberline");
            }
        }

        /// <summary>
        /// After Terminate, a run whose application keeps running polls null ten times, then its application is killed and
        /// the eleventh poll answers the normal termination message
        /// </summary>
        [Fact]
        public void TerminateKillsTheApplicationOnTheEleventhPoll()
        {
            string app = Script("echo $$ > pid\nexec sleep 60");
            string folder = Path.GetDirectoryName(app);
            string pidFile = Path.Combine(folder, "pid");
            string appID = this._service.Execute(app, folder, "Daily Report.mac", "user", "secret");
            for (int wait = 0; wait < 100 && (!File.Exists(pidFile) || new FileInfo(pidFile).Length == 0); wait++)
            {
                Thread.Sleep(100);
            }

            string pid = File.ReadAllText(pidFile).Trim();
            this._service.Terminate(appID);
            for (int poll = 1; poll <= 10; poll++)
            {
                Assert.Null(this._service.GetStatus(appID));
            }

            Assert.Equal(TerminationMessage("NORMAL_TERMINATION_MESSAGE"), this._service.GetStatus(appID));
            Thread.Sleep(1000);
            Assert.False(Directory.Exists("/proc/" + pid));
        }

        /// <summary>
        /// Writes a shell script as an application in a folder of its own
        /// </summary>
        /// <param name="body">the script's commands</param>
        /// <returns>the script's path</returns>
        private static string Script(string body)
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            string app = Path.Combine(folder, "app");
            File.WriteAllText(app, "#!/bin/sh\n" + body + "\n");
            Process.Start("chmod", "755 " + app).WaitForExit();
            return app;
        }

        /// <summary>
        /// One of the service's termination messages
        /// </summary>
        /// <param name="name">the message's field in RemotePrint</param>
        /// <returns>the message</returns>
        private static byte[] TerminationMessage(string name)
        {
            return (byte[])typeof(RemotePrint).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        /// <summary>
        /// Polls GetStatus until it answers, for at most twenty seconds
        /// </summary>
        /// <param name="appID">application identifier</param>
        /// <returns>the first answer, or null</returns>
        private byte[] PollStatus(string appID)
        {
            byte[] status = null;
            for (int poll = 0; poll < 200 && status == null; poll++)
            {
                Thread.Sleep(100);
                status = this._service.GetStatus(appID);
            }

            return status;
        }
    }
}
