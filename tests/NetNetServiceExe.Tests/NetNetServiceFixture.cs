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

        /// <summary>
        /// The window the process's first fixture started; a later fixture (one used by a class of
        /// another collection, e.g. the AXIS window's) shares it.
        /// </summary>
        private static NetNetService frmStarted;

        public NetNetServiceFixture()
        {
            if (frmStarted == null)
            {
                frmStarted = new NetNetService();
                frmStarted.Show();
                TestSupport.Control<Button>(frmStarted, "btnStart").PerformClick();
                TestSupport.WaitUntil(() => TestSupport.ListText(frmStarted).Contains("Settings loaded successfully"));
            }
            Form = frmStarted;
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
