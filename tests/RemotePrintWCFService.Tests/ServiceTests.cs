namespace RemotePrintWCFService.Tests
{
    using Xunit;

    /// <summary>
    /// The service's operations, called over the endpoint that the host opens from App.config
    /// </summary>
    [Collection("Service host")]
    public class ServiceTests
    {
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
    }
}
