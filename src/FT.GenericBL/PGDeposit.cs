namespace FT.GenericBL
{
    /// <summary>One limit (fund allocation) entry for an ODIN manager.</summary>
    public struct tagDepositStruct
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
    /// Collects limit entries and sends them to NetNetService's inbound queue, one packet per
    /// entry (the layout is in DepositPacketWriter).
    /// </summary>
    public class PGDeposit
    {
        private readonly DepositPacketWriter objWriter;

        /// <summary>Entries go to the queue strQueuePath with the message code shMsgCode (13000).</summary>
        public PGDeposit(string strQueuePath, short shMsgCode)
        {
            objWriter = new DepositPacketWriter(strQueuePath, shMsgCode);
        }

        /// <summary>Adds one entry.</summary>
        public void Add(tagDepositStruct objDeposit)
        {
            objWriter.AddEntry(objDeposit.ManagerId, objDeposit.ManagerVersion, objDeposit.DealerId, objDeposit.GroupId,
                objDeposit.CashCollateral, objDeposit.Periodicity, objDeposit.TransactionId, objDeposit.RequestStatusFlag);
        }

        /// <summary>Writes the added entries to the queue; false (logged) when writing fails.</summary>
        public bool SendDataToOMS()
        {
            return objWriter.Send("PGDeposit");
        }
    }
}
