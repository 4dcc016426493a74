using System;
using System.Windows.Forms;
using Xunit;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// One NetNetService window, started once for every test that needs the running service (its
    /// loops cannot be restarted in one process, and two would compete for the queue).
    /// </summary>
    public class NetNetServiceFixture : IDisposable
    {
        /// <summary>The started window.</summary>
        public NetNetService Form { get; private set; }

        public NetNetServiceFixture()
        {
            Form = new NetNetService();
            Form.Show();
            TestSupport.Control<Button>(Form, "btnStart").PerformClick();
            TestSupport.WaitUntil(() => TestSupport.ListText(Form).Contains("Settings loaded successfully"));
        }

        public void Dispose()
        {
            Form.Hide();
        }
    }

    /// <summary>The tests that share the started NetNetService window.</summary>
    [CollectionDefinition("NetNetService")]
    public class NetNetServiceCollection : ICollectionFixture<NetNetServiceFixture>
    {
    }
}
