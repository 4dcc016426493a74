/*
 * Reads what the shared fixture's Start left in NetNetService's static dsNetNetServiceConfig, then
 * checks the one manager row, its port, the success lines in the message log and the manager list.
 */
using System;
using System.Data;
using System.Linq;
using Xunit;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// NetNetService's first step at Start: the ODIN manager settings load from WebAdmin through the
    /// SQL Server stand-in.
    /// </summary>
    [Collection("NetNetService")]
    public class NetNetServiceSettingsTests
    {
        private readonly NetNetServiceFixture objFixture;

        public NetNetServiceSettingsTests(NetNetServiceFixture objpFixture)
        {
            objFixture = objpFixture;
        }

        [Fact]
        public void StartLoadsTheActiveManagerRowsFromTheDatabase()
        {
            // Single fails if Start loaded anything other than exactly one active manager row.
            DataRow dr = NetNetService.dsNetNetServiceConfig.Tables[0].Rows.Cast<DataRow>().Single();
            Assert.Equal("127.0.0.1", Convert.ToString(dr["sManagerIP"]).Trim());
            Assert.Equal(19001, Convert.ToInt32(dr["sPort"]));
            string strLog = TestSupport.ListText(objFixture.Form);
            Assert.Contains("Odin Manager Settings fetched successfully", strLog);
            Assert.Contains("Settings loaded successfully", strLog);
            // The loaded manager's address must also appear in the lstManagers list.
            Assert.Contains("127.0.0.1", TestSupport.ListText(objFixture.Form, "lstManagers"));
        }
    }
}
