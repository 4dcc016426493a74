/*
 * Each test checks one library behaviour in isolation. Bytes written by MSMQHandler's binary
 * writer must come back unchanged through QueueReaderWriter in each reader format. DataFetcher
 * must report failures through its ref error number and message instead of throwing. The manager
 * passwords kept in the settings must decrypt with Functions.Decrypting.
 */
using System;
using System.Data;
using System.Linq;
using GenericDBManipulation;
using MSMQHandler;
using PaymentGateway.QueueReaderWriter;
using Xunit;

namespace NetNetServiceExe.Tests
{
    /// <summary>
    /// The rules the jobs rest on in the maker's libraries: queues, DataFetcher's errors, the
    /// settings' DES passwords.
    /// </summary>
    public class LibraryTests
    {
        [Fact]
        public void BytesWrittenByMSMQHandlerComeBackWholeInEveryReaderFormat()
        {
            // Each format gets its own queue path, so a message left by one pass cannot be read by
            // the next.
            foreach (PaymentGateway.QueueReaderWriter.MessageFormat fmt in new[] { PaymentGateway.QueueReaderWriter.MessageFormat.Xml,
                PaymentGateway.QueueReaderWriter.MessageFormat.Bytes, PaymentGateway.QueueReaderWriter.MessageFormat.Text })
            {
                string strQueue = @".\private$\testroundtrip" + fmt;
                // 300 bytes, more than one byte can count, with i * 7 wrapping modulo 256: i = 40
                // gives 280, stored as 24.
                byte[] baSent = Enumerable.Range(0, 300).Select(i => (byte)(i * 7)).ToArray();
                new OrdrEQueuewriter(strQueue, MSMQHandler.MessageFormat.Binary).WriteMessage(baSent);
                QueueReaderWriter qrw = new QueueReaderWriter(strQueue, fmt);
                // The message may not be readable at once, so availability is polled for up to 5
                // seconds.
                Assert.True(TestSupport.WaitUntil(() => qrw.IsDataAvailable, 5000), fmt + ": nothing to read");
                Assert.Equal(baSent, qrw.ReadToByte());
                // After one read the queue must be empty, so ReadToByte took exactly the one
                // message.
                Assert.False(qrw.IsDataAvailable);
            }
        }

        [Fact]
        public void DataFetcherGivesErrorsBackInsteadOfThrowing()
        {
            int iErrNo = 0;
            string strErrMsg = "";
            // Nothing should answer on port 9 of the loopback address, and the 2-second timeout
            // keeps the failure quick; ExecuteTable must return null and fill both ref outputs.
            DataFetcher objClosedPort = new DataFetcher("Data Source=127.0.0.1,9;Initial Catalog=DPGateway;User ID=sa;Password=sa;Connect Timeout=2");
            Assert.Null(objClosedPort.ExecuteTable("Exec stp_GetDPUserDetails 'X', '', ''", ref iErrNo, ref strErrMsg));
            Assert.NotEqual(0, iErrNo);
            Assert.NotEqual("", strErrMsg);

            // Reset so the checks below see only what the second fetcher sets.
            iErrNo = 0;
            strErrMsg = "";
            DataFetcher objFetcher = new DataFetcher(FT.GenericBL.GenericConfigManager.DPGATEWAY_CONN_STRING);
            // The doubled quote is SQL escaping inside the literal; the error must name the
            // missing procedure, in lower case.
            objFetcher.ExecuteQuery("Exec stp_NoSuchProcedure 'it''s', 12", ref iErrNo, ref strErrMsg);
            Assert.NotEqual(0, iErrNo);
            Assert.Contains("stp_nosuchprocedure", strErrMsg);
            objFetcher.CloseConnection();
        }

        [Fact]
        public void ManagerPasswordsInTheSettingsDecryptWithFunctionsDecrypting()
        {
            DataTable dt = TestSupport.Query("WebAdmin", "Exec stp_GetOdinManagerSettings");
            // Single throws unless exactly one settings row has the loopback manager address.
            DataRow dr = dt.Select("sManagerIP = '127.0.0.1'").Single();
            Assert.Equal("odin123", Functions.Decrypting(Convert.ToString(dr["sPassword"])));
            Assert.Equal("sa", Functions.Decrypting(Convert.ToString(dr["sDBPassword"])));
            // Input that is not base64 must yield an empty string rather than an exception.
            Assert.Equal("", Functions.Decrypting("not base64 at all"));
        }
    }
}
