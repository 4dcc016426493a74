using FT.GenericBL;

namespace FT.PaymentGateway.PG
{
    /// <summary>One limit (fund allocation) entry of a fund-upload hold.</summary>
    public struct tagDepositStructHold
    {
        /// <summary>Dealer (member) id.</summary>
        public string DealerId;
        /// <summary>Periodicity (product) id.</summary>
        public long Periodicity;
        /// <summary>Amount in hundredths (paise).</summary>
        public long CashCollateral;
        /// <summary>Group (client) id.</summary>
        public string GroupId;
        /// <summary>IP of the ODIN manager the entry goes to.</summary>
        public string ManagerId;
        /// <summary>Transaction reference number.</summary>
        public string TransactionId;
        /// <summary>Status flag: "Y", or "" when the result is read back from the database.</summary>
        public string RequestStatusFlag;
        /// <summary>ODIN manager version; it picks the packet layout.</summary>
        public string ManagerVersion;
    }

    /// <summary>
    /// Collects fund-upload hold limit entries and sends them to NetNetService's inbound queue,
    /// one packet per entry, in the same layout as FT.GenericBL.PGDeposit.
    /// </summary>
    public class PGHoldDeposit
    {
        private readonly DepositPacketWriter objWriter;

        /// <summary>Entries go to the queue strQueuePath with the message code shMsgCode (13000).</summary>
        public PGHoldDeposit(string strQueuePath, short shMsgCode)
        {
            objWriter = new DepositPacketWriter(strQueuePath, shMsgCode);
        }

        /// <summary>Adds one entry.</summary>
        public void Add(tagDepositStructHold objDeposit)
        {
            objWriter.AddEntry(objDeposit.ManagerId, objDeposit.ManagerVersion, objDeposit.DealerId, objDeposit.GroupId,
                objDeposit.CashCollateral, objDeposit.Periodicity, objDeposit.TransactionId, objDeposit.RequestStatusFlag);
        }

        /// <summary>Writes the added entries to the queue; false (logged) when writing fails.</summary>
        public bool SendDataToOMS()
        {
            return objWriter.Send("PGHoldDeposit");
        }
    }
}
