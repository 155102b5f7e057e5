namespace RemotePrintWCFService.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.ServiceModel;
    using Xunit;

    /// <summary>
    /// Runs the service's own host, as its users start it, and a client of the endpoint that it prints
    /// </summary>
    public sealed class ServiceHostFixture : IDisposable
    {
        /// <summary>
        /// The host's process
        /// </summary>
        private Process _host = new Process();

        /// <summary>
        /// Starts the host with a printer file of its own and waits until it listens
        /// </summary>
        public ServiceHostFixture()
        {
            this._host.StartInfo.FileName = "mono";
            this._host.StartInfo.Arguments = Path.Combine(AppContext.BaseDirectory, "RemotePrintWCFService.exe");
            this._host.StartInfo.UseShellExecute = false;
            this._host.StartInfo.RedirectStandardInput = true;
            this._host.StartInfo.RedirectStandardOutput = true;
            this._host.StartInfo.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            this._host.Start();

            string listening = this._host.StandardOutput.ReadLine();
            Assert.NotNull(listening);
            string address = listening.Substring(listening.IndexOf("http"));
            this.Service = new ChannelFactory<IRemotePrint>(new BasicHttpBinding(), address).CreateChannel();
        }

        /// <summary>
        /// Client of the running service
        /// </summary>
        public IRemotePrint Service { get; private set; }

        /// <summary>
        /// Presses Enter in the host, which ends it
        /// </summary>
        public void Dispose()
        {
            this._host.StandardInput.WriteLine();
            if (!this._host.WaitForExit(10000))
            {
                this._host.Kill();
            }
        }
    }

    /// <summary>
    /// The tests that share the running host
    /// </summary>
    [CollectionDefinition("Service host")]
    public class ServiceHostCollection : ICollectionFixture<ServiceHostFixture>
    {
    }
}
