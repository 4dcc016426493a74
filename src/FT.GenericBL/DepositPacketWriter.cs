using System;
using System.Collections.Generic;
using System.Text;

namespace FT.GenericBL
{
    /// <summary>
    /// Builds the fund-allocation packets (code 13000) that NetNetService.SendData reads from its
    /// inbound queue, and writes them, one queue message per packet. Shared by PGDeposit and
    /// FT.PaymentGateway.PG.PGHoldDeposit. Offsets (IN = 2 for MANAGER_VERSION_INTEGRATED_10X_LIST
    /// versions, iIL = 4 for MANAGER_VERSION_10XPLUS_LIST versions):
    /// 0-49 manager IP; 57 Int16 message code; 74+IN member (dealer) 16 B; 90+IN client (group) 16 B;
    /// 106+IN Int32 amount; 110+IN periodicity (Int64 for 10XPLUS versions, else Int32);
    /// 114+IN+iIL transaction ref 20 B; 134+IN+iIL status flag 10 B (the last 30 bytes).
    /// Text fields are ASCII, NUL-padded; every other byte is 0.
    /// </summary>
    internal class DepositPacketWriter
    {
        private readonly string strQueuePath;
        private readonly short shMsgCode;
        private readonly List<byte[]> lstPackets = new List<byte[]>();

        internal DepositPacketWriter(string strQueuePath, short shMsgCode)
        {
            this.strQueuePath = strQueuePath;
            this.shMsgCode = shMsgCode;
        }

        /// <summary>Builds one packet and keeps it until Send.</summary>
        internal void AddEntry(string strManagerIP, string strManagerVersion, string strDealerId, string strGroupId,
            long lCashCollateral, long lPeriodicity, string strTransactionId, string strStatusFlag)
        {
            string strVersion = strManagerVersion ?? "";
            int IN = GenericConfigManager.MANAGER_VERSION_INTEGRATED_10X_LIST.ContainsKey(strVersion) ? 2 : 0;
            bool b10XPlus = GenericConfigManager.MANAGER_VERSION_10XPLUS_LIST.ContainsKey(strVersion);
            int iIL = b10XPlus ? 4 : 0;

            byte[] baPacket = new byte[144 + IN + iIL];
            PutText(baPacket, 0, 50, strManagerIP);
            Buffer.BlockCopy(BitConverter.GetBytes(shMsgCode), 0, baPacket, 57, 2);
            PutText(baPacket, 74 + IN, 16, strDealerId);
            PutText(baPacket, 90 + IN, 16, strGroupId);
            Buffer.BlockCopy(BitConverter.GetBytes((int)lCashCollateral), 0, baPacket, 106 + IN, 4);
            if (b10XPlus)
            {
                Buffer.BlockCopy(BitConverter.GetBytes(lPeriodicity), 0, baPacket, 110 + IN, 8);
            }
            else
            {
                Buffer.BlockCopy(BitConverter.GetBytes((int)lPeriodicity), 0, baPacket, 110 + IN, 4);
            }
            PutText(baPacket, 114 + IN + iIL, 20, strTransactionId);
            PutText(baPacket, 134 + IN + iIL, 10, strStatusFlag);
            lstPackets.Add(baPacket);
        }

        /// <summary>Writes the kept packets to the queue; false (logged) when writing fails.</summary>
        internal bool Send(string strCaller)
        {
            try
            {
                if (lstPackets.Count > 0)
                {
                    MSMQHandler.OrdrEQueuewriter objQueue = new MSMQHandler.OrdrEQueuewriter(strQueuePath, MSMQHandler.MessageFormat.Binary);
                    foreach (byte[] baPacket in lstPackets)
                    {
                        objQueue.WriteMessage(baPacket);
                    }
                    lstPackets.Clear();
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.WriteLog(strCaller, "SendDataToOMS", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
                return false;
            }
        }

        private static void PutText(byte[] baPacket, int iOffset, int iLength, string strValue)
        {
            byte[] baText = Encoding.ASCII.GetBytes(strValue ?? "");
            Buffer.BlockCopy(baText, 0, baPacket, iOffset, Math.Min(baText.Length, iLength));
        }
    }
}
